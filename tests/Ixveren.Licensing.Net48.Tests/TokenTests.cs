/*
 * Checks that the token verifier and the licence, dongle, offline self-service and institutional
 * readers accept well-formed input and refuse each faulty claim with a specific reason string. Fx
 * holds one shared test key, its verifier, a machine identity and a fixed clock, and builds
 * baseline claim sets. Tests sign a baseline, often after changing or removing one claim through
 * Sign. Refusals are checked through TokenRejectedException.Reason.
 */
using System;
using System.Linq;
using Ixveren.Licensing.Net48.Machine;
using Ixveren.Licensing.Net48.Tokens;
using Newtonsoft.Json.Linq;
using Xunit;
using static Ixveren.Licensing.Net48.Tests.Fx;
namespace Ixveren.Licensing.Net48.Tests;

/// <summary>
/// Every test shares these fixtures. Sign changes the JObject it is given, so each builder returns
/// a new object.
/// </summary>
internal static class Fx
{
    /// <summary>
    /// Every baseline claim set carries this software id and edition, and every reader is asked for
    /// them, so changing either claim produces a mismatch.
    /// </summary>
    public const int Sw = 12, Ed = 3;
    public static readonly TestKey Key = new();
    public static readonly TokenVerifier V = Key.Verifier();
    public static readonly MachineIdentity M = new("6f1c2e3a-guid", "S-1-5-21-1001");
    /// <summary>
    /// A fixed clock makes exp, nbf and validTo predictable; the licence reader is passed Now
    /// instead of reading the system time.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// This is random per run but shared by the fixtures and the readers' expected session.
    /// </summary>
    public static readonly Guid Sid = Guid.NewGuid();
    public static readonly string[] Caps = { "save", "print" };
    /// <summary>
    /// The extra claims are merged onto the common sub, softwareId, edition and caps, so a builder
    /// can add claims or override them.
    /// </summary>
    static JObject Base(object extra)
    {
        var o = JObject.FromObject(new { sub = "lic:42", softwareId = Sw, edition = Ed, caps = Caps });
        o.Merge(JObject.FromObject(extra));
        return o;
    }
    /// <summary>
    /// The exp claim is five minutes after Now. One entry in nodes is not a URI, and
    /// LicenceReadsTheClaims expects the reader to skip it.
    /// </summary>
    public static JObject Licence() => Base(new { sid = Sid.ToString(), machine = M.MachineClaim, exp = Now.AddMinutes(5).ToUnixTimeSeconds(),
        nonce = "n1", product = "NormeTix", validTo = "2026-12-31", nodes = new[] { "https://a.example/", "not a uri" } });
    /// <summary>
    /// The 16-character nonce is the passing length; the theory's 15-character nonce is refused.
    /// </summary>
    public static JObject Offline() => Base(new { typ = "offline", machine = M.MachineClaim, oid = 7, nonce = "0123456789abcdef",
        validTo = Now.AddDays(3).ToString("o"), iat = 1700000000 });
    public static JObject Dongle() => Base(new { typ = "dongle", hid = "H1", nonce = "n1", validTo = Now.AddDays(3).ToString("o") });
    /// <summary>Signs the claims with one claim set (exp/nbf: seconds from Now) or removed (null).</summary>
    public static string Sign(JObject claims, string name = null, object value = null, TestKey key = null)
    {
        // A name with a null value removes that claim, which drives the missing-claim cases. For
        // exp and nbf an int value is an offset in seconds, so -61 becomes Now.ToUnixTimeSeconds()
        // - 61.
        if (name != null && value == null) claims.Remove(name);
        else if (name != null) claims[name] = name is "exp" or "nbf" ? Now.ToUnixTimeSeconds() + (int)value : JToken.FromObject(value);
        return (key ?? Key).Token(claims);
    }
    /// <summary>
    /// Builds activation bytes with four fixed bytes 1,2,3,4, valid from a day before Now and by
    /// default until three days after it; defaults match M and Sw.
    /// </summary>
    public static byte[] Act(TestKey key = null, byte[] machine = null, int sw = Sw, DateTimeOffset? validTo = null) =>
        (key ?? Key).Activation(sw, Ed, machine ?? M.MachineId, new byte[] { 1, 2, 3, 4 }, Now.AddDays(-1), validTo ?? Now.AddDays(3));
}

