/*
 * Tests the online licence agent against the rig's fake server and clock: sign-in, the heartbeat
 * tick that keeps the session Active, and the ways a session ends. The agent keeps a refresh token
 * per account in an account book. Several tests dispose one agent and start another on the same
 * rig to see what StartAsync does with that stored state, with a login from the single-account
 * file, and with login files left by an older client. Server behaviour is changed per path through
 * rig.Server.Answers, and the paths in rig.Server.Calls show which requests the agent made.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixveren.Licensing.Net48.Agent;
using Ixveren.Licensing.Net48.Storage;
using Xunit;

namespace Ixveren.Licensing.Net48.Tests;

public class LicenceAgentTests
{
    const string Email = "ana@example.com", Nonce = "app-nonce-0123456789";
    static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Returns an agent that is already Active. The app nonce is set before login so the first
    /// pushed token carries it, and a null LoginAsync result means success.
    /// </summary>
    static async Task<LicenceAgent> SignedIn(Rig rig, bool accounts = true)
    {
        var agent = rig.Online(accounts);
        agent.SetAppNonce(Nonce);
        Assert.Null(await agent.LoginAsync(Email, "secret", None));
        return agent;
    }

    static string[] Paths(Rig rig) => rig.Server.Calls.Select(c => c.Path).ToArray();

    /// <summary>
    /// Null when the account has no stored login file, so tests can assert that a login was
    /// deleted.
    /// </summary>
    static string StoredToken(Rig rig) => rig.Accounts.FileFor(Email).Read<StoredLogin>()?.RefreshToken;

    [Fact]
    public async Task LoginStartsTheSessionAndHandsTheAppItsNonce()
    {
        using var rig = new Rig();
        var agent = rig.Online();
        string forApp = null;
        agent.TokenForApp += (_, t) => forApp = t;
        agent.SetAppNonce(Nonce);
        // Spaces around the email are trimmed before the account is remembered. A successful login
        // makes two requests, login then heartbeat.
        Assert.Null(await agent.LoginAsync(" " + Email + " ", "secret", None));
        Assert.Equal(AgentStatus.Active, agent.Status);
        Assert.Equal(Nonce, rig.Verifier.Verify(forApp).Str("nonce"));
        Assert.Equal(new[] { "login", "heartbeat" }, Paths(rig));
        Assert.Equal(Email, rig.Accounts.Read().Last);
        // The stored refresh token must be one the server actually issued.
        Assert.Contains(StoredToken(rig), rig.Server.RefreshTokens);
    }

    [Fact]
    public async Task WrongPasswordReturnsTheErrorAndKeepsStatus_BlankEmailThrows()
    {
        using var rig = new Rig();
        var agent = await SignedIn(rig);
        // A refused login returns the server error and leaves the existing session Active; only a
        // blank email throws.
        Assert.Equal("invalid_credentials", (await agent.LoginAsync(Email, "wrong", None))?.Code);
        Assert.Equal(AgentStatus.Active, agent.Status);
        await Assert.ThrowsAsync<ArgumentException>(() => agent.LoginAsync(" ", "secret", None));
    }

    [Fact]
    public async Task AFailedLoginAsAnotherAccountKeepsTheSessionOnItsOwnStoredLogin()
    {
        using var rig = new Rig();
        var agent = await SignedIn(rig);
        // The failed login for another account must not switch which stored login the session
        // writes to. The later password change stores its refresh token in the first account's
        // file.
        Assert.Equal("invalid_credentials", (await agent.LoginAsync("bo@example.com", "wrong", None))?.Code);
        rig.Server.Answers["password"] = _ => TestServer.Json(new { refreshToken = "refresh-new" });
        Assert.Null(await agent.ChangePasswordAsync("secret", "new", None));
        Assert.Equal("refresh-new", StoredToken(rig));
    }

    [Fact]
    public async Task ACancelledLoginAsAnotherAccountKeepsTheSessionOnItsOwnStoredLogin()
    {
        using var rig = new Rig();
        var agent = await SignedIn(rig);
        // Holding the other account's lock makes the login wait until the 300 ms token source
        // cancels it. Afterwards the session must still belong to the first account.
        using (await rig.Accounts.LockFor("bo@example.com").AcquireAsync(None))
        using (var cts = new CancellationTokenSource(300))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => agent.LoginAsync("bo@example.com", "secret", cts.Token));
        rig.Server.Answers["password"] = _ => TestServer.Json(new { refreshToken = "refresh-new" });
        Assert.Null(await agent.ChangePasswordAsync("secret", "new", None));
        Assert.Equal("refresh-new", StoredToken(rig));
    }

    [Theory]
    [InlineData(true, AgentStatus.Active)]
    [InlineData(false, AgentStatus.SignInRequired)]
    public async Task StartUsesTheRememberedAccountOnlyWithAutoSignIn(bool auto, AgentStatus expected)
    {
        using var rig = new Rig();
        (await SignedIn(rig)).Dispose();
        rig.Accounts.SetAutoSignIn(auto);
        var agent = rig.Online();
        Assert.Equal(expected, await agent.StartAsync(None));
        // The remembered email is offered even with auto sign-in off. SignInRememberedAsync then
        // signs in from its stored login without a password.
        Assert.Equal(Email, agent.SuggestedEmail);
        if (!auto)
        {
            Assert.Null(await agent.SignInRememberedAsync(Email, None));
            Assert.Equal(AgentStatus.Active, agent.Status);
        }
    }

    [Fact]
    public async Task StartMovesASingleAccountLoginIntoTheBook()
    {
        using var rig = new Rig();
        (await SignedIn(rig, accounts: false)).Dispose();
        Assert.True(File.Exists(rig.Files.StoredLogin.Path));
        // StartAsync moves that login into the book and deletes the old file.
        Assert.Equal(AgentStatus.Active, await rig.Online().StartAsync(None));
        Assert.False(File.Exists(rig.Files.StoredLogin.Path));
        Assert.Contains(StoredToken(rig), rig.Server.RefreshTokens);
        Assert.Equal(Email, rig.Accounts.Read().Last);
    }

    [Fact]
    public async Task StartTakesOverTheOlderClientsLoginAndDeletesItsFiles()
    {
        using var rig = new Rig();
        var documents = Directory.CreateDirectory(Path.Combine(rig.Folder, "documents", "IxverenCAD")).FullName;
        var roaming = Directory.CreateDirectory(Path.Combine(rig.Folder, "roaming", "IxverenCAD")).FullName;
        // Both older-client files name the same email with different passwords. The first request
        // sending "secret" shows that the documents file is preferred.
        File.WriteAllText(Path.Combine(documents, "enviroment.status"),
            $"<licence_root><user>{Email}</user><pass>secret</pass></licence_root>");
        File.WriteAllText(Path.Combine(roaming, "login.data.xml"),
            $"<licence_root><login-data login=\"{Email}\" pass=\"old\"/></licence_root>");
        var agent = rig.Online();
        Assert.Equal(AgentStatus.Active, await agent.StartAsync(None));
        Assert.Equal("secret", (string)rig.Server.Calls[0].Body["password"]);
        // Both files are deleted once their login has been taken over.
        Assert.Empty(Directory.GetFiles(documents).Concat(Directory.GetFiles(roaming)));
        Assert.Equal(Email, rig.Accounts.Read().Last);
    }

    [Fact]
    public async Task ARefusedStoredLoginIsDeleted()
    {
        using var rig = new Rig();
        (await SignedIn(rig)).Dispose();
        rig.Accounts.SetAutoSignIn(true);
        // Making the server forget every refresh token turns the stored login into a refused one.
        rig.Server.RefreshTokens.Clear();
        var agent = rig.Online();
        Assert.Equal(AgentStatus.SignInRequired, await agent.StartAsync(None));
        Assert.True(agent.StoredLoginRejected);
        Assert.Equal("stored_login_invalid", agent.LastError?.Code);
        // The refused login is deleted from the account's file.
        Assert.Null(StoredToken(rig));
    }

    [Fact]
    public async Task TickHeartbeats_NetworkFailureRunsOutTheGrace()
    {
        using var rig = new Rig();
        var agent = await SignedIn(rig);
        string forApp = null;
        agent.TokenForApp += (_, t) => forApp = t;
        Assert.Equal(AgentStatus.Active, await agent.TickAsync(None));
        Assert.Equal(Nonce, rig.Verifier.Verify(forApp).Str("nonce"));
        Assert.Equal("heartbeat", Paths(rig).Last());
        rig.Server.Down = true;
        // The first failed heartbeat moves to Reconnecting rather than ending. The grace is still
        // running after 300 seconds and has run out by 600.
        Assert.Equal(AgentStatus.Reconnecting, await agent.TickAsync(None));
        rig.Clock.Advance(TimeSpan.FromSeconds(300));
        Assert.Equal(AgentStatus.Reconnecting, await agent.TickAsync(None));
        rig.Clock.Advance(TimeSpan.FromSeconds(300));
        Assert.Equal(AgentStatus.Ended, await agent.TickAsync(None));
        Assert.Equal("grace_exhausted", agent.EndReason);
    }

    [Theory]
    [InlineData(409, "session_superseded")]
    [InlineData(403, "licence_revoked")]
    public async Task AHeartbeatRefusalEndsTheSession(int status, string code)
    {
        using var rig = new Rig();
        var agent = await SignedIn(rig);
        rig.Server.Answers["heartbeat"] = _ => TestServer.Problem(status, code);
        Assert.Equal(AgentStatus.Ended, await agent.TickAsync(None));
        Assert.Equal(code, agent.EndReason);
    }

    [Fact]
    public async Task AnUnknownSessionIsRefreshedAndHeartbeatAgain()
    {
        using var rig = new Rig();
        var agent = await SignedIn(rig);
        rig.Server.Calls.Clear();
        // The handler removes itself, so only the first heartbeat gets the 404, and the retry
        // after the refresh reaches the default answer.
        rig.Server.Answers["heartbeat"] = _ =>
        {
            rig.Server.Answers.Remove("heartbeat");
            return TestServer.Problem(404, "session_unknown");
        };
        Assert.Equal(AgentStatus.Active, await agent.TickAsync(None));
        // An unknown session is recovered within one tick by a refresh and a second heartbeat.
        Assert.Equal(new[] { "heartbeat", "refresh", "heartbeat" }, Paths(rig));
    }

    [Fact]
    public async Task EndSessionPostsSessionEnd()
    {
        using var rig = new Rig();
        var agent = await SignedIn(rig);
        var raw = agent.Token.Raw;
        await agent.EndSessionAsync(None);
        var call = rig.Server.Calls.Last();
        // session/end sends the session id in the body and the current token as the bearer.
        Assert.Equal(("session/end", rig.Server.SessionId.ToString(), raw), (call.Path, (string)call.Body["sessionId"], call.Bearer));
        Assert.Equal(AgentStatus.Stopped, agent.Status);
        // Ending a session stops the agent but keeps the stored login, unlike logout.
        Assert.NotNull(StoredToken(rig));
    }

    [Fact]
    public async Task LogoutForgetsTheAccount()
    {
        using var rig = new Rig();
        var agent = await SignedIn(rig);
        await agent.LogoutAsync(None);
        Assert.Equal("logout", Paths(rig).Last());
        Assert.Equal((AgentStatus.Ended, "logout"), (agent.Status, agent.EndReason));
        Assert.Null(StoredToken(rig));
        // Logout removes the account from the book and clears Last, as well as deleting the stored
        // token.
        Assert.Empty(rig.Accounts.Read().Accounts);
        Assert.Null(rig.Accounts.Read().Last);
    }

    [Fact]
    public async Task ChangePasswordStoresTheNewRefreshToken_NeedsASession()
    {
        using var rig = new Rig();
        var agent = rig.Online();
        // Without a session, ChangePasswordAsync answers session_required.
        Assert.Equal("session_required", (await agent.ChangePasswordAsync("secret", "new", None))?.Code);
        agent = await SignedIn(rig);
        rig.Server.Answers["password"] = _ => TestServer.Json(new { refreshToken = "refresh-new" });
        Assert.Null(await agent.ChangePasswordAsync("secret", "new", None));
        var call = rig.Server.Calls.Last();
        Assert.Equal(("password", "secret", "new"), (call.Path, (string)call.Body["currentPassword"], (string)call.Body["newPassword"]));
        Assert.Equal("refresh-new", StoredToken(rig));
    }
}
