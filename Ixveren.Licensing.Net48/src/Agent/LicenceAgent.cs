using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Ixveren.Licensing.Net48.Api;
using Ixveren.Licensing.Net48.Crypto;
using Ixveren.Licensing.Net48.Legacy;
using Ixveren.Licensing.Net48.Machine;
using Ixveren.Licensing.Net48.Storage;
using Ixveren.Licensing.Net48.Tokens;

namespace Ixveren.Licensing.Net48.Agent;

/// <summary>
/// Keeps one client session alive.
///
/// The agent owns the sign-in, the heartbeat, and the grace period. It does not
/// decide what the product shows: it exposes
/// <see cref="Status"/>, raises <see cref="TokenForApp"/> whenever a freshly
/// signed licence token should be handed to the product, and leaves every other
/// decision to the owner.
///
/// The product drives it from its own timer through <see cref="TickAsync"/>;
/// that keeps this class testable and lets the product stop the timer while the
/// application is idle. One instance serves one user – a product that signs in
/// several users builds one agent per user.<para/>
///
/// <see cref="LastError"/> carries the code the server returned, and
/// the product maps it to a sentence.
/// </summary>
public sealed class LicenceAgent : IDisposable
{
    const string LoginPath = "api/v1/client/login";
    const string RefreshPath = "api/v1/client/refresh";
    const string HeartbeatPath = "api/v1/client/heartbeat";
    const string SessionEndPath = "api/v1/client/session/end";
    const string LogoutPath = "api/v1/client/logout";
    const string PasswordPath = "api/v1/client/password";

    readonly AgentOptions options;
    readonly LicensingTransport transport;
    readonly AccountBook? accounts;

    /// <summary>The credential the agent is working with – the active account.</summary>
    ProtectedFile storedLogin;

    /// <summary>The login lock of the active account.</summary>
    IStoredLoginLock loginLock;

    /// <summary>The account the agent is working with, or null before one is set.</summary>
    string? account;
    readonly MachineIdentity machine;
    readonly LicenceTokens tokens;
    readonly IAgentClock clock;
    readonly LegacyFiles? legacy;
    readonly SemaphoreSlim gate = new(1, 1);

    LicenceToken? token;
    LegacyCredentials? pendingTakeover;
    string? appNonce;
    TimeSpan heartbeatInterval;
    TimeSpan grace;
    TimeSpan graceStart;
    TimeSpan serverOffset;
    int retryIndex;

    public LicenceAgent(
        AgentOptions options,
        LicensingTransport transport,
        ProtectedFile storedLogin,
        IStoredLoginLock loginLock,
        MachineIdentity machine,
        LicenceTokens tokens,
        IAgentClock? clock = null,
        LegacyFiles? legacy = null,
        AccountBook? accounts = null)
    {
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
        this.storedLogin = storedLogin ?? throw new ArgumentNullException(nameof(storedLogin));
        this.loginLock = loginLock ?? throw new ArgumentNullException(nameof(loginLock));
        this.accounts = accounts;
        this.machine = machine ?? throw new ArgumentNullException(nameof(machine));
        this.tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        this.clock = clock ?? SystemAgentClock.Instance;
        this.legacy = legacy;

        heartbeatInterval = options.HeartbeatInterval;
        grace = options.Grace;
    }

    /// <summary>
    /// A signed licence token whose <c>app</c> claim is the nonce the agent was
    /// given – the one a product must apply. The token arrives with the most
    /// recent heartbeat, so applying it keeps the claim current.
    /// </summary>
    public event EventHandler<string>?                        TokenForApp;
    public event EventHandler<AgentStatus>?                   StatusChanged;

    public AgentStatus       Status           { get; private set; }
    public LicensingError?   LastError        { get; private set; }
    public string?           EndReason        { get; private set; }
    public LicenceToken?     Token            => token;

    /// <summary>The e-mail the credentials store suggests for the next sign-in.</summary>
    public string? SuggestedEmail { get; private set; }

