/*
 * Builds an OfflineLicence only after every check passes, and throws TokenRejectedException with a
 * short reason otherwise. SelfService verifies a signed token through TokenVerifier and then
 * checks its claims. Institutional reads a binary activation and checks its signature with a
 * trusted key looked up by its key id. FromStored reverses the persisted form: values with the
 * activation prefix go to Institutional, and anything else goes to SelfService.
 */
using System;
using System.Linq;
using Ixveren.Licensing.Net48.Crypto;
namespace Ixveren.Licensing.Net48.Tokens;
public static class OfflineTokens
{
    public static OfflineLicence SelfService(TokenVerifier verifier, string raw, string machineClaim,
        int softwareId, int editionId)
    {
        var token = (verifier ?? throw new ArgumentNullException(nameof(verifier))).Verify(raw);
        Require(token.Str("typ") == "offline", "typ");
        Require(token.Str("machine") == machineClaim, "machine");
        string nonce;
        // Whole gives null for a missing, non-integer or out-of-range claim, and null never equals
        // the expected id, so that case rejects too.
        Require(token.Whole("softwareId") == softwareId, "software");
        Require(token.Whole("edition") == editionId, "edition");
        var oid = token.Number("oid") ?? throw new TokenRejectedException("oid");
        nonce = token.Str("nonce")!;
        // The nonce must be a string of at least 16 characters.
        if (nonce is null || nonce.Length < 16) throw new TokenRejectedException("nonce");
        var validTo = token.Instant("validTo") ?? throw new TokenRejectedException("validTo");
        var iat = token.Number("iat") ?? throw new TokenRejectedException("iat");
        // iat is read as whole Unix seconds at offset zero.
        var issued = DateTimeOffset.FromUnixTimeSeconds(iat);
        return new OfflineLicence(raw, oid, token.LicenceId, softwareId, editionId,
            token.Strings("caps"), validTo, issued, nonce, false, null);
    }
    public static OfflineLicence Institutional(TokenVerifier verifier, byte[] activation, byte[] machineId,
        int softwareId, int editionId)
    {
        if (verifier is null) throw new ArgumentNullException(nameof(verifier));
        if (!Activation.TryRead(activation, out var parsed)) throw new TokenRejectedException("malformed");
        Require(verifier.TryGetKey(parsed.KeyId, out var key), "kid");
        Require(key.Verify(parsed.SignedBytes, parsed.Signature), "signature");
        Require(parsed.MachineId.SequenceEqual(machineId), "machine");
        Require(parsed.SoftwareId == softwareId, "software");
        Require(parsed.EditionId == editionId, "edition");
        // ValidTo must be strictly after IssuedAt; equal times reject.
        Require(parsed.ValidTo > parsed.IssuedAt, "validTo");
        return new OfflineLicence(OfflineLicence.ActivationPrefix + Crockford.Encode(activation),
            parsed.OfflineLicenceId, parsed.LicenceId, softwareId, editionId,
            parsed.CapabilityNames, parsed.ValidTo, parsed.IssuedAt,
            OfflineLicence.InstitutionalNonce(parsed.ClientNonce), true, (byte[])activation.Clone());
    }
    public static OfflineLicence FromStored(TokenVerifier verifier, string stored, string machineClaim,
        byte[] machineId, int softwareId, int editionId)
    {
        if (stored is null) throw new ArgumentNullException(nameof(stored));
        if (stored.StartsWith(OfflineLicence.ActivationPrefix, StringComparison.Ordinal))
        {
            var normalised = Crockford.Normalize(stored.Substring(OfflineLicence.ActivationPrefix.Length))
                ?? throw new TokenRejectedException("malformed");
            // Each Crockford character carries 5 bits, so 160 characters decode to 160 * 5 / 8 =
            // 100 bytes; integer division drops any leftover bits.
            var bytes = Crockford.Decode(normalised, normalised.Length * 5 / 8)
                ?? throw new TokenRejectedException("malformed");
            return Institutional(verifier, bytes, machineId, softwareId, editionId);
        }
        return SelfService(verifier, stored, machineClaim, softwareId, editionId);
    }
    private static void Require(bool condition, string reason)
    {
        if (!condition) throw new TokenRejectedException(reason);
    }
}