public class TokenTests
{
    /// <summary>
    /// One reader over the shared verifier serves every licence and dongle case.
    /// </summary>
    static readonly LicenceTokens Tokens = new(V);

    [Fact]
    public void VerifyRefusesEachFault()
    {
        void No(string reason, string token) => Assert.Equal(reason, Assert.Throws<TokenRejectedException>(() => V.Verify(token)).Reason);
        No("alg", Key.Token(new { }, alg: "HS256"));
        No("kid", Key.Token(new { }, kid: "other"));
        // A fresh key is refused for "signature", not "kid", so its token passes the kid check and
        // fails only on the key.
        No("signature", new TestKey().Token(new { }));
        var parts = Key.Token(new { sub = "lic:1" }).Split('.');
        // This splices another token's payload between the first token's header and signature,
        // showing that the signature covers the payload.
        No("signature", parts[0] + "." + Key.Token(new { sub = "lic:2" }).Split('.')[1] + "." + parts[2]);
        No("iss", Key.Token(new { iss = "other" }));
        No("aud", Key.Token(new { aud = "IXVEREN-CLIENT" }));
        No("malformed", "a.b");
        // The number after "lic:" in sub becomes LicenceId, here 5.
        Assert.Equal(5, V.Verify(Key.Token(new { sub = "lic:5", aud = new[] { "x", TokenVerifier.Audience } })).LicenceId);
    }

    [Fact]
    public void LicenceReadsTheClaims()
    {
        var t = Tokens.Licence(Sign(Licence()), M.MachineClaim, Sw, Ed, Sid, "n1", Now);
        // The Type is "subscription" although the claims set none, and validTo "2026-12-31" reads
        // back as that date.
        Assert.Equal((42, Sid, "NormeTix", "subscription", new DateTime(2026, 12, 31)), (t.LicenceId, t.SessionId, t.Product, t.Type, t.ValidTo.Value));
        Assert.Equal(Caps, t.Caps);
        Assert.Equal(new[] { new Uri("https://a.example/") }, t.Nodes);
        Assert.Equal(Now.AddMinutes(5), t.ExpiresAt);
    }

    [Fact]
    public void LicenceAllowsSkewAndOpenChecks()
    {
        var c = Licence();
        // Expiry 59 s in the past and nbf 59 s ahead still pass, while the theory refuses 61 s, so
        // clock skew is tolerated within that gap.
        c["exp"] = Now.AddSeconds(-59).ToUnixTimeSeconds();
        c["nbf"] = Now.AddSeconds(59).ToUnixTimeSeconds();
        c["sid"] = Guid.NewGuid().ToString();
        // Passing null for the expected session and nonce skips those checks, so the random sid is
        // accepted.
        Assert.Equal("n1", Tokens.Licence(Sign(c), M.MachineClaim, Sw, Ed, null, null, Now).Nonce);
    }

    [Fact]
    public void DongleReadsTheClaims()
    {
        var d = Tokens.Dongle(Sign(Dongle()), "H1", Sw, Ed, "n1");
        Assert.Equal((42, Now.AddDays(3)), (d.LicenceId, d.ValidTo));
    }