    /// <summary>True when the server rejected the stored login.</summary>
    public bool StoredLoginRejected { get; private set; }

    /// <summary>The account book, or null for a single-account host.</summary>
    public AccountBook? Accounts => accounts;

    /// <summary>Time left in the grace window, defined while <see cref="AgentStatus.Reconnecting"/>.</summary>
    public TimeSpan? GraceLeft =>
        Status == AgentStatus.Reconnecting ? grace - (clock.Monotonic - graceStart) : null;

    /// <summary>The current server time, estimated from the node's clock.</summary>
    public DateTimeOffset ServerNow => clock.UtcNow + serverOffset;

    /// <summary>
    /// Gives the agent the nonce a product's <c>/challenge</c> returned; the
    /// agent binds every heartbeat to it so the refreshed token's <c>app</c>
    /// claim stays current.
    /// </summary>
    public void SetAppNonce(string nonce)
    {
        // Nonces outside 16 to 64 characters are refused here, so the heartbeat never sends one.
        if (string.IsNullOrEmpty(nonce) || nonce.Length is < 16 or > 64)
        {
            throw new ArgumentException("The app nonce has 16-64 characters.", nameof(nonce));
        }

        // Volatile write because the product may set the nonce from another thread while a tick is
        // running.
        Volatile.Write(ref appNonce, nonce);
    }

    /// <summary>
    /// Starts the session: reuses the stored session when there is one, adopts
    /// an older client's login when that is all there is, and otherwise waits
    /// for credentials.
    /// </summary>
    public async Task<AgentStatus> StartAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (accounts is not null)
            {
                var start = await StartWithAccountsAsync(accounts, cancellationToken).ConfigureAwait(false);
                return await AfterStartAsync(start, cancellationToken).ConfigureAwait(false);
            }

