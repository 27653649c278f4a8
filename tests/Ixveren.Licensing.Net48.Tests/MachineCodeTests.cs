/*
 * Checks the machine code and activation text built on Crockford base-32. It covers the field
 * layout and check character of codes from MachineCodes.Format, and the input ranges Format
 * refuses. It also covers the alias and refusal rules of the Crockford helpers, and that
 * activation text survives a round trip.
 */
using System;
using System.Linq;
using Ixveren.Licensing.Net48.Tokens;
using Xunit;
using static Ixveren.Licensing.Net48.Tests.Fx;
namespace Ixveren.Licensing.Net48.Tests;

public class MachineCodeTests
{
    static readonly byte[] Nonce = { 1, 2, 3, 4 };

    [Fact]
    public void FormatLaysOutTheCode()
    {
        // The body is 19 bytes: a leading 1, software, edition, 10 machine-id bytes, 4 nonce bytes
        // and a 2-byte day. Its 152 bits make 31 characters, and the check character brings the
        // code to 32, shown as eight groups of four.
        var code = MachineCodes.Format(Sw, Ed, M.MachineId, Nonce, new DateTime(2026, 3, 1, 23, 59, 0));
        Assert.Equal(Enumerable.Repeat(4, 8), code.Split('-').Select(g => g.Length));
        var text = Crockford.Normalize(code.ToLowerInvariant());
        Assert.True(Crockford.HasValidCheckCharacter(text));
        // The day is whole days since the Unix epoch, stored big-endian in two bytes; the 23:59
        // time of day is dropped.
        var day = (int)(new DateTime(2026, 3, 1) - new DateTime(1970, 1, 1)).TotalDays;
        var body = new byte[] { 1, Sw, Ed }.Concat(M.MachineId).Concat(Nonce).Concat(new[] { (byte)(day >> 8), (byte)day });
        Assert.Equal(body, Crockford.Decode(text.Substring(0, 31), 19));
        // Changing any one character must break the check.
        Assert.False(Crockford.HasValidCheckCharacter(text.Substring(0, 5) + (text[5] == '0' ? '1' : '0') + text.Substring(6)));
    }

    /// <summary>
    /// Each case is refused: a software id above 255, a negative edition, 9 machine bytes, 3 nonce
    /// bytes, or a day before the epoch.
    /// </summary>
    [Theory]
    [InlineData(256, 3, 10, 4, 2026)]
    [InlineData(12, -1, 10, 4, 2026)]
    [InlineData(12, 3, 9, 4, 2026)]
    [InlineData(12, 3, 10, 3, 2026)]
    [InlineData(12, 3, 10, 4, 1969)]
    public void FormatRefuses(int software, int edition, int machineBytes, int nonceBytes, int year) =>
        Assert.Throws<InvalidOperationException>(() =>
            MachineCodes.Format(software, edition, new byte[machineBytes], new byte[nonceBytes], new DateTime(year, 12, 31)));

    [Theory]
    [InlineData("1", 'Y')]
    [InlineData("Z", '1')]
    [InlineData("10", 'Z')]
    public void CheckCharacterDoublesFromTheRight(string body, char check)
    {
        // The expected values follow from doubling from the rightmost character. "1" doubles to 2,
        // so the check is 32 − 2 = 30, which is Y. "Z" is 31, doubled to 62 = 1·32 + 30, whose
        // digits sum to 31, so the check is 1.
        Assert.Equal(check, Crockford.CheckCharacter(body));
        Assert.True(Crockford.HasValidCheckCharacter(body + check));
    }

    [Fact]
    public void AliasesAndDecodeRefusals()
    {
        Assert.Equal("011ABZW", Crockford.Normalize("oIl-ab z\tw"));
        Assert.Null(Crockford.Normalize("AU"));
        // 0xFF splits into 11111, then 111 padded with two zero bits, giving 31 and 28, which are
        // Z and W. "ZZ" would need non-zero padding bits, "ZW0" is too long for one byte, and "*"
        // is no symbol.
        Assert.Equal("ZW", Crockford.Encode(new byte[] { 0xFF }));
        Assert.Equal(new byte[] { 0xFF }, Crockford.Decode("ZW", 1));
        Assert.Null(Crockford.Decode("ZZ", 1));
        Assert.Null(Crockford.Decode("ZW0", 1));
        Assert.Null(Crockford.Decode("Z*", 1));
        // A single character has no body before its check character, and is refused.
        Assert.False(Crockford.HasValidCheckCharacter("0"));
    }

    [Fact]
    public void ActivationTextRoundTrips()
    {
        var activation = Act();
        var text = Crockford.ActivationToText(activation);
        Assert.All(text.Split('-').Take(39), g => Assert.Equal(5, g.Length));
        // Decoding accepts lowercase, l in place of 1, and surrounding whitespace.
        var back = Crockford.ActivationFromText(" " + text.ToLowerInvariant().Replace('1', 'l') + "\n");
        Assert.Equal(activation, back);
        Assert.Equal(7, OfflineTokens.Institutional(V, back, M.MachineId, Sw, Ed).OfflineLicenceId);
        // Extra characters or empty text give null rather than throwing.
        Assert.Null(Crockford.ActivationFromText(text + "U"));
        Assert.Null(Crockford.ActivationFromText(""));
    }
}
