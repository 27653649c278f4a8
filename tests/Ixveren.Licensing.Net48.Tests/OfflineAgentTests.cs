/*
 * Tests the offline agent. It covers issuing a server-granted offline licence from a live session,
 * storing it on disk and reloading it, the clock and expiry checks of each tick, and returning it.
 * It also covers importing an institutional activation tied to a pending machine-code request. The
 * Session and Act helpers build a valid licence token and activation from the rig's key and clock,
 * and their parameters let a test break one field at a time.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Ixveren.Licensing.Net48.Agent;
using Ixveren.Licensing.Net48.Crypto;
using Ixveren.Licensing.Net48.Tokens;
using Xunit;

namespace Ixveren.Licensing.Net48.Tests;

public class OfflineAgentTests
{
    static readonly CancellationToken None = CancellationToken.None;

    static LicenceToken Session(Rig rig) => new LicenceTokens(rig.Verifier).Licence(rig.Server.Licence(),
        Rig.Machine.MachineClaim, Rig.SoftwareId, Rig.EditionId, null, null, rig.Clock.UtcNow);

    /// <summary>
    /// Signs an activation valid from a day before the rig's clock until the given number of days
    /// after it; a negative days value gives one that has already expired.
    /// </summary>
    static byte[] Act(Rig rig, byte[] nonce, TestKey key = null, int software = Rig.SoftwareId, byte[] machine = null, double days = 30) =>
        (key ?? rig.Server.Key).Activation(software, Rig.EditionId, machine ?? Rig.Machine.MachineId, nonce,
            rig.Clock.UtcNow.AddDays(-1), rig.Clock.UtcNow.AddDays(days));

    [Fact]
    public async Task Issue_IsStoredReloadedWhenTheReturnFailsAndDroppedOnAConfirmedReturn()
    {
        using var rig = new Rig();
        var agent = rig.Offline();
        var session = Session(rig);
        Assert.Null(await agent.IssueAsync(session, 7, None));
        // The request asks for 7 days and is authorized with the session token's raw value.
        Assert.Equal((7, session.Raw), ((int)rig.Server.Calls[0].Body["days"], rig.Server.Calls[0].Bearer));
        Assert.Equal(rig.Clock.UtcNow.AddDays(7), agent.Current.ValidTo);
        var saved = File.ReadAllBytes(rig.Files.Offline.Path);

        rig.Server.Down = true;
        // With the server down, the new agent cannot complete the return, so it keeps the stored
        // licence and reloads it with the same nonce.
        var reloaded = rig.Offline();
        Assert.Equal(OfflineCheck.Ok, await reloaded.StartAsync(None));
        Assert.Equal(agent.Current.Nonce, reloaded.Current.Nonce);

        rig.Server.Down = false;
        // Once the server is reachable, starting returns the licence, clears Current and deletes
        // the file.
        reloaded = rig.Offline();
        Assert.Null(await reloaded.StartAsync(None));
        Assert.Null(reloaded.Current);
        Assert.False(File.Exists(rig.Files.Offline.Path));

        // The file saved before the return is written back. Even with the server down it is
        // refused and deleted, so a copy cannot revive a returned licence.
        File.WriteAllBytes(rig.Files.Offline.Path, saved);
        rig.Server.Down = true;
        Assert.Null(await rig.Offline().StartAsync(None));
        Assert.False(File.Exists(rig.Files.Offline.Path));
    }

    [Fact]
    public async Task Tick_ClockSetBackExpiredAndReturned()
    {
        using var rig = new Rig();
        var agent = rig.Offline();
        await agent.IssueAsync(Session(rig), 7, None);
        var issued = rig.Clock.UtcNow;
        // Six minutes before the issue time counts as a set-back clock, while four minutes is
        // still tolerated.
        rig.Clock.UtcNow = issued.AddMinutes(-6);
        Assert.Equal(OfflineCheck.ClockSetBack, await agent.TickAsync(false, None));
        rig.Clock.UtcNow = issued.AddMinutes(-4);
        Assert.Equal(OfflineCheck.Ok, await agent.TickAsync(false, None));
        rig.Clock.UtcNow = issued.AddDays(7);
        // Reaching validTo expires the licence locally, and no return request is sent.
        Assert.Equal(OfflineCheck.Expired, await agent.TickAsync(false, None));
        Assert.Null(agent.Current);
        Assert.DoesNotContain(rig.Server.Calls, c => c.Path == "offline/return");

        await agent.IssueAsync(Session(rig), 7, None);
        // With the flag set, the tick returns the licence to the server.
        Assert.Equal(OfflineCheck.Returned, await agent.TickAsync(true, None));
        Assert.Null(agent.Current);
        Assert.Contains(rig.Server.Calls, c => c.Path == "offline/return");
    }

    [Fact]
    public async Task Activation_ImportsForThePendingCodeOnce()
    {
        using var rig = new Rig();
        var agent = rig.Offline();
        var code = agent.CreateMachineCode();
        // The code stays the same while its request is pending, so the same nonce is reused.
        Assert.Equal(code, agent.CreateMachineCode());
        // PendingNonce is hex, and the activation must be signed for those exact bytes.
        var activation = Act(rig, Hex.Parse(agent.Guard.PendingNonce));
        Assert.Null(agent.ImportActivation(Crockford.ActivationToText(activation)));
        Assert.True(agent.Current.Institutional);
        // Importing consumes the pending request, so the next code carries a new nonce.
        Assert.NotEqual(code, agent.CreateMachineCode());

        rig.Server.Answers["offline/status"] = _ => TestServer.Json(new { state = "cancelled" });
        Assert.Equal(OfflineCheck.Returned, await agent.TickAsync(true, None));
        // Once the licence is cancelled on the server and returned, the same activation cannot be
        // imported again.
        Assert.Equal("activation_already_used", agent.ImportActivation(activation).Code);
    }

    [Fact]
    public void Activation_RefusedUnlessSignedForThisMachineProductAndRequest()
    {
        using var rig = new Rig();
        var agent = rig.Offline();
        var other = new byte[4];
        // With no pending request, any activation is refused as not requested. After
        // CreateMachineCode, only the pending nonce is accepted.
        Assert.Equal("activation_not_requested", agent.ImportActivation(Act(rig, other)).Code);
        agent.CreateMachineCode();
        var nonce = Hex.Parse(agent.Guard.PendingNonce);
        Assert.Equal("activation_not_requested", agent.ImportActivation(Act(rig, other)).Code);
        Assert.Equal("activation_wrong_machine", agent.ImportActivation(Act(rig, nonce, machine: new byte[10])).Code);
        Assert.Equal("activation_wrong_product", agent.ImportActivation(Act(rig, nonce, software: 4)).Code);
        // A days value of -0.5 puts validTo twelve hours before the clock.
        Assert.Equal("activation_expired", agent.ImportActivation(Act(rig, nonce, days: -0.5)).Code);
        Assert.Equal("activation_unknown_key", agent.ImportActivation(Act(rig, nonce, new TestKey("other"))).Code);
        Assert.Equal("activation_invalid", agent.ImportActivation("IA-UUUU").Code);
        // None of the refused imports leaves a licence behind.
        Assert.Null(agent.Current);
    }
}
