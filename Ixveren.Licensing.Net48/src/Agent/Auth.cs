using System.Collections.Generic;

namespace Ixveren.Licensing.Net48.Agent;

/// <summary>
/// Credentials typed on the sign-in screen. The text form shows only the
/// e-mail so the password never ends up in logs.
/// </summary>
public sealed record LoginInput(string Email, string Password)
{
    /// <summary>
    /// A record's generated ToString would list every property, Password included; this override
    /// replaces it with one that shows only the e-mail. LoginAnswer's own generated text prints
    /// Input through this method, so the password stays hidden there too. A null Email prints as
    /// "login " followed by nothing.
    /// </summary>
    public override string ToString() => "login " + Email;
}

/// <summary>
/// Result of an interactive sign-in screen.
/// </summary>
public sealed record LoginAnswer(
    LoginChoice Choice,
    LoginInput? Input = null,
    bool AutoSignIn = false)
{
    /// <summary>Shared sentinel for any cancel path.</summary>
    public static readonly LoginAnswer Cancelled = new(LoginChoice.Cancel);

    /// <summary>Shared sentinel returned by the prompter when the user activates a new licence code.</summary>
    public static readonly LoginAnswer Activated = new(LoginChoice.Activated);

    /// <summary>Convenience factory for the typed-credentials path.</summary>
    public static LoginAnswer SignIn(string email, string password, bool autoSignIn = false) =>
        new(LoginChoice.SignIn, new LoginInput(email, password), autoSignIn);

    /// <summary>Convenience factory for the quick-re-sign-in-by-email path.</summary>
    public static LoginAnswer Remembered(string email, bool autoSignIn = false) =>
        new(LoginChoice.Remembered, new LoginInput(email, string.Empty), autoSignIn);
}

/// <summary>
/// An account offered on the login screen and whether it is remembered.
/// </summary>
public sealed record LoginAccount(string Email, bool Remembered);

/// <summary>
/// Read-only view of the data needed to render the login screen.
/// </summary>
public sealed record LoginRequest(
    string Email,
    string? Message,
    IReadOnlyList<LoginAccount> Accounts,
    bool AutoSignIn);

/// <summary>Bundle of the licence agents used at login.</summary>
public sealed record AgentSet(
    LicenceAgent Online,
    DongleAgent Dongle,
    OfflineAgent? Offline = null);
