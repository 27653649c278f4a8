// Stand-in for Mono, which lacks ECDsa.Create(ECParameters): the members of System.Core's ECDsa
// that Crypto/Crypto.cs calls, verifying P-256 signatures through BouncyCastle. Compiled off
// Windows only (see the library's project file); on Windows the framework's own ECDsa is used.
using System;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace System.Security.Cryptography
{
    internal struct ECPoint
    {
        public byte[] X;
        public byte[] Y;
    }

    internal struct ECCurve
    {
        public string Name;

        public static class NamedCurves
        {
            public static ECCurve nistP256 => new ECCurve { Name = "P-256" };
        }
    }

    internal struct ECParameters
    {
        public ECCurve Curve;
        public ECPoint Q;
    }

    internal sealed class ECDsa : IDisposable
    {
        private readonly ECPublicKeyParameters key;

        private ECDsa(ECPublicKeyParameters key)
        {
            this.key = key;
        }

        public static ECDsa Create(ECParameters parameters)
        {
            var curve = NistNamedCurves.GetByName(parameters.Curve.Name) ?? throw new CryptographicException("Unknown curve.");
            var domain = new ECDomainParameters(curve);
            try
            {
                var q = curve.Curve.CreatePoint(new BigInteger(1, parameters.Q.X), new BigInteger(1, parameters.Q.Y));
                return new ECDsa(new ECPublicKeyParameters(q, domain));
            }
            catch (ArgumentException e)
            {
                throw new CryptographicException("The point is not on the curve.", e);
            }
        }

        /// <summary>Hashes the data with SHA-256 and checks a raw <c>r || s</c> signature.</summary>
        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm)
        {
            if (hashAlgorithm != HashAlgorithmName.SHA256 || signature.Length != 64)
            {
                return false;
            }

            byte[] digest;
            using (var sha256 = SHA256.Create())
            {
                digest = sha256.ComputeHash(data);
            }

            var signer = new ECDsaSigner();
            signer.Init(false, key);
            return signer.VerifySignature(digest, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }

        public void Dispose()
        {
        }
    }
}
