/*
 * Verifies compact ES256 tokens against a fixed set of trusted P-256 public keys indexed by key
 * id, and exposes payload claims through typed accessors. Verify checks structure, algorithm, key
 * id and signature before it decodes the payload, then requires the fixed issuer and audience.
 * VerifiedToken accessors return null or an empty list when a claim is absent or has the wrong
 * JSON type, and callers decide whether that rejects. Failures surface as TokenRejectedException,
 * whose Reason is a short code such as kid or signature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Ixveren.Licensing.Net48.Crypto;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Ixveren.Licensing.Net48.Tokens;
public sealed class VerifiedToken
{
    internal VerifiedToken(string raw, string kid, JObject payload) { Raw = raw; Kid = kid; Payload = payload; }
    public string Raw { get; }
    public string Kid { get; }
    internal JObject Payload { get; }
    public string? Str(string name) =>
        Payload.TryGetValue(name, StringComparison.Ordinal, out var v) && v.Type == JTokenType.String ? (string)v! : null;
    public long? Number(string name) =>
        Payload.TryGetValue(name, StringComparison.Ordinal, out var v) && v.Type == JTokenType.Integer ? (long)v! : null;
    public int? Whole(string name)
    {
        var n = Number(name);
        // Values outside int range give null rather than wrapping, so 4294967296 yields null.
        return n is >= int.MinValue and <= int.MaxValue ? (int)n.Value : null;
    }
    public IReadOnlyList<string> Strings(string name) =>
        Payload.TryGetValue(name, StringComparison.Ordinal, out var v) && v is JArray a
        ? a.Where(x => x.Type == JTokenType.String).Select(x => (string)x!).ToList() : new List<string>();
    public IReadOnlyList<int> Ints(string name) =>
        Payload.TryGetValue(name, StringComparison.Ordinal, out var v) && v is JArray a
        ? a.Where(x => x.Type == JTokenType.Integer).Select(x => (int)x!).ToList() : new List<int>();
    public int LicenceId
    {
        get
        {
            var sub = Str("sub") ?? string.Empty;
            // sub must be lic: followed by plain digits, and NumberStyles.None rejects signs and
            // spaces, so lic:42 gives 42 while lic:-1, lic: 42 or a missing sub throw.
            return sub.StartsWith("lic:", StringComparison.Ordinal)
                   && int.TryParse(sub.Substring(4), NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                ? id : throw new TokenRejectedException("sub");
        }
    }
    public DateTimeOffset? Instant(string name)
    {
        var text = Str(name);
        // Text without an offset is taken as UTC, and the result is converted to offset zero.
        return text != null && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var v) ? v : null;
    }
}
public sealed class TokenRejectedException : Exception
{
    public TokenRejectedException(string reason) : base(reason) { Reason = reason; }
    public TokenRejectedException() : this("rejected") { }
    /// <summary>
    /// Reason is set from the message here too, so callers read one property whichever constructor
    /// was used.
    /// </summary>
    public TokenRejectedException(string message, Exception innerException) : base(message, innerException) { Reason = message; }
    public string Reason { get; }
}
public sealed class TokenVerifier : IDisposable
{
    public const string Issuer = "ixverenserver", Audience = "ixveren-client";
    private readonly Dictionary<string, P256PublicKey> keys = new(StringComparer.Ordinal);
    public TokenVerifier(IReadOnlyDictionary<string, string> trustedPublicKeysPem)
    {
        if (trustedPublicKeysPem is null) throw new ArgumentNullException(nameof(trustedPublicKeysPem));
        foreach (var entry in trustedPublicKeysPem) keys[entry.Key] = P256PublicKey.FromPem(entry.Value);
        // With no entries there is no key to verify against, so construction fails.
        if (keys.Count == 0) throw new ArgumentException("At least one trusted public key is required.", nameof(trustedPublicKeysPem));
    }
    public IReadOnlyCollection<string> TrustedKids => keys.Keys;
    /// <summary>
    /// Lets OfflineTokens check activation signatures against the same trusted key set.
    /// </summary>
    internal bool TryGetKey(string kid, out P256PublicKey key) => keys.TryGetValue(kid, out key!);
    public VerifiedToken Verify(string token)
    {
        if (token is null) throw new ArgumentNullException(nameof(token));
        var parts = token.Split('.');
        if (parts.Length != 3) throw new TokenRejectedException("malformed");
        var header = ParsePart(parts[0]);
        // alg must be exactly ES256; a missing alg reads as null and rejects.
        if ((string?)header["alg"] != "ES256") throw new TokenRejectedException("alg");
        if (header["kid"] is null || header["kid"]!.Type != JTokenType.String
            || !keys.TryGetValue((string)header["kid"]!, out var key)) throw new TokenRejectedException("kid");
        byte[] signature;
        try { signature = Base64Url.Decode(parts[2]); }
        catch (FormatException) { throw new TokenRejectedException("signature"); }
        // The signature covers the ASCII bytes of the header and payload segments exactly as
        // received, joined by a dot, so it is checked before the payload is parsed.
        if (!key.Verify(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature)) throw new TokenRejectedException("signature");
        var verified = new VerifiedToken(token, (string)header["kid"]!, ParsePart(parts[1]));
        // iss and aud are checked only after the signature holds, so rejections for these reasons
        // come from correctly signed tokens.
        if (verified.Str("iss") != Issuer) throw new TokenRejectedException("iss");
        if (!HasAudience(verified.Payload)) throw new TokenRejectedException("aud");
        return verified;
    }
    /// <summary>
    /// Releases every trusted key.
    /// </summary>
    public void Dispose() { foreach (var key in keys.Values) key.Dispose(); }
    private static JObject ParsePart(string part)
    {
        try
        {
            var json = Encoding.UTF8.GetString(Base64Url.Decode(part));
            // Date parsing is off so date-like claims stay JSON strings; otherwise Str would see a
            // Date token and return null, and Instant would fail.
            using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(reader);
        }
        catch (Exception ex) when (ex is FormatException || ex is JsonException) { throw new TokenRejectedException("malformed"); }
    }
    private static bool HasAudience(JObject p) =>
        p["aud"] is JValue v && v.Type == JTokenType.String ? (string)v! == Audience
        : p["aud"] is JArray a && a.Any(x => x.Type == JTokenType.String && (string)x! == Audience);
}