    /// <summary>
    /// Each row changes one claim of one baseline and names the reason expected. Among the licence
    /// rows, softwareId "12" as a string is refused although its digits match, sub "lic:+4" is
    /// refused, and an unparseable sid gives "sid" while a valid but different one gives "session".
    /// </summary>
    [Theory]
    [InlineData("licence", "typ", "dongle", "typ")]
    [InlineData("licence", "exp", -61, "expired")]
    [InlineData("licence", "exp", null, "exp")]
    [InlineData("licence", "nbf", 61, "not yet valid")]
    [InlineData("licence", "machine", "sha256:00", "machine")]
    [InlineData("licence", "softwareId", "12", "software")]
    [InlineData("licence", "edition", 4, "edition")]
    [InlineData("licence", "sid", "x", "sid")]
    [InlineData("licence", "sid", "00000000-0000-0000-0000-000000000001", "session")]
    [InlineData("licence", "nonce", "n2", "nonce")]
    [InlineData("licence", "product", null, "product")]
    [InlineData("licence", "sub", "lic:+4", "sub")]
    [InlineData("dongle", "typ", null, "typ")]
    [InlineData("dongle", "softwareId", 13, "software")]
    [InlineData("dongle", "hid", "H2", "hid")]
    [InlineData("dongle", "nonce", "n2", "nonce")]
    [InlineData("dongle", "validTo", null, "validTo")]
    [InlineData("offline", "typ", null, "typ")]
    [InlineData("offline", "machine", "sha256:00", "machine")]
    [InlineData("offline", "edition", 4, "edition")]
    [InlineData("offline", "oid", null, "oid")]
    [InlineData("offline", "nonce", "0123456789abcde", "nonce")]
    [InlineData("offline", "validTo", null, "validTo")]
    [InlineData("offline", "iat", null, "iat")]
    public void RefusesEachClaimRule(string kind, string claim, object? value, string reason)
    {
        // The baseline is chosen by kind, then the single change is applied before signing.
        var raw = Sign(kind == "licence" ? Licence() : kind == "dongle" ? Dongle() : Offline(), claim, value);
        Action read = kind switch
        {
            "licence" => () => Tokens.Licence(raw, M.MachineClaim, Sw, Ed, Sid, "n1", Now),
            "dongle" => () => Tokens.Dongle(raw, "H1", Sw, Ed, "n1"),
            _ => () => OfflineTokens.SelfService(V, raw, M.MachineClaim, Sw, Ed),
        };
        // Only the first refusal is observed, so each row must break just the rule it names.
        Assert.Equal(reason, Assert.Throws<TokenRejectedException>(read).Reason);
    }

    [Fact]
    public void OfflineKindsReadBackFromStored()
    {
        var raw = Sign(Offline());
        var self = OfflineTokens.SelfService(V, raw, M.MachineClaim, Sw, Ed);
        Assert.Equal((raw, 7L, 42, "offline", false), (self.Stored, self.OfflineLicenceId, self.LicenceId, self.AppKind, self.Institutional));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000), self.IssuedAt);
        // The institutional nonce is "inst:" plus the hex of the activation's four bytes 1,2,3,4,
        // giving "inst:01020304".
        var inst = OfflineTokens.Institutional(V, Act(), M.MachineId, Sw, Ed);
        Assert.Equal(("inst:01020304", "activation", 7L, 42, Now.AddDays(3)), (inst.Nonce, inst.AppKind, inst.OfflineLicenceId, inst.LicenceId, inst.ValidTo));
        Assert.Equal(Caps, inst.Caps);
        foreach (var held in new[] { self, inst })
        {
            // FromStored takes both the machine claim and the machine id because a stored value
            // may be either a signed token or an activation.
            var back = OfflineTokens.FromStored(V, held.Stored, M.MachineClaim, M.MachineId, Sw, Ed);
            Assert.Equal((held.Nonce, held.ValidTo, held.AppValue), (back.Nonce, back.ValidTo, back.AppValue));
        }
        // An activation-prefixed value whose body is "U" is refused.
        Assert.Throws<TokenRejectedException>(() => OfflineTokens.FromStored(V, OfflineLicence.ActivationPrefix + "U", "", M.MachineId, Sw, Ed));
    }

    [Fact]
    public void InstitutionalRefusesEachRule()
    {
        void No(string reason, byte[] a) =>
            Assert.Equal(reason, Assert.Throws<TokenRejectedException>(() => OfflineTokens.Institutional(V, a, M.MachineId, Sw, Ed)).Reason);
        // Dropping the first byte makes the activation unreadable, which is reported as
        // "malformed".
        No("malformed", Act().Skip(1).ToArray());
        No("kid", Act(new TestKey("other")));
        No("signature", Act(new TestKey()));
        // Ten zero bytes stand for a machine id that does not match M.MachineId.
        No("machine", Act(machine: new byte[10]));
        No("software", Act(sw: 13));
        No("validTo", Act(validTo: Now.AddDays(-1)));
    }
}
