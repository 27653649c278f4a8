/*
 * Checks how TrayStatus.From turns a host view into a level, a status pill, an account line and a
 * tooltip, and how AgentTexts picks Croatian or English messages. The Tray helper builds a
 * HostView that is valid until a given number of days after a fixed Today, with local timestamps
 * at noon on that day.
 */
using System;
using Ixveren.Licensing.Net48.Agent;
using Ixveren.Licensing.Net48.Api;
using Xunit;

namespace Ixveren.Licensing.Net48.Tests;

public class TrayStatusTests
{
    static readonly DateTime Today = new(2026, 3, 1);

    static TrayStatus Tray(HostMode mode, AgentStatus status = AgentStatus.Active, string ending = null, bool institutional = false,
        int days = 30, string language = null, string app = "NormeTix")
    {
        var to = Today.AddDays(days);
        var local = new DateTimeOffset(to.AddHours(12));
        // The same noon timestamp is passed for both local time arguments of the view.
        return TrayStatus.From(new HostView(mode, status, ending, "ana@example.com", "D1", to, local, institutional, local), app, Today, language);
    }

    /// <summary>
    /// The rows show the order in which states win. A superseded session is Danger, and an offline
    /// licence that is not institutional is Warn. An institutional offline licence shows the normal
    /// validity pill, and a dongle shows "USB ključ D1" as its account, while the offline rows show
    /// no account.
    /// </summary>
    [Theory]
    [InlineData(HostMode.Offline, AgentStatus.Reconnecting, "session_superseded", false, TrayLevel.Danger, "Licenca se koristi na drugom računalu", null)]
    [InlineData(HostMode.Offline, AgentStatus.Reconnecting, null, false, TrayLevel.Warn, "Offline do 31.3.2026.", null)]
    [InlineData(HostMode.Offline, AgentStatus.Reconnecting, null, true, TrayLevel.Ok, "Vrijedi do 31.3.2026. · još 30 dana", null)]
    [InlineData(HostMode.Starting, AgentStatus.ServerUnreachable, null, false, TrayLevel.Warn, "Bez veze sa serverom", "ana@example.com")]
    [InlineData(HostMode.Online, AgentStatus.SignInRequired, null, false, TrayLevel.Warn, "Nije prijavljeno", "ana@example.com")]
    [InlineData(HostMode.Dongle, AgentStatus.Reconnecting, null, false, TrayLevel.Ok, "Vrijedi do 31.3.2026. · još 30 dana", "USB ključ D1")]
    public void FirstMatchingStateWins(HostMode mode, AgentStatus status, string? ending, bool institutional, TrayLevel level, string pill, string? account)
    {
        var tray = Tray(mode, status, ending, institutional);
        Assert.Equal((level, pill, account), (tray.Level, tray.Pill, tray.Account));
    }

    /// <summary>
    /// Eight days left is Ok and seven is Danger. Croatian uses "dan" after 21 but "dana" after 11.
    /// "hr" and null both give Croatian, and past dates count as 0 days left.
    /// </summary>
    [Theory]
    [InlineData(8, "hr", TrayLevel.Ok, "Vrijedi do 9.3.2026. · još 8 dana")]
    [InlineData(7, null, TrayLevel.Danger, "još 7 dana")]
    [InlineData(21, null, TrayLevel.Ok, "još 21 dan")]
    [InlineData(11, null, TrayLevel.Ok, "još 11 dana")]
    [InlineData(1, "en", TrayLevel.Danger, "Valid until 2 Mar 2026 · 1 day left")]
    [InlineData(-2, "en", TrayLevel.Danger, "Valid until 27 Feb 2026 · 0 days left")]
    public void CountsTheDaysLeft(int days, string? language, TrayLevel level, string pill)
    {
        var tray = Tray(HostMode.Online, days: days, language: language);
        Assert.Equal(level, tray.Level);
        Assert.EndsWith(pill, tray.Pill);
    }

    /// <summary>
    /// The suffix " · licenca vrijedi još 30 dana" is 30 characters long, so a 33-character name
    /// fits in 63. A 34-character name is cut to 32 characters plus "…", which also gives 63.
    /// </summary>
    [Theory, InlineData(33, 33), InlineData(34, 32)]
    public void TooltipCutsTheAppNameTo63(int length, int kept)
    {
        var name = new string('N', length);
        Assert.Equal(name.Substring(0, kept) + (kept < length ? "…" : "") + " · licenca vrijedi još 30 dana", Tray(HostMode.Online, app: name).Tooltip);
    }

    [Fact]
    public void EndingTooltipKeepsAnAcronymUpperCase()
    {
        // The ending text follows the app name with "USB" still upper case.
        Assert.Equal("NormeTix · USB ključ je izvađen", Tray(HostMode.Dongle, ending: "dongle_removed").Tooltip);
    }

    /// <summary>
    /// Null and "de" give Croatian and "EN" gives English, so the language match ignores case.
    /// </summary>
    [Theory]
    [InlineData(null, "Licenca se sada koristi na drugom računalu. Spremanje i zatvaranje za 30 s.", "Pogrešna e-mail adresa ili lozinka.")]
    [InlineData("de", "Licenca se sada koristi na drugom računalu. Spremanje i zatvaranje za 30 s.", "Pogrešna e-mail adresa ili lozinka.")]
    [InlineData("EN", "The licence is now in use on another computer. Saving and closing in 30 s.", "Wrong e-mail address or password.")]
    public void TextsAreCroatianUnlessEnglish(string? language, string ending, string error)
    {
        Assert.Equal(ending, AgentTexts.Ending("session_superseded", language, 30));
        Assert.Equal(error, AgentTexts.Error(new LicensingError("invalid_credentials", 401), language));
    }

    [Fact]
    public void UnknownErrorCodeShowsTheServersText()
    {
        // For an unknown code the text falls back from detail to title to the code itself.
        Assert.Equal("Detail", AgentTexts.Error(new LicensingError("new_code", 409, "Title", "Detail"), "en"));
        Assert.Equal("Title", AgentTexts.Error(new LicensingError("new_code", 409, "Title"), null));
        Assert.Equal("new_code", AgentTexts.Error(new LicensingError("new_code", 409), null));
    }
}
