using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Ixveren.Licensing.Net48.Crypto
{
    /// <summary>
    /// Base64url (RFC 4648 section 5), unpadded.
    /// Padding and the standard alphabet are rejected on decode, so a value has exactly one spelling and one parse.
    /// </summary>
    public static class Base64Url
    {
        public static string Encode(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            // Two padding characters at most are trimmed: for 1 byte "AQ==" becomes "AQ".
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Decode(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            // Rejected up front, so one value has one byte-form: .NET's FromBase64String would otherwise
            // accept '=' and '+' as well.
            if (text.IndexOfAny(new[] { '+', '/', '=' }) >= 0) throw new FormatException("Not base64url.");

            string standard = text.Replace('-', '+').Replace('_', '/');
            // Remainder 2 or 3 is restored with padding; remainder 1 cannot come from any byte
            // count.
            switch (standard.Length % 4)
            {
                case 2: standard += "=="; break;
                case 3: standard += "="; break;
                case 1: throw new FormatException("Not base64url.");
            }
            return Convert.FromBase64String(standard);    // rejects bad characters too
        }
    }

    /// <summary>
    /// One NIST P-256 public key, held as SubjectPublicKeyInfo DER.
    /// SPKI, not the bare 64-byte point, is the canonical form: the pinned fingerprints are SHA-256 of exactly these bytes.
    /// </summary>
    public sealed class P256PublicKey : IDisposable
    {
        /// <summary>The fixed 27-byte DER prefix of a P-256 SPKI: OID 1.2.840.10045.2.1, then 1.2.840.10045.3.1.7, then 0x04 || X || Y.</summary>
        private static readonly byte[] SpkiPrefix = new byte[]
        {
            0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01,   // ecPublicKey
            0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07,                   // prime256v1
            0x03, 0x42, 0x00, 0x04,                                                       // BIT STRING: uncompressed point
        };

        private readonly System.Security.Cryptography.ECDsa key;

        private P256PublicKey(byte[] spki, byte[] x, byte[] y)
        {
            Spki = spki;
            this.key = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } });
        }

        public byte[] Spki { get; }

        public string SpkiSha256Hex
        {
            get
            {
                using (SHA256 sha256 = SHA256.Create()) return Hex.Lower(sha256.ComputeHash(this.Spki));
            }
        }

        public static P256PublicKey FromPem(string pem)
        {
            if (pem == null) throw new ArgumentNullException(nameof(pem));
            int begin = pem.IndexOf("-----BEGIN PUBLIC KEY-----", StringComparison.Ordinal);
            int end = pem.IndexOf("-----END PUBLIC KEY-----", StringComparison.Ordinal);
            if (begin < 0 || end < begin) throw new FormatException("Not a PUBLIC KEY PEM.");
            // Whitespace and line breaks inside the PEM body are removed before base64 decoding.
            return FromSpki(Convert.FromBase64String(new string(pem.Substring(begin + "-----BEGIN PUBLIC KEY-----".Length, end - begin - "-----BEGIN PUBLIC KEY-----".Length).Where(c => !char.IsWhiteSpace(c)).ToArray())));
        }

        /// <summary>Raw SubjectPublicKeyInfo DER, the form <see cref="SpkiSha256Hex"/> hashes.</summary>
        public static P256PublicKey FromSpki(byte[] der)
        {
            // Exactly 91 bytes, 27 of prefix and 64 of point, so any other curve, a compressed
            // point or trailing data is refused.
            if (der == null || der.Length != SpkiPrefix.Length + 64 || !der.Take(SpkiPrefix.Length).SequenceEqual(SpkiPrefix))
                throw new FormatException("Not an ECDSA P-256 SubjectPublicKeyInfo.");

            byte[] x = new byte[32];
            byte[] y = new byte[32];
            Buffer.BlockCopy(der, SpkiPrefix.Length, x, 0, 32);
            Buffer.BlockCopy(der, SpkiPrefix.Length + 32, y, 0, 32);
            // The input is cloned, so a caller later changing its array cannot change Spki or its
            // fingerprint.
            return new P256PublicKey((byte[])der.Clone(), x, y);
        }

        /// <summary>
        /// The signature is raw <c>r || s</c>, 32 bytes each, not ASN.1.
        /// Wrong length is refused outright rather than letting the platform guess at the encoding.
        /// </summary>
        public bool Verify(byte[] data, byte[] signature)
        {
            if (data == null || signature == null || signature.Length != 64) return false;
            // VerifyData hashes the data with SHA-256 itself; pass the message, not a digest.
            try { return this.key.VerifyData(data, signature, HashAlgorithmName.SHA256); }
            catch (CryptographicException) { return false; }   // a key-level fault is a refusal, not a crash
        }

        public void Dispose() { this.key.Dispose(); }
    }

    public static class Hex
    {
        /// <summary>Lower-case hex.</summary>
        public static string Lower(byte[] data)
        {
            char[] text = new char[data.Length * 2];
            for (int i = 0; i < data.Length; i++)
            {
                text[2 * i] = "0123456789abcdef"[data[i] >> 4];
                text[2 * i + 1] = "0123456789abcdef"[data[i] & 0x0F];
            }
            return new string(text);
        }

        public static byte[] Parse(string hex)
        {
            // Odd length is refused; Convert.ToByte throws on a pair that is not hex.
            if (hex == null || hex.Length % 2 != 0) throw new FormatException("Not hex.");
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return bytes;
        }
    }
}
