/*
 * Turns a raw signed token into a typed record. TokenVerifier.Verify runs first, then
 * LicenceTokens checks each claim against the caller's expectations in order and stops at the
 * first mismatch with a TokenRejectedException naming the reason. Licence tokens must have no typ
 * claim and dongle tokens must have typ "dongle", so neither kind passes as the other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ixveren.Licensing.Net48.Tokens
{
    /// <summary>A verified licence token.</summary>
    public sealed record LicenceToken(string Raw, int LicenceId, Guid SessionId, string Email, string Product,
        int SoftwareId, int EditionId, string Type, DateTime? ValidTo, IReadOnlyList<string> Caps,
        IReadOnlyList<Uri> Nodes, string Nonce, DateTimeOffset ExpiresAt);

    /// <summary>A verified dongle token. validTo is an absolute instant in the signed claim.</summary>
    public sealed record DongleToken(string Raw, string Hid, int LicenceId, int SoftwareId, int EditionId,
        IReadOnlyList<string> Caps, DateTimeOffset ValidTo, string Nonce);

    /// <summary>
    /// Builds the licence and dongle payloads on top of TokenVerifier, enforcing each token's own
    /// checks on top of the signature.
    /// </summary>
    public sealed class LicenceTokens
    {
        /// <summary>
        /// Grace for clock drift, applied to exp and nbf of licence tokens only.
        /// </summary>
        private static readonly TimeSpan Skew = TimeSpan.FromSeconds(60);

        private TokenVerifier verifier;

        public LicenceTokens(TokenVerifier verifier)
        {
            this.verifier = verifier;
        }

        /// <param name="sessionId">the expected session id, or null to accept any</param>
        /// <param name="serverNow">the server clock, used for the exp and nbf grace window</param>
        public LicenceToken Licence(string raw, string machineClaim, int softwareId, int editionId,
            Guid? sessionId, string nonce, DateTimeOffset serverNow)
        {
            VerifiedToken token = verifier.Verify(raw);
            Require(token.Str("typ") == null, "typ");
            // exp is required; with the grace window, a token expiring at 12:00:00 is still
            // accepted at 12:00:59 and rejected from 12:01:00.
            DateTimeOffset exp = DateTimeOffset.FromUnixTimeSeconds(token.Number("exp")
                ?? throw new TokenRejectedException("exp"));
            Require(exp > serverNow - Skew, "expired");
            long? nbf = token.Number("nbf");
            if (nbf != null)
                Require(DateTimeOffset.FromUnixTimeSeconds(nbf.Value) <= serverNow + Skew, "not yet valid");
            Require(token.Str("machine") == machineClaim, "machine");
            Require(token.Whole("softwareId") == softwareId, "software");
            Require(token.Whole("edition") == editionId, "edition");
            // sid must parse as a Guid even when sessionId is null and any session is accepted.
            Require(Guid.TryParse(token.Str("sid"), out Guid sid), "sid");
            Require(sessionId == null || sid == sessionId.Value, "session");
            // A null nonce skips this check, but the token's own nonce is still copied into the
            // result.
            Require(nonce == null || token.Str("nonce") == nonce, "nonce");

            string validTo = token.Str("validTo");
            // SoftwareId and EditionId come from the arguments, which the checks above made equal
            // to the claims. A validTo not in yyyy-MM-dd form makes ParseExact throw
            // FormatException rather than TokenRejectedException, and node entries that are not
            // absolute URIs are dropped silently.
            return new LicenceToken(
                Raw: raw,
                LicenceId: token.LicenceId,
                SessionId: sid,
                Email: token.Str("email") ?? string.Empty,
                Product: token.Str("product") ?? throw new TokenRejectedException("product"),
                SoftwareId: softwareId,
                EditionId: editionId,
                Type: token.Str("type") ?? "subscription",
                ValidTo: validTo == null ? (DateTime?)null
                    : DateTime.ParseExact(validTo, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                Caps: token.Strings("caps"),
                Nodes: token.Strings("nodes").Select(n => Uri.TryCreate(n, UriKind.Absolute, out Uri u) ? u : null)
                    .OfType<Uri>().ToList(),
                Nonce: token.Str("nonce"),
                ExpiresAt: exp);
        }

        /// <summary>Verifies a dongle token; validTo is an absolute instant in the signed claim.</summary>
        public DongleToken Dongle(string raw, string hid, int softwareId, int editionId, string nonce)
        {
            VerifiedToken token = verifier.Verify(raw);
            Require(token.Str("typ") == "dongle", "typ");
            Require(token.Whole("softwareId") == softwareId, "software");
            Require(token.Whole("edition") == editionId, "edition");
            Require(token.Str("hid") == hid, "hid");
            Require(nonce == null || token.Str("nonce") == nonce, "nonce");
            // Only the presence of validTo is checked; comparing it with a clock is left to the
            // caller.
            DateTimeOffset validTo = token.Instant("validTo") ?? throw new TokenRejectedException("validTo");
            return new DongleToken(raw, hid, token.LicenceId, softwareId, editionId, token.Strings("caps"),
                validTo, token.Str("nonce"));
        }

        /// <summary>
        /// Each failed check throws with a short reason string instead of returning a result.
        /// </summary>
        private static void Require(bool condition, string reason)
        {
            if (!condition)
                throw new TokenRejectedException(reason);
        }
    }
}
