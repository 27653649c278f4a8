using System;
using System.Collections.Generic;
using Ixveren.Licensing.Net48.Crypto;

namespace Ixveren.Licensing.Net48.Config
{
    /// <summary>
    /// Which signing keys this build trusts, by <c>kid</c>.
    /// </summary>
    public static class TrustedKeyPolicy
    {
        /// <summary>
        /// A production key id starts with <c>azure-prod-</c> or <c>prod-</c>.
        /// </summary>
        public static bool IsProductionKid(string kid)
        {
            return kid != null && (kid.StartsWith("azure-prod-", StringComparison.Ordinal) || kid.StartsWith("prod-", StringComparison.Ordinal));
        }

        /// <summary>The keys a Release build trusts, by <c>kid</c>: production keys only, and at least one.</summary>
        public static IReadOnlyDictionary<string, string> ForRelease(IReadOnlyDictionary<string, string> pems)
        {
            if (pems == null) throw new ArgumentNullException(nameof(pems));
            Dictionary<string, string> trusted = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> key in pems)
            {
                // A non-production key fails the whole set rather than being left out.
                if (!IsProductionKid(key.Key)) throw new InvalidOperationException("A Release build trusts production keys only; '" + key.Key + "' is not one.");
                Check(key.Key, key.Value);
                trusted[key.Key] = key.Value;
            }
            if (trusted.Count == 0) throw new InvalidOperationException("No trusted production key.");
            return trusted;
        }

        /// <summary>Every key, production or not, each still checked against its published fingerprint: for Debug builds and tests.</summary>
        public static IReadOnlyDictionary<string, string> ForDebug(IReadOnlyDictionary<string, string> pems)
        {
            if (pems == null) throw new ArgumentNullException(nameof(pems));
            foreach (KeyValuePair<string, string> key in pems) Check(key.Key, key.Value);
            // The emptiness check comes after the key checks, so a malformed PEM is reported
            // before an empty set.
            if (pems.Count == 0) throw new InvalidOperationException("No trusted key.");
            return pems;
        }

        /// <summary>
        /// A key whose <c>kid</c> has a published fingerprint must match it. A mismatch is a refusal, never a quiet swap.
        /// </summary>
        private static void Check(string kid, string pem)
        {
            using (P256PublicKey public_ = P256PublicKey.FromPem(pem))
            {
                // A kid without a published fingerprint passes unchecked; the comparison is exact,
                // so fingerprints must be lower-case hex as Hex.Lower produces.
                if (PublishedSpkiSha256.TryGetValue(kid, out string published) && !string.Equals(public_.SpkiSha256Hex, published, StringComparison.Ordinal))
                    throw new InvalidOperationException("The key for '" + kid + "' does not match its published fingerprint.");
            }
        }

        /// <summary>
        /// The published SPKI SHA-256 fingerprint of the production keys, by <c>kid</c>.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> PublishedSpkiSha256 = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["azure-prod-2026-1"] = "70da802c2f41c0081c40d40eddc011da9540eece5d4cf6fe056ce57b66868679",
            ["azure-prod-2027-1"] = "35a8540ed3f382f0a49740a0e03ee739845baae5597d5d009735fe4dbcf0c366",
            ["prod-2026-onprem"]  = "fd73256b25e1932e7884b1b573ecba13f27364b2c21b83f800e5554a116584e9",
        };
    }
}
