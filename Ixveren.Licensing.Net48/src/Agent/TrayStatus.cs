/*
 * Turns a HostView snapshot into the tray icon's level, tooltip, status text and account label, in
 * Croatian or English. From tests the cases in a fixed order: an ending reason wins over
 * everything, then a non-institutional offline period, then a lost or missing online session, and
 * last the expiry date, whose days left choose between Ok and Danger. Each branch passes a
 * capitalised status text and a lowercase tooltip phrase to Make, which joins the phrase to the
 * app name and fits the result within MaxTooltip characters.
 */
using System;
using System.Globalization;

namespace Ixveren.Licensing.Net48.Agent;

/// <summary>What the tray icon shows for the current licence state: its level, its tooltip,
/// the short status text and the account the licence is held by.</summary>
public sealed record TrayStatus(TrayLevel Level, string Tooltip, string Pill, string? Account)
{
    /// <summary>At or below this many days left, the icon turns to danger.</summary>
    public const int DangerDays = 7;

    /// <summary>The longest tooltip a tray icon accepts.</summary>
    public const int MaxTooltip = 63;

    public static TrayStatus From(HostView view, string appName, DateTime today, string language)
    {
        if (view == null)
        {
            throw new ArgumentNullException(nameof(view));
        }

        // Every text below is picked between Croatian and English by this flag.
        bool hr = AgentTexts.IsCroatian(language);

        // A dongle with a known id shows that id, offline mode shows no account, and every other
        // case, a dongle without an id included, shows the e-mail.
        string? account = view.Mode == HostMode.Dongle && view.DongleHid != null
            ? (hr ? "USB ključ " : "USB dongle ") + view.DongleHid
            : view.Mode != HostMode.Offline ? view.Email : null;

        if (view.EndingReason != null)
        {
            string ending = EndingText(view.EndingReason, hr);
            // The ending text is shown as is in the status text and starts lowercase in the
            // tooltip, after the " · " separator, unless it opens with an acronym such as "USB".
            return Make(TrayLevel.Danger, ending, LowerFirst(ending), appName, account);
        }

        // An institutional offline period, or one with no end date, falls through; the online
        // checks skip Offline mode, and the expiry step reads OfflineValidTo again.
        if (view.Mode == HostMode.Offline && view.OfflineValidTo is DateTimeOffset offlineTo && !view.OfflineInstitutional)
        {
            string offlineDate = FormatDate(offlineTo.ToLocalTime().Date, hr);
            return Make(
                TrayLevel.Warn,
                (hr ? "Offline do " : "Offline until ") + offlineDate,
                (hr ? "offline do " : "offline until ") + offlineDate,
                appName,
                account);
        }

        // Starting counts as online, so a host that is still starting without an Active session
        // already shows a warning.
        bool online = view.Mode == HostMode.Starting || view.Mode == HostMode.Online;

        if (online && (view.OnlineStatus == AgentStatus.ServerUnreachable || view.OnlineStatus == AgentStatus.Reconnecting))
        {
            return Make(
                TrayLevel.Warn,
                hr ? "Bez veze sa serverom" : "No connection to the server",
                hr ? "bez veze sa serverom" : "no connection to the server",
                appName,
                account);
        }

        // Any remaining non-Active status, such as SignInRequired, Refused, Ended or Stopped,
        // reads as not signed in.
        if (online && view.OnlineStatus != AgentStatus.Active)
        {
            return Make(
                TrayLevel.Warn,
                hr ? "Nije prijavljeno" : "Not signed in",
                hr ? "nije prijavljeno" : "not signed in",
                appName,
                account);
        }

        // Offline and dongle ends are turned to local time before the date is taken; the licence
        // end only has its Date taken.
        DateTime? validTo = view.Mode switch
        {
            HostMode.Offline => view.OfflineValidTo?.ToLocalTime().Date,
            HostMode.Dongle => view.DongleValidTo?.ToLocalTime().Date,
            _ => view.LicenceValidTo?.Date,
        };

        if (!validTo.HasValue)
        {
            return Make(
                TrayLevel.Ok,
                hr ? "Licenca aktivna" : "Licence active",
                hr ? "licenca aktivna" : "licence active",
                appName,
                account);
        }

        DateTime until = validTo.Value;
        // Only whole dates are compared: an end seven days after today gives 7 and still Danger,
        // since the DangerDays check is inclusive; a past end gives 0.
        int days = Math.Max(0, (until - today.Date).Days);

        string pill = hr
            ? string.Format("Vrijedi do {0} · još {1} {2}", FormatDate(until, hr), days, DaysHr(days))
            : string.Format("Valid until {0} · {1} {2} left", FormatDate(until, hr), days, days == 1 ? "day" : "days");
        string tip = hr
            ? string.Format("licenca vrijedi još {0} {1}", days, DaysHr(days))
            : string.Format("licence valid for {0} more {1}", days, days == 1 ? "day" : "days");

        return Make(days <= DangerDays ? TrayLevel.Danger : TrayLevel.Ok, pill, tip, appName, account);
    }

