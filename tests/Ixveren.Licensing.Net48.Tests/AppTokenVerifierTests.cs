/*
 * Drives AppTokenVerifier.Check with tokens and activations built by the statically imported
 * helpers. It first shows that each kind of value is accepted, with its online flag, expiry and
 * capabilities. It then shows that each kind of defect gives its own rejection reason. Every call
 * starts from the context C and changes at most one field with a `with` expression, so each case
 * differs from the accepted baseline in a single respect.
 */
using Ixveren.Licensing.Net48.Crypto;
using Ixveren.Licensing.Net48.Tokens;
using Xunit;
using static Ixveren.Licensing.Net48.Tests.Fx;
namespace Ixveren.Licensing.Net48.Tests;

public class AppTokenVerifierTests
{
    static readonly AppTokenVerifier App = new(V);
    /// <summary>
    /// Baseline context that the cases copy; the cases below override HighWaterMark, LastNonce or
    /// DongleHid on it.
    /// </summary>
    static readonly AppCheckContext C = new(Sw, Ed, M.MachineClaim, M.MachineId, "n1", Now, Now.AddMinutes(-1), "H1");

    [Fact]
    public void AcceptsEachKind()
    {
        var licence = App.Check("licence", Sign(Licence()), C);
        Assert.True(licence.Accepted && licence.Online);
        Assert.Equal(Caps, licence.Caps);
        foreach (var held in new[] { OfflineTokens.SelfService(V, Sign(Offline()), M.MachineClaim, Sw, Ed),
                     OfflineTokens.Institutional(V, Act(), M.MachineId, Sw, Ed) })
        {
            // Offline and institutional values are checked against a high-water mark 4 minutes
            // ahead of Now, which is still tolerated. The set-back context in RejectsEachFault
            // uses 6 minutes and gets "clock".
            var v = App.Check(held.AppKind, held.AppValue, C with { HighWaterMark = Now.AddMinutes(4) });
            Assert.Equal((true, false, (System.DateTimeOffset?)Now.AddDays(3)), (v.Accepted, v.Online, v.ValidTo));
            Assert.Equal(Caps, v.Caps);
        }
        // A dongle token whose nonce does not match LastNonce is still accepted, but only as
        // offline. With a matching nonce and no validTo it counts as online.
        var stale = App.Check("dongle", Sign(Dongle()), C with { LastNonce = "n0" });
        Assert.True(stale.Accepted && !stale.Online);
        var live = App.Check("dongle", Sign(Dongle(), "validTo", null), C);
        Assert.True(live.Accepted && live.Online);
    }

    [Fact]
    public void RejectsEachFault()
    {
        void No(string reason, string kind, string value, AppCheckContext c = null)
        {
            var v = App.Check(kind, value, c ?? C);
            Assert.Equal((false, reason), (v.Accepted, v.Reason));
        }
        var setBack = C with { HighWaterMark = Now.AddMinutes(6) };
        // A new key keeps the default kid but has different key material, so it fails on the
        // signature.
        No("signature", "licence", Sign(Licence(), key: new TestKey()));
        No("signature", "licence", "junk");
        No("typ", "licence", Sign(Dongle()));
        No("typ", "offline", Sign(Licence()));
        No("software", "licence", Sign(Licence(), "softwareId", 13));
        No("machine", "offline", Sign(Offline(), "machine", "sha256:00"));
        No("nonce", "licence", Sign(Licence(), "nonce", "n0"));
        // A token without a nonce is refused even when the context has no last nonce either, so
        // two absent nonces never count as a match.
        No("nonce", "licence", Sign(Licence(), "nonce", null), C with { LastNonce = null });
        // A validTo equal to Now already counts as expired.
        No("expired", "offline", Sign(Offline(), "validTo", Now.ToString("o")));
        No("clock", "offline", Sign(Offline()), setBack);
        No("hid", "dongle", Sign(Dongle()), C with { DongleHid = "H2" });
        // With a non-matching nonce the dongle token falls back to expiry and clock checks, so a
        // validTo one second in the past is refused.
        No("expired", "dongle", Sign(Dongle(), "validTo", Now.AddSeconds(-1).ToString("o")), C with { LastNonce = "n0" });
        No("clock", "dongle", Sign(Dongle()), setBack with { LastNonce = "n0" });
        No("signature", "activation", Base64Url.Encode(Act(new TestKey())));
        // Text that is not valid base64url is reported as a signature failure.
        No("signature", "activation", "+");
        No("software", "activation", Base64Url.Encode(Act(sw: 13)));
        No("machine", "activation", Base64Url.Encode(Act(machine: new byte[10])));
        No("expired", "activation", Base64Url.Encode(Act(validTo: Now)));
        No("clock", "activation", Base64Url.Encode(Act()), setBack);
    }
}
