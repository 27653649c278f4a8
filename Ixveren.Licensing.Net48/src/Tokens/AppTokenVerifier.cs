using System;
using System.Collections.Generic;
using System.Linq;
using Ixveren.Licensing.Net48.Crypto;

namespace Ixveren.Licensing.Net48.Tokens
{
    /// <summary>
    /// Everything that gates a save or a print, in one place.
    /// </summary>
    public sealed class AppTokenVerifier
    {
        /// <summary>
        /// How far the clock may lag behind the high-water mark before it
        /// counts as set back.
        /// </summary>
        public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

        private readonly TokenVerifier verifier;

        public AppTokenVerifier(TokenVerifier verifier)
        {
            this.verifier = verifier;
        }

        /// <summary>
        /// kind: "licence" for a JWT whose last seen nonce must match,
        /// "offline" for an offline licence, "dongle" for a dongle token.
        /// "activation" expects a base64url activation file in the same
        /// string slot.
        /// </summary>
        public AppVerdict Check(string kind, string value, AppCheckContext context)
        {
            // Only context is checked here; a null value is handled by the decoder or the
            // verifier.
            if (context == null) throw new ArgumentNullException(nameof(context));
            // Any kind other than "activation" takes the JWT path.
            return kind == "activation" ? CheckActivation(value, context) : CheckJwt(kind, value, context);
        }

        private AppVerdict CheckJwt(string kind, string value, AppCheckContext c)
        {
            VerifiedToken v;
            try
            {
                v = verifier.Verify(value);
            }
            catch (TokenRejectedException e)
            {
                // Malformed input and a bad signature both report "signature".
                return AppVerdict.Reject(e.Reason == "malformed" ? "signature" : e.Reason);
            }

            // A licence token must carry no typ, while offline and dongle tokens must name their
            // own typ.
            string expect = kind switch { "licence" => null, "offline" => "offline", "dongle" => "dongle", _ => "?" };
            if (v.Str("typ") != expect) return AppVerdict.Reject("typ");
            if (v.Whole("softwareId") != c.SoftwareId) return AppVerdict.Reject("software");
            if (v.Whole("edition") != c.EditionId) return AppVerdict.Reject("edition");
            // A dongle token is not bound to a machine.
            if (kind != "dongle" && v.Str("machine") != c.MachineClaim) return AppVerdict.Reject("machine");

            // A null LastNonce never matches, so without a recorded server contact no token is
            // accepted as online.
            bool sameNonce = c.LastNonce != null && v.Str("nonce") == c.LastNonce;
            var caps = v.Strings("caps");
            switch (kind)
            {
                case "licence":
                    // Only the nonce of the last server contact counts here;
                    // the grant carries no expiry.
                    if (!sameNonce) return AppVerdict.Reject("nonce");
                    return new AppVerdict(true, null, true, caps, null);

                case "offline":
                    var exp = v.Instant("validTo");
                    if (exp is null || exp <= c.Now) return AppVerdict.Reject("expired");
                    return ClockSetBack(c) ? AppVerdict.Reject("clock") : new AppVerdict(true, null, false, caps, exp);

                default:
                    // The token must name the attached dongle.
                    if (c.DongleHid == null || v.Str("hid") != c.DongleHid) return AppVerdict.Reject("hid");
                    var until = v.Instant("validTo");
                    if (!sameNonce)
                    {
                        if (until is null || until <= c.Now) return AppVerdict.Reject("expired");
                        return ClockSetBack(c) ? AppVerdict.Reject("clock") : new AppVerdict(true, null, false, caps, until);
                    }
                    // With the current nonce a dongle token is accepted online even if validTo is
                    // absent or past.
                    return new AppVerdict(true, null, true, caps, until);
            }
        }

        private AppVerdict CheckActivation(string value, AppCheckContext c)
        {
            byte[] data;
            try
            {
                data = Base64Url.Decode(value);
            }
            catch (FormatException)
            {
                return AppVerdict.Reject("signature");
            }

            // A file that is not valid base64url or has the wrong layout is reported the same way
            // as a bad signature.
            if (!Activation.TryRead(data, out var a)) return AppVerdict.Reject("signature");
            if (!verifier.TryGetKey(a.KeyId, out var key)) return AppVerdict.Reject("kid");
            // The signature is verified before any field is compared, so the reasons below only
            // come from signed content.
            if (!key.Verify(a.SignedBytes, a.Signature)) return AppVerdict.Reject("signature");
            if (a.SoftwareId != c.SoftwareId) return AppVerdict.Reject("software");
            if (a.EditionId != c.EditionId) return AppVerdict.Reject("edition");
            if (!a.MachineId.SequenceEqual(c.MachineId)) return AppVerdict.Reject("machine");
            // A ValidTo equal to Now already counts as expired.
            if (a.ValidTo <= c.Now) return AppVerdict.Reject("expired");
            return ClockSetBack(c)
                ? AppVerdict.Reject("clock")
                : new AppVerdict(true, null, false, a.CapabilityNames, a.ValidTo);
        }

        private static bool ClockSetBack(AppCheckContext c)
        {
            // With a mark of 12:00, a clock at 11:56 passes and one at 11:54 is set back. Without
            // a mark, it never counts as set back.
            return c.HighWaterMark is { } mark && c.Now < mark - ClockTolerance;
        }
    }

    /// <param name="MachineId">The 10 raw machine bytes that an activation
    /// file binds.</param>
    public sealed record AppCheckContext(int SoftwareId, int EditionId, string MachineClaim, byte[] MachineId,
        string LastNonce, DateTimeOffset Now, DateTimeOffset? HighWaterMark, string DongleHid);

    public sealed record AppVerdict(bool Accepted, string Reason, bool Online, IReadOnlyList<string> Caps,
        DateTimeOffset? ValidTo)
    {
        /// <summary>
        /// A rejection always carries no capabilities, no expiry and Online false.
        /// </summary>
        public static AppVerdict Reject(string reason) => new(false, reason, false, Array.Empty<string>(), null);
    }
}