    /// <summary>
    /// The tooltip is the app name, " · " and the tip; a null name counts as empty, and a name that
    /// is too long is cut so that the tip always fits.
    /// </summary>
    private static TrayStatus Make(TrayLevel level, string pill, string tip, string appName, string? account)
    {
        string suffix = " · " + tip;
        string name = appName ?? string.Empty;
        if (name.Length + suffix.Length > MaxTooltip)
        {
            // Example: a 30-character tip gives a 33-character suffix, so room is 63 - 33 - 1 = 29
            // name characters, plus the ellipsis, 63 in all.
            int room = Math.Max(0, MaxTooltip - suffix.Length - 1);
            name = name.Substring(0, Math.Min(room, name.Length)) + "…";
        }

        string tooltip = name + suffix;
        // If the suffix alone is too long, the name shrinks to the ellipsis and only the last
        // MaxTooltip characters are kept, dropping the ellipsis and the start of the text.
        return new TrayStatus(
            level,
            tooltip.Length <= MaxTooltip ? tooltip : tooltip.Substring(tooltip.Length - MaxTooltip),
            pill,
            account);
    }

    /// <summary>
    /// Croatian uses "dan" for counts ending in 1 but not in 11: 1, 21 and 101 give "dan"; 0, 5, 11
    /// and 111 give "dana".
    /// </summary>
    private static string DaysHr(int days)
    {
        if (days % 10 != 1 || days % 100 == 11)
        {
            return "dana";
        }

        return "dan";
    }

    /// <summary>
    /// Both forms use the invariant culture, so the English month abbreviation does not follow the
    /// machine's locale; the Croatian form is numeric and ends with a dot.
    /// </summary>
    private static string FormatDate(DateTime date, bool hr)
    {
        if (!hr)
        {
            return date.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        }

        return date.ToString("d.M.yyyy.", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only the first character is lowered, and only when the second is not uppercase, so "The
    /// licence has expired" becomes "the licence has expired" while "USB ključ je izvađen" stays as
    /// it is.
    /// </summary>
    private static string LowerFirst(string text)
    {
        if (text.Length != 0 && (text.Length == 1 || !char.IsUpper(text[1])))
        {
            return char.ToLower(text[0], CultureInfo.InvariantCulture).ToString() + text.Substring(1);
        }

        return text;
    }

    /// <summary>
    /// Maps an ending-reason code to a sentence; any code not listed here gets the generic ending
    /// text.
    /// </summary>
    private static string EndingText(string reason, bool hr)
    {
        switch (reason)
        {
            case "session_superseded":
                return hr ? "Licenca se koristi na drugom računalu" : "The licence is in use on another computer";
            case "licence_expired":
                return hr ? "Licenca je istekla" : "The licence has expired";
            case "licence_revoked":
                return hr ? "Licenca više nije dostupna" : "The licence is no longer available";
            case "grace_exhausted":
                return hr ? "Poslužitelj licenci nije dostupan" : "The licence server is unreachable";
            case "offline_expired":
                return hr ? "Rad bez interneta je završio" : "Working offline has ended";
            case "clock_set_back":
                return hr ? "Sat računala je vraćen unatrag" : "The computer's clock was set back";
            case "dongle_removed":
                return hr ? "USB ključ je izvađen" : "The USB dongle was removed";
            case "logout":
                return hr ? "Prijava na ovom računalu je obrisana" : "Signed out on this computer";
            default:
                return hr ? "Licenca završava" : "The licence is ending";
        }
    }
}