            var outcome = await RefreshCoreAsync(cancellationToken).ConfigureAwait(false);
            // A takeover is tried only when there is no usable stored login; a refresh that fails
            // for any other reason leaves the old client's credentials untouched.
            if (outcome.Kind == Kind.SignIn)
            {
                var credentials = legacy?.ReadCredentials();
                if (credentials is not null)
                {
                    SuggestedEmail = credentials.Email;
                    pendingTakeover = credentials;
                    outcome = await TakeoverCoreAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            return await AfterStartAsync(outcome, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Signs in with an e-mail and password. Returns the error to show, or null
    /// when the session started.
    /// </summary>
    public async Task<LicensingError?> LoginAsync(string email, string password, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new ArgumentException("E-mail is required.", nameof(email));
        }

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var (previous, previousLogin, previousLock) = (account, storedLogin, loginLock);
            Select(email.Trim());
            Outcome outcome;
            try
            {
                outcome = await LoginCoreAsync(email.Trim(), password ?? string.Empty, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancelled login never reached Accept, so the session keeps its own account's files.
                (account, storedLogin, loginLock) = (previous, previousLogin, previousLock);
                throw;
            }
            // Login failures that need other credentials are returned without changing Status, so
            // an active session stays as it is after a mistyped password, on its own account's files.
            if (outcome.Kind is Kind.SignIn or Kind.Rejected)
            {
                (account, storedLogin, loginLock) = (previous, previousLogin, previousLock);
                LastError = outcome.Error;
                return outcome.Error;
            }

            await AfterStartAsync(outcome, cancellationToken).ConfigureAwait(false);
            return outcome.Kind == Kind.Ok ? null : outcome.Error;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Signs in as a remembered account without a password – its stored refresh token.</summary>
    public async Task<LicensingError?> SignInRememberedAsync(string email, CancellationToken cancellationToken)
    {
        if (accounts is null) throw new InvalidOperationException("Remembered accounts need an account book.");

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Select(email.Trim());
            SuggestedEmail = email.Trim();
            var outcome = await RefreshCoreAsync(cancellationToken).ConfigureAwait(false);
            await AfterStartAsync(outcome, cancellationToken).ConfigureAwait(false);
            return outcome.Kind == Kind.Ok ? null : outcome.Error;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The time until the next tick, for the product's timer: the heartbeat
    /// interval while active, the backoff while unreachable, and the grace
    /// remainder while reconnecting. Null when nothing further is scheduled.
    /// </summary>
    public TimeSpan? NextDelay => Status switch
    {
        AgentStatus.Active            => heartbeatInterval,
        AgentStatus.ServerUnreachable => Backoff(),
        AgentStatus.Reconnecting      => new[]
        {
            (grace - (clock.Monotonic - graceStart)) is { } left && left > TimeSpan.Zero ? left : TimeSpan.Zero,
            Backoff(),
        }.Min(),
        _                             => null,
    };

    /// <summary>
    /// One step: heartbeat while active, retry the sign-in while unreachable.
    /// </summary>
    public async Task<AgentStatus> TickAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            switch (Status)
            {
                case AgentStatus.ServerUnreachable:
                    var outcome = pendingTakeover is not null
                        ? await TakeoverCoreAsync(cancellationToken).ConfigureAwait(false)
                        : await RefreshCoreAsync(cancellationToken).ConfigureAwait(false);
                    return await AfterStartAsync(outcome, cancellationToken).ConfigureAwait(false);

                case AgentStatus.Reconnecting or AgentStatus.Active:
                    // Grace is checked before the heartbeat, so a session whose window ran out
                    // while the timer was paused ends without another server call.
                    if (GraceExhausted())
                    {
                        End("grace_exhausted");
                        return Status;
                    }

                    await HeartbeatCoreAsync(cancellationToken).ConfigureAwait(false);
                    return Status;

                default:
                    return Status;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Ends the current session on the server and stops the agent.</summary>
    public async Task EndSessionAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var active = token;
            // The server is told about the end only while a session is live; the local token is
            // dropped whatever the state.
            if (active is not null && Status is AgentStatus.Active or AgentStatus.Reconnecting)
            {
                await transport.PostAsync<NoContent>(SessionEndPath,
                        new SessionRef { SessionId = active.SessionId }, active.Raw, cancellationToken)
                    .ConfigureAwait(false);
            }

            token = null;
            SetStatus(AgentStatus.Stopped);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Signs out from this machine: the session is logged out on the server,
    /// the stored login is deleted and the account is forgotten.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var active = token;
            if (active is not null)
            {
                await transport.PostAsync<NoContent>(LogoutPath,
                        new SessionRef { SessionId = active.SessionId }, active.Raw, cancellationToken)
                    .ConfigureAwait(false);
            }

            // The stored login is deleted under the account lock so a concurrent refresh cannot
            // write it back.
            using (await loginLock.AcquireAsync(cancellationToken).ConfigureAwait(false))
            {
                storedLogin.Delete();
            }

            if (accounts is not null && account is not null)
            {
                accounts.Forget(account);
            }

            token = null;
            End("logout");
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Changes the password and replaces the stored login with the fresh
    /// refresh token the server returns. Null on success.
    /// </summary>
    public async Task<LicensingError?> ChangePasswordAsync(
        string currentPassword, string newPassword, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var active = token;
            if (active is null || Status != AgentStatus.Active)
            {
                return LicensingError.Client("session_required");
            }

            var result = await transport.PostAsync<ClientPasswordResponse>(PasswordPath,
                    new ClientPasswordRequest
                    {
                        CurrentPassword = currentPassword,
                        NewPassword = newPassword,
                    },
                    active.Raw, cancellationToken)
                .ConfigureAwait(false);

            if (!result.IsSuccess)
            {
                return result.Error;
            }

            // The new refresh token replaces the stored one at once; the old one is assumed void
            // after the change.
            using (await loginLock.AcquireAsync(cancellationToken).ConfigureAwait(false))
            {
                SaveStoredLogin(result.Value.RefreshToken);
            }

            return null;
        }
        finally
        {
            gate.Release();
        }
    }

    public void Dispose() => gate.Dispose();

    /// <summary>
    /// Resets the session to its idle state without contacting the server.
    ///
    /// Used when the owner goes offline by itself: the stored login survives,
    /// so going online can start a fresh sign-in rather than reporting an
    /// ended session.
    /// </summary>
    public void MarkWentOffline()
    {
        token = null;
        EndReason = null;
        SetStatus(AgentStatus.Stopped);
    }

    /// <summary>Runs another sign-in wave, normally once the owner is online again.</summary>
    public Task<AgentStatus> ResumeOnlineAsync(CancellationToken cancellationToken)
    {
        // Status is set directly rather than through SetStatus, so no StatusChanged is raised for
        // this step; StartAsync then raises the real outcome. It runs outside the gate.
        Status = AgentStatus.NotStarted;
        return StartAsync(cancellationToken);
    }

    async Task<AgentStatus> AfterStartAsync(Outcome outcome, CancellationToken cancellationToken)
    {
        switch (outcome.Kind)
        {
            case Kind.Ok:
                await HeartbeatCoreAsync(cancellationToken).ConfigureAwait(false);
                break;

            case Kind.Network:
                LastError = outcome.Error;
                // retryIndex counts failed start attempts so Backoff grows with each one.
                retryIndex++;
                SetStatus(AgentStatus.ServerUnreachable);
                break;

            case Kind.SignIn or Kind.Rejected:
                LastError = outcome.Error;
                SetStatus(AgentStatus.SignInRequired);
                break;

            default:
                LastError = outcome.Error;
                SetStatus(AgentStatus.Refused);
                break;
        }

        return Status;
    }

    async Task<Outcome> TakeoverCoreAsync(CancellationToken cancellationToken)
    {
        // Only called while pendingTakeover is set, and legacy is present whenever it was set.
        var takeover = pendingTakeover!;
        var outcome = await LoginCoreAsync(takeover.Email, takeover.Password, cancellationToken)
            .ConfigureAwait(false);

        // A network failure keeps the old client's credentials, so the takeover is retried from
        // the ServerUnreachable state.
        if (outcome.Kind == Kind.Network)
        {
            return outcome;
        }

        // Accepted or rejected, the older client's login is retired: the server
        // has either adopted the machine under the account or refused it.
        // Keeping the plaintext password after a rejection is not wanted.
        pendingTakeover = null;
        legacy!.DeleteLoginFiles();

        return outcome;
    }

    async Task<Outcome> LoginCoreAsync(string email, string password, CancellationToken cancellationToken)
    {
        SuggestedEmail = email;
        StoredLoginRejected = false;

        // The login runs under the account's lock, so a sibling process refreshing the same stored
        // login cannot interleave with the save in Accept.
        using (await loginLock.AcquireAsync(cancellationToken).ConfigureAwait(false))
        {
            var result = await transport.PostAsync<ClientSessionResponse>(LoginPath,
                    new ClientLoginRequest
                    {
                        Email = email,
                        Password = password,
                        SoftwareId = options.SoftwareId,
                        EditionId = options.EditionId,
                        Machine = MachineInfoDto(),
                    },
                    bearer: null, cancellationToken)
                .ConfigureAwait(false);

            return result.IsSuccess ? Accept(result.Value) : Classify(result.Error);
        }
    }

    async Task<Outcome> RefreshCoreAsync(CancellationToken cancellationToken)
    {
        StoredLoginRejected = false;

        // Under its own lock so an application that shares the file with a
        // sibling process does not rotate the token out from under it, or
        // overwrite a newer one with an older response.
        using (await loginLock.AcquireAsync(cancellationToken).ConfigureAwait(false))
        {
        var stored = storedLogin.Read<StoredLogin>();
        if (stored is null || string.IsNullOrEmpty(stored.RefreshToken))
        {
            return new Outcome(Kind.SignIn, LicensingError.Client("stored_login_invalid"));
        }

        // Entries that are not absolute URIs are dropped quietly rather than failing the refresh.
        var nodes = stored.Nodes.Select(n => Uri.TryCreate(n, UriKind.Absolute, out var u) ? u : null)
            .OfType<Uri>();
        transport.AddNodes(nodes);

        var result = await transport.PostAsync<ClientSessionResponse>(RefreshPath,
                new ClientRefreshRequest
                {
                    RefreshToken = stored.RefreshToken,
                    SoftwareId = options.SoftwareId,
                    EditionId = options.EditionId,
                    Machine = MachineInfoDto(),
                },
                bearer: null, cancellationToken)
            .ConfigureAwait(false);

        if (result.IsSuccess)
        {
            return Accept(result.Value);
        }

        // Only a login that calls for a new sign-in is gone for good; on any
        // other error the stored login survives for the next attempt.
        var outcome = Classify(result.Error);
        // Deleting the file means the next start finds no stored login and asks for credentials
        // instead of retrying a refresh token the server has already refused.
        if (outcome.Kind == Kind.SignIn)
        {
            storedLogin.Delete();
            StoredLoginRejected = true;
        }

        return outcome;
        }
    }

    Outcome Accept(ClientSessionResponse response)
    {
        UpdateServerTime(response.ServerTime);

        LicenceToken licence;
        try
        {
            // No app claim is checked here because a login or refresh response is not bound to the
            // product nonce; only heartbeats carry it.
            licence = tokens.Licence(response.LicenceToken, machine.MachineClaim,
                options.SoftwareId, options.EditionId, sessionId: response.SessionId,
                nonce: null, ServerNow);
        }
        catch (TokenRejectedException)
        {
            // A token that fails validation is treated as a network fault, not a refusal, so the
            // stored login is kept and the next attempt can get a valid response.
            return new Outcome(Kind.Network, LicensingError.Client("invalid_server_response"));
        }

        token = licence;
        SuggestedEmail = licence.Email.Length > 0 ? licence.Email : SuggestedEmail;
        // A zero or negative value from the server falls back to the configured interval, so the
        // timer never gets a zero delay.
        heartbeatInterval = response.HeartbeatSeconds > 0
            ? TimeSpan.FromSeconds(response.HeartbeatSeconds)
            : options.HeartbeatInterval;
        grace = response.GraceSeconds > 0
            ? TimeSpan.FromSeconds(response.GraceSeconds)
            : options.Grace;

        transport.AddNodes(licence.Nodes);
        // The refresh token is saved together with the current node list, so the next start can
        // reach the nodes this session learned about.
        SaveStoredLogin(response.RefreshToken);

        if (accounts is not null && account is not null)
        {
            accounts.Remember(account, clock.UtcNow.UtcDateTime);
        }

        EndReason = null;

        return new Outcome(Kind.Ok);
    }

    /// <summary>
    /// One heartbeat: refresh the licence token while the session is active,
    /// fall into the grace window once the call fails, and end the session when
    /// the server refuses it for good.
    /// </summary>
    async Task HeartbeatCoreAsync(CancellationToken cancellationToken)
    {
        var current = token!;
        // Without a nonce from the product a random one is used, so the heartbeat still goes out;
        // the token it returns then carries an app claim the product never asked for.
        var nonce = Volatile.Read(ref appNonce) ?? NewNonce();

        var result = await transport.PostAsync<HeartbeatResponse>(HeartbeatPath,
                new HeartbeatRequest { SessionId = current.SessionId, Nonce = nonce },
                current.Raw, cancellationToken)
            .ConfigureAwait(false);

        if (result.IsSuccess)
        {
            UpdateServerTime(result.Value.ServerTime);

            try
            {
                // The refreshed token must carry the same session id and the nonce just sent, so a
                // response for another session or another nonce is rejected.
                var refreshed = tokens.Licence(result.Value.LicenceToken, machine.MachineClaim,
                    options.SoftwareId, options.EditionId, sessionId: current.SessionId,
                    nonce: nonce, ServerNow);

                token = refreshed;
                transport.AddNodes(refreshed.Nodes);
                // Every accepted heartbeat moves the start of the grace window, so the grace
                // period counts from the last time the server confirmed the session.
                graceStart = clock.Monotonic;
                retryIndex = 0;
                LastError = null;
                SetStatus(AgentStatus.Active);
                TokenForApp?.Invoke(this, refreshed.Raw);
            }
            catch (TokenRejectedException)
            {
                HandleLoop(new Outcome(Kind.Network, LicensingError.Client("invalid_server_response")));
            }

            return;
        }

        // The server forgot the session: start a new one with the refresh
        // token instead of ending.
        if (result.Error?.Code == "session_unknown")
        {
            var recovered = await RefreshCoreAsync(cancellationToken).ConfigureAwait(false);
            if (recovered.Kind == Kind.Ok)
            {
                await HeartbeatCoreAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            HandleLoop(recovered);
            return;
        }

        HandleLoop(Classify(result.Error));
    }

    void HandleLoop(Outcome outcome)
    {
        switch (outcome.Kind)
        {
            case Kind.Network:
                LastError = outcome.Error;

                // Within grace the window keeps its original start; the pauses
                // between attempts do not give it more time.
                if (Status is not AgentStatus.Reconnecting and not AgentStatus.Active)
                {
                    graceStart = clock.Monotonic;
                }

                retryIndex++;
                SetStatus(AgentStatus.Reconnecting);

                if (GraceExhausted())
                {
                    End("grace_exhausted", outcome.Error);
                }

                break;

            case Kind.Superseded or Kind.Offline:
                End("session_superseded", outcome.Error);
                break;

            case Kind.Refused:
                End(outcome.Error?.Code == "licence_expired" ? "licence_expired" : "licence_revoked", outcome.Error);
                break;

            default:
                End(outcome.Error?.Code == "upgrade_required" ? "upgrade_required" : "sign_in_required", outcome.Error);
                break;
        }
    }

    void End(string reason, LicensingError? error = null)
    {
        // Ending is idempotent: a second End keeps the first reason and error.
        if (Status == AgentStatus.Ended)
        {
            return;
        }

        EndReason = reason;
        // Without an error the previous LastError stays, so grace_exhausted from a tick still
        // shows the last network error.
        LastError = error ?? LastError;
        SetStatus(AgentStatus.Ended);
    }

    bool GraceExhausted() =>
        Status == AgentStatus.Reconnecting && clock.Monotonic - graceStart >= grace;

    TimeSpan Backoff()
    {
        var backoff = options.RetryBackoff;
        // retryIndex is 1 after the first failed attempt, so the first backoff entry is used
        // first; clamping to the last entry keeps the delay at its maximum however many attempts
        // fail, and a zero index (just after success) also maps to the first entry.
        return backoff[Math.Max(0, Math.Min(retryIndex - 1, backoff.Count - 1))];
    }

    /// <summary>What an account book tells the agent to do at start-up.</summary>
    async Task<Outcome> StartWithAccountsAsync(AccountBook book, CancellationToken cancellationToken)
    {
        var index = book.Read();

        // A book without accounts next to a single-account login file: sign in
        // with that login and move it into the book under its account.
        if (index.Accounts.Count == 0 && File.Exists(book.Legacy.Path))
        {
            var migrated = await RefreshCoreAsync(cancellationToken).ConfigureAwait(false);
            if (migrated.Kind == Kind.Ok && token?.Email is { Length: > 0 } email)
            {
                // The account's own lock, not the book's: the agent refreshes
                // under that lock and saves back into it, so the migration
                // must write under the same roof.
                using (await book.LockFor(email).AcquireAsync(cancellationToken).ConfigureAwait(false))
                {
                    book.FileFor(email).Write(book.Legacy.Read<StoredLogin>()!);
                }
                // The single-account file is deleted only after its content is in the book, so a
                // failure between the two steps leaves a copy rather than no login.
                book.Legacy.Delete();
                // Select happens after the migration because the refresh above used the
                // single-account file and lock still in place.
                Select(email);
                book.Remember(email, clock.UtcNow.UtcDateTime);
            }

            return migrated;
        }

        // Older client credentials are offered only to an empty book; once any account is
        // remembered they are ignored.
        if (index.Accounts.Count == 0)
        {
            var credentials = legacy?.ReadCredentials();
            if (credentials is not null)
            {
                Select(credentials.Email);
                SuggestedEmail = credentials.Email;
                pendingTakeover = credentials;

                return await TakeoverCoreAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        SuggestedEmail = index.Last;
        // Auto sign-in needs both the flag and a stored login for the last account; otherwise the
        // last e-mail is only suggested.
        if (index.AutoSignIn && index.Last is { } last && book.HasStoredLogin(last))
        {
            Select(last);
            return await RefreshCoreAsync(cancellationToken).ConfigureAwait(false);
        }

        return new Outcome(Kind.SignIn);
    }

    /// <summary>
    /// Works with the named account: its credential file, its lock. Selecting
    /// an account already selected is a no-op, so a single-account host with
    /// explicit paths keeps the files they point at.
    /// </summary>
    void Select(string email)
    {
        // Comparison ignores case, so the same address typed in another case keeps the current
        // file and lock.
        if (accounts is null || string.Equals(account, email, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        account = email;
        storedLogin = accounts.FileFor(email);
        loginLock = accounts.LockFor(email);
    }

    void SaveStoredLogin(string refreshToken) =>
        storedLogin.Write(new StoredLogin
        {
            RefreshToken = refreshToken,
            Nodes = transport.Nodes.Select(n => n.AbsoluteUri).ToList(),
        });

    /// <summary>
    /// Example: if the server says 12:00:05 while the local clock reads 12:00:00, the offset is +5
    /// s and ServerNow stays five seconds ahead of the local clock until the next response.
    /// </summary>
    void UpdateServerTime(DateTimeOffset serverTime) => serverOffset = serverTime - clock.UtcNow;

    MachineInfo MachineInfoDto() => new()
    {
        Fingerprint = machine.Fingerprint,
        Name = machine.ComputerName,
    };

    void SetStatus(AgentStatus status)
    {
        if (Status == status)
        {
            return;
        }

        Status = status;
        StatusChanged?.Invoke(this, status);
    }

    static string NewNonce()
    {
        // 16 random bytes give a 22-character Base64Url string, inside the 16 to 64 range
        // SetAppNonce accepts.
        var bytes = new byte[16];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);

        return Base64Url.Encode(bytes);
    }

    sealed record Outcome(Kind Kind, LicensingError? Error = null);

    enum Kind
    {
        Ok,
        Network,
        Superseded,
        Refused,
        SignIn,
        Upgrade,
        Rejected,
        Offline,
    }

    /// <summary>
    /// Sorts an error body into the action it implies. Anything unrecognised is
    /// treated as a rejection of the request rather than of the machine.
    /// </summary>
    static Outcome Classify(LicensingError? error)
    {
        // A missing error body is classified as unknown, which counts as a network failure and so
        // keeps the stored login.
        var known = error ?? LicensingError.Client("unknown");
        var kind = known.Code switch
        {
            "server_unreachable" or "invalid_server_response" or "internal_error"
                or "not_master" or "unknown" => Kind.Network,
            "session_superseded" => Kind.Superseded,
            "licence_expired" or "licence_revoked" or "licence_not_found" => Kind.Refused,
            "licence_offline" => Kind.Offline,
            "session_unknown" or "stored_login_invalid" => Kind.SignIn,
            "upgrade_required" => Kind.Upgrade,
            _ => Kind.Rejected,
        };

        return new Outcome(kind, known);
    }
}
