/*
 * Exercises the dongle agent through the test rig. Setting a HID fetches a token from the server,
 * pushes it to the app through TokenForApp and caches it on disk. The cache is the fallback only
 * while the server cannot be reached. A server refusal clears both Current and the cache, and a
 * blank HID clears the agent's HID and token.
 */
using System.Threading;
using System.Threading.Tasks;
using Ixveren.Licensing.Net48.Storage;
using Xunit;

namespace Ixveren.Licensing.Net48.Tests;

public class DongleAgentTests
{
    const string Nonce = "app-nonce-0123456789";

    [Fact]
    public async Task SetDongle_PushesATokenAndFallsBackToTheCacheOnlyWhileUnreachable()
    {
        using var rig = new Rig();
        var agent = rig.Dongle();
        string forApp = null;
        agent.TokenForApp += (_, t) => forApp = t;
        // The HID is trimmed before it is used and cached, and the pushed token carries the app
        // nonce given here.
        Assert.True(await agent.SetDongleAsync(" HID-1 ", Nonce, CancellationToken.None));
        Assert.Equal(Nonce, rig.Verifier.Verify(forApp).Str("nonce"));
        Assert.Equal("HID-1", rig.Files.Dongle.Read<CachedDongleToken>().Hid);

        rig.Server.Down = true;
        // This is a fresh agent, so Current can only come from the on-disk cache written above.
        agent = rig.Dongle();
        Assert.False(await agent.SetDongleAsync("HID-1", "another-nonce-0123", CancellationToken.None));
        Assert.Equal(forApp, agent.Current.Raw);

        rig.Server.Down = false;
        // A definite refusal, unlike an outage, also deletes the cache.
        rig.Server.Answers["dongle/licence"] = _ => TestServer.Problem(403, "dongle_unknown");
        Assert.False(await agent.SetDongleAsync("HID-1", Nonce, CancellationToken.None));
        Assert.Null(agent.Current);
        Assert.Null(rig.Files.Dongle.Read<CachedDongleToken>());
        Assert.Equal("dongle_unknown", agent.LastError.Code);
    }

    [Fact]
    public async Task SetDongle_EmptyHidMeansRemoved()
    {
        using var rig = new Rig();
        var agent = rig.Dongle();
        await agent.SetDongleAsync("HID-1", Nonce, CancellationToken.None);
        Assert.False(await agent.SetDongleAsync(" ", Nonce, CancellationToken.None));
        Assert.Null(agent.Hid);
        Assert.Null(agent.Current);
        // The blank HID is handled without a request, so only the first SetDongleAsync reached the
        // server.
        Assert.Single(rig.Server.Calls);
    }
}
