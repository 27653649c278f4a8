/*
 * Tests the framing and hello message of the app pipe. A frame written by PipeFrames reads back as
 * the same JSON object, and malformed frames raise ProtocolException. HelloMessage.From accepts
 * only fields of the right type within their limits.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ixveren.Licensing.Net48.Agent;
using Ixveren.Licensing.Net48.Crypto;
using Ixveren.Licensing.Net48.Protocol;
using Newtonsoft.Json.Linq;
using Xunit;
namespace Ixveren.Licensing.Net48.Tests;

public class ProtocolTests
{
    [Fact]
    public async Task FramesRoundTrip()
    {
        var stream = new MemoryStream();
        await PipeFrames.WriteAsync(stream, Msg.Of(Msg.Saved, ("at", "2026-03-01T12:00:00Z"), ("n", null)), default);
        stream.Position = 0;
        var m = await PipeFrames.ReadAsync(stream, default);
        // Types survive framing: the timestamp stays a string rather than becoming a date, and an
        // explicit null stays JSON null.
        Assert.Equal(("saved", JTokenType.String, JTokenType.Null), ((string)m["type"], m["at"].Type, m["n"].Type));
        Assert.Equal("2026-03-01T12:00:00Z", (string)m["at"]);
        // At the clean end of the stream, ReadAsync returns null instead of throwing.
        Assert.Null(await PipeFrames.ReadAsync(stream, default));
        // A non-string type is refused on encoding too.
        Assert.Throws<System.ArgumentException>(() => PipeFrames.Encode(new JObject { ["type"] = 1 }));
    }

    /// <summary>
    /// The refused headers are: only two bytes, a zero length, and two very large lengths with no
    /// body. The refused bodies are: a 0xFF byte, which is never valid UTF-8, a non-string type, an
    /// array, and trailing data after the object.
    /// </summary>
    [Theory]
    [InlineData("0100", "")]
    [InlineData("00000000", "")]
    [InlineData("01000100", "")]
    [InlineData("FFFFFFFF", "")]
    [InlineData("10000000", "{\"type\":\"a\"}")]
    [InlineData("", "{\"type\":\"\u00ff\"}")]
    [InlineData("", "{\"type\":1}")]
    [InlineData("", "[\"type\"]")]
    [InlineData("", "{\"type\":\"a\"}{}")]
    [InlineData("", "{\"type\":\"a\"} 1")]
    public Task ReadRefuses(string header, string body)
    {
        var b = body.Select(c => (byte)c).ToArray();
        // With no header given, the length prefix is the body length in host byte order; a given
        // header replaces it. "10000000" reads little-endian as 16, more than the 12-byte body.
        var frame = (header == "" ? System.BitConverter.GetBytes(b.Length) : Hex.Parse(header)).Concat(b).ToArray();
        return Assert.ThrowsAsync<ProtocolException>(() => PipeFrames.ReadAsync(new MemoryStream(frame), default));
    }

    static JObject Hello() => JObject.Parse("{type:'hello',protocol:1,pid:7,softwareId:12,editionId:3,appName:'NormeTix',appVersion:'5.1',nonce:'0123456789abcdef'}");

    [Fact]
    public void HelloReads()
    {
        var o = Hello();
        // The non-string feature entry is dropped rather than refusing the message.
        o["features"] = new JArray("saved", 1);
        var h = HelloMessage.From(o);
        Assert.Equal((1, 7, 12, 3, "NormeTix", "hr"), (h.Protocol, h.Pid, h.SoftwareId, h.EditionId, h.AppName, h.Language));
        Assert.Equal(new[] { "saved" }, h.Features);
    }

    /// <summary>
    /// Each case is refused: no object, a wrong type, a 15- or 65-character nonce, a numeric nonce,
    /// a string pid, a fractional protocol, an empty or missing appName, and a 41-character
    /// appVersion.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("type", "'nonce'")]
    [InlineData("nonce", "'0123456789abcde'")]
    [InlineData("nonce", "'0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef0'")]
    [InlineData("nonce", "16")]
    [InlineData("pid", "'12'")]
    [InlineData("protocol", "1.0")]
    [InlineData("appName", "''")]
    [InlineData("appName", null)]
    [InlineData("appVersion", "'0123456789012345678901234567890123456789x'")]
    public void HelloRefuses(string? field, string? json)
    {
        // The first case passes null itself. Otherwise one field of a valid hello is replaced, or
        // removed when json is null.
        var o = field == null ? null : Hello();
        if (json != null) o[field] = JToken.Parse(json); else o?.Remove(field);
        Assert.Throws<ProtocolException>(() => HelloMessage.From(o));
    }
}
