/*
 * Plays the server's signing side in tests. Each instance holds a fresh P-256 key pair and exposes
 * its public key as SPKI bytes and PEM, keyed by kid for TokenVerifier. It produces compact ES256
 * tokens and binary activation files. Token and Activation both sign through Sign, which returns
 * fixed-width r and s in the form the verifier reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ixveren.Licensing.Net48.Crypto;
using Ixveren.Licensing.Net48.Tokens;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Ixveren.Licensing.Net48.Tests;

/// <summary>
/// A P-256 key made for one test run: signs tokens and activation files the way the server does.
/// </summary>
public sealed class TestKey
{
    /// <summary>
    /// Prepended to the X and Y coordinates to form Spki.
    /// </summary>
    private static readonly byte[] SpkiPrefix =
    {
        0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01,
        0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04,
    };

    private readonly ECPrivateKeyParameters privateKey;

    /// <summary>
    /// Each instance draws a new key, so two TestKeys with the same kid do not verify each other's
    /// signatures.
    /// </summary>
    public TestKey(string kid = "test-1")
    {
        Kid = kid;
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(NistNamedCurves.GetByName("P-256")), new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        privateKey = (ECPrivateKeyParameters)pair.Private;
        var q = ((ECPublicKeyParameters)pair.Public).Q.Normalize();
        // Normalize yields the affine coordinates that are written into the SPKI.
        Spki = SpkiPrefix.Concat(q.AffineXCoord.GetEncoded()).Concat(q.AffineYCoord.GetEncoded()).ToArray();
    }

    public string Kid { get; }

    public byte[] Spki { get; }

    public string Pem => "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(Spki) + "\n-----END PUBLIC KEY-----\n";

    /// <summary>
    /// Each read builds a new dictionary with one entry, under this key's kid.
    /// </summary>
    public IReadOnlyDictionary<string, string> Keys => new Dictionary<string, string> { [Kid] = Pem };

    public TokenVerifier Verifier() => new TokenVerifier(Keys);

    /// <summary>Raw r || s over SHA-256 of the data.</summary>
    public byte[] Sign(byte[] data)
    {
        var signer = new ECDsaSigner();
        signer.Init(true, privateKey);
        var digest = new Sha256Digest();
        digest.BlockUpdate(data, 0, data.Length);
        var hash = new byte[32];
        digest.DoFinal(hash, 0);
        var rs = signer.GenerateSignature(hash);
        // r and s are each left-padded to 32 bytes, so the signature is 64 bytes; for example, an
        // r of 31 bytes gets one leading zero.
        return rs.SelectMany(n => n.ToByteArrayUnsigned().Length < 32
            ? new byte[32 - n.ToByteArrayUnsigned().Length].Concat(n.ToByteArrayUnsigned()) : n.ToByteArrayUnsigned()).ToArray();
    }

    /// <summary>
    /// A signed token with iss and aud set as the server sets them; <paramref name="claims"/>
    /// (an anonymous object or a JObject) adds to or overrides them.
    /// </summary>
    public string Token(object claims, string alg = "ES256", string kid = null)
    {
        // iss and aud go in first, so the claims passed in can override them.
        var payload = new JObject { ["iss"] = TokenVerifier.Issuer, ["aud"] = TokenVerifier.Audience };
        payload.Merge(JObject.FromObject(claims));
        // The alg and kid parameters allow headers other than this key's defaults.
        var header = Base64Url.Encode(Encoding.UTF8.GetBytes(new JObject { ["alg"] = alg, ["kid"] = kid ?? Kid }.ToString()));
        var body = Base64Url.Encode(Encoding.UTF8.GetBytes(payload.ToString()));
        // The signature covers the ASCII of the encoded header, a dot, and the encoded payload.
        return header + "." + body + "." + Base64Url.Encode(Sign(Encoding.ASCII.GetBytes(header + "." + body)));
    }

    /// <summary>A signed binary activation file in the layout Activation.TryRead reads.</summary>
    public byte[] Activation(int softwareId, int editionId, byte[] machineId, byte[] clientNonce,
        DateTimeOffset issuedAt, DateTimeOffset validTo, long offlineLicenceId = 7, int licenceId = 42, int capabilities = 3)
    {
        var data = new MemoryStream();
        var kid = Encoding.ASCII.GetBytes(Kid);
        data.Write(new[] { (byte)'I', (byte)'A', (byte)1, (byte)kid.Length }, 0, 4);
        data.Write(kid, 0, kid.Length);
        // Writes the low length bytes of value, most significant first; softwareId 12 in two bytes
        // becomes 0x00 0x0C.
        void Number(ulong value, int length)
        {
            for (var i = length - 1; i >= 0; i--) data.WriteByte((byte)(value >> (8 * i)));
        }
        Number((ulong)offlineLicenceId, 8);
        Number((ulong)licenceId, 4);
        Number((ulong)softwareId, 2);
        Number((ulong)editionId, 2);
        // Exactly 10 machine bytes and 4 nonce bytes are taken, and shorter arrays make Write
        // throw.
        data.Write(machineId, 0, 10);
        data.Write(clientNonce, 0, 4);
        data.WriteByte(1);
        data.WriteByte((byte)capabilities);
        Number((ulong)issuedAt.ToUnixTimeSeconds(), 8);
        Number((ulong)validTo.ToUnixTimeSeconds(), 8);
        // With the default 6-character kid the signed part is 58 bytes, and the whole file is 122
        // bytes after the 64-byte signature.
        var signed = data.ToArray();
        return signed.Concat(Sign(signed)).ToArray();
    }
}
