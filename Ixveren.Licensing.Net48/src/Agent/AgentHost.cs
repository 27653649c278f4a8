namespace Ixveren.Licensing.Net48.Agent;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixveren.Licensing.Net48.Api;
using Ixveren.Licensing.Net48.Protocol;
using Ixveren.Licensing.Net48.Storage;
using Ixveren.Licensing.Net48.Tokens;
using Newtonsoft.Json.Linq;

/// <summary>
/// The small conversation between the supervisor and the host: one JSON per line, over the parent's
/// pipe. The host asks, the app draws and answers, the host asks again after a while. The host ends
/// with an exit code (see the constants); the next launch of the app is a new host.
///
/// The host keeps the agent online itself and says which token it holds whenever it has a new one
/// ("token" message). The licence, the lease and the warning are inside <see cref="LicenceAgent"/>.
/// This class reads and writes the pipe and drives the agents.
/// </summary>
    public sealed class AgentHost : IDisposable
    {
        /// <summary>
        /// Exit codes of the host.
        /// </summary>
        public const int ExitOk = 0;
        public const int ExitProtocol = 2;
        public const int ExitCancelled = 3;
        public const int ExitRefused = 4;
        public static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// How long a dongle app gets for its dongle to come before the host concludes that this machine
        /// holds none. Three seconds: the supervisor reports the dongle as soon as it receives the hello,
        /// so a dongle that is there is there in well under a second.
        /// </summary>
        public static readonly TimeSpan DongleFrameWait = TimeSpan.FromSeconds(3);

        public const int CountdownSeconds = 60;

        /// <summary>How long the app gets to save before the block goes on anyway.</summary>
        public static readonly TimeSpan SaveTimeout = TimeSpan.FromSeconds(30);

        private readonly Stream pipe;
        private readonly Func<HelloMessage, AgentSet> createAgents;
        private readonly IAgentUi ui;
        private readonly Func<TimeSpan, CancellationToken, Task> delay;
        private readonly Action<string> log;
        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim offlineGate = new SemaphoreSlim(1, 1);
        private readonly TaskCompletionSource<bool> saved = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<bool> firstDongleFrame = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly object wakeSync = new object();
        private TaskCompletionSource<bool> wake = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Croatian until the hello brings the app's language.
        /// </summary>
        private string language = "hr";
        private volatile bool closing;
        private volatile bool cancelled;
        private volatile string appNonce;
        private volatile string dongleHid;

        public AgentHost(
            Stream pipe,
            Func<HelloMessage, AgentSet> createAgents,
            IAgentUi ui,
            Func<TimeSpan, CancellationToken, Task> delay = null,
            Action<string> log = null)
        {
            log ??= delegate { };
            this.log = log;

            this.pipe = pipe ?? throw new ArgumentNullException("pipe");
            this.createAgents = createAgents ?? throw new ArgumentNullException("createAgents");
            this.ui = ui ?? throw new ArgumentNullException("ui");
            this.delay = delay ?? ((d, ct) => Task.Delay(d, ct));
        }

        /// <summary>What the app told the supervisor to launch ("hello").</summary>
        public HelloMessage Hello { get; private set; }

        /// <summary>The agents this host runs, created from the hello.</summary>
        public AgentSet Agents { get; private set; }

        /// <summary>What this host acts as.</summary>
        public HostMode Mode { get; private set; }

        /// <summary>The host's own language: what the hello carried, or Croatian. The messages the host
        /// draws itself — the login and the countdown — are in it.</summary>
        public string Language => language;

        /// <summary>Why the block goes on — what the supervisor is told in <c>ending</c>, for choosing
        /// the window. Null while it does not.</summary>
        public string EndingReason { get; private set; }

        /// <summary>What the app may ask the host about right now: the mode, the agent's status, the
        /// ending reason, the account, the computer and the validity of the tokens.</summary>
        public HostView View()
        {
            AgentSet agents = Agents;
            LicenceToken token = agents?.Online.Token;
            OfflineLicence offline = agents?.Offline?.Current;
            DongleToken dongle = agents?.Dongle?.Current;
            HostMode mode = Mode;
            // Before the agents exist the status is NotStarted.
            AgentStatus status = agents == null ? AgentStatus.NotStarted : agents.Online.Status;
            string ending = EndingReason;
            string account = token?.Email;
            // The computer shown is the dongle agent's hid, or failing that the one in its current
            // token.
            string computer = agents?.Dongle?.Hid ?? dongle?.Hid;
            return new HostView(
                mode,
                status,
                ending,
                account,
                computer,
                token?.ValidTo,
                offline?.ValidTo,
                offline?.Institutional == true,
                dongle?.ValidTo);
        }

        /// <summary>
        /// Runs the conversation until the app has gone, or the block has been put up to the end.
        /// </summary>
        public async Task<int> RunAsync(CancellationToken cancellationToken)
        {
            JObject hello;

            try
            {
                Task<JObject> read = PipeFrames.ReadAsync(pipe, cancellationToken);
                using CancellationTokenSource helloWait =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Races the first frame against HelloTimeout. If the delay wins, the host gives up
                // with ExitProtocol and leaves the pending read behind. The linked source lets the
                // cancel on the next lines stop the delay once the hello has arrived.
                if (await Task.WhenAny(read, Task.Delay(HelloTimeout, helloWait.Token)).ConfigureAwait(false) != read)
                {
                    return ExitProtocol;
                }

                // Cancelling here stops the timer, so the 30-second delay does not keep running
                // after the hello was read.
                helloWait.Cancel();
                hello = await read.ConfigureAwait(false);
                // A null frame means the pipe ended before any hello. It leaves Hello null, which
                // the check below turns into ExitProtocol.
                Hello = hello == null ? null : HelloMessage.From(hello);
            }
            catch (ProtocolException)
            {
                return ExitProtocol;
            }

            if (Hello == null)
            {
                return ExitProtocol;
            }

            language = Hello.Language;
            appNonce = Hello.Nonce;
            using CancellationTokenSource readerCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The reader starts before the welcome is sent and before the agents exist. A "nonce"
            // or "dongle" frame that arrives early is therefore still caught: it is kept in
            // appNonce or dongleHid and taken up once the agents are made.
            Task reader = ReadLoopAsync(readerCts.Token);
            await SendAsync(Msg.Of("welcome",
                ("protocol", Msg.Protocol),
                ("agentVersion", AgentVersion)), cancellationToken).ConfigureAwait(false);

            // Agents is set only after the welcome. Until then View, AutoSignIn, GoOfflineAsync
            // and the other public calls see null and answer as if no agents were hosted.
            Agents = createAgents(Hello);
            // The reader may already have replaced the hello's nonce with a newer one from a
            // "nonce" frame. That one wins, and the hello's nonce is used only when none arrived.
            Agents.Online.SetAppNonce(appNonce ?? Hello.Nonce);
            // The send is not awaited and uses CancellationToken.None. A token raised from inside
            // the agent is therefore written even while the run is being cancelled, and a failed
            // write only marks the host as closing.
            Agents.Online.TokenForApp += (_, token) => _ = SendAsync(Msg.Of("token",
                ("kind", "licence"),
                ("value", token)), CancellationToken.None);
            DongleAgent dongle = Agents.Dongle;

            if (dongle != null)
            {
                dongle.TokenForApp += (_, token) => _ = SendAsync(Msg.Of("token",
                    ("kind", "dongle"),
                    ("value", token)), CancellationToken.None);
            }

            try
            {
                // The dongle mode is tried only when the hello asks for it and the set has a
                // dongle agent. Otherwise the launch goes straight to the licence runtime.
                if (Agents.Dongle != null && Hello.Wants("dongle"))
                {
                    using (CancellationTokenSource dongleWait =
                        CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        // Waits up to DongleFrameWait for the first "dongle" frame. A timeout and
                        // a frame reporting no dongle both leave dongleHid null.
                        await Task.WhenAny(firstDongleFrame.Task, Task.Delay(DongleFrameWait, dongleWait.Token))
                            .ConfigureAwait(false);
                        dongleWait.Cancel();
                    }

                    // A null hid here means no dongle was reported within the wait, so the launch
                    // falls back to the licence runtime rather than failing.
                    if (dongleHid != null)
                    {
                        Mode = HostMode.Dongle;
                        return await RunDongleAsync(Agents.Dongle, cancellationToken).ConfigureAwait(false);
                    }
                }

                return await RunLicenceAsync(Agents, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Stops the reader whichever runtime ended, and however it ended.
                readerCts.Cancel();
                // The reader gets at most half a second to notice the cancel. The exit code is
                // returned even if it is still blocked in a read.
                await Task.WhenAny(reader, Task.Delay(TimeSpan.FromMilliseconds(500), CancellationToken.None)).ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            writeLock.Dispose();
            offlineGate.Dispose();
        }

        /// <summary>Whether the stored login is used to sign in on its own (IL-200 v2). False while the
        /// hosted agents keep no accounts.</summary>
        public bool AutoSignIn
        {
            get => Agents?.Online.Accounts?.Read().AutoSignIn ?? false;
            set => Agents?.Online.Accounts?.SetAutoSignIn(value);
        }

        /// <summary>Whether the hosted agents keep any accounts — decides which face of the login the app
        /// draws.</summary>
        public bool HasAccounts => Agents?.Online.Accounts != null;

        /// <summary>Removes one account and its stored login (IL-200 v2, scenario 12). Takes effect here
        /// and now: the next login window does not remember it.</summary>
        public void ForgetAccount(string email) => Agents?.Online.Accounts?.Forget(email);

        /// <summary>
        /// The demonstration's "Offline licence" button. Asks this machine's offline agent for a licence,
        /// valid up to <paramref name="days"/> from now. Only while online with a session; on success the
        /// loop is woken and switches to offline, handing the licence to the app.
        /// </summary>
        public async Task<LicensingError> GoOfflineAsync(int days, CancellationToken cancellationToken)
        {
            OfflineAgent offline = Agents?.Offline;
            LicenceToken session = Agents?.Online.Token;

            // An offline licence is issued only from a live online session. In offline mode, or
            // before any sign-in, the call is refused without touching the agent.
            if (offline == null || session == null || Mode != HostMode.Online)
            {
                return LicensingError.Client("session_required");
            }

            // Same gate as the loop's offline tick and the imports, so an issue never overlaps
            // them on the offline agent's file.
            await offlineGate.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                // On success only the agent's state changes here. The switch to offline and the
                // token for the app come from the loop once it wakes.
                LicensingError error = await offline.IssueAsync(session, days, cancellationToken).ConfigureAwait(false);

                if (error == null)
                {
                    // The loop stops hammering for a server while this licence is good, and starts
                    // again only once it is no longer — a ticket it would refuse is not worth the
                    // request.
                    Agents.Online.MarkWentOffline();
                    Wake();
                }

                return error;
            }
            finally
            {
                offlineGate.Release();
            }
        }

        /// <summary>This machine's machine code, read from its offline agent — what a Manager types in to
        /// be given a licence for this machine. Throws <see cref="InvalidOperationException" /> when this
        /// host has no offline agent.</summary>
        public string CreateMachineCode()
        {
            OfflineAgent offline = Agents?.Offline;

            if (offline == null)
            {
                throw new InvalidOperationException("This app has no offline licences.");
            }

            return offline.CreateMachineCode();
        }

        /// <summary>
        /// Installs an activation a Manager obtained for this machine. On success the loop is woken and
        /// switches to the offline licence.
        /// </summary>
        public LicensingError ImportActivation(byte[] activation)
        {
            return Import(offline => offline.ImportActivation(activation));
        }

        /// <summary>The same, from a pasted file — the one front both faces of the login window use.</summary>
        public LicensingError ImportActivation(string text)
        {
            return Import(offline => offline.ImportActivation(text));
        }

        /// <summary>
        /// Changes the password of the account the wallet holds sign-in data for
        /// (<see cref="LicenceAgent.ChangePasswordAsync"/>, IL-200 v6).
        /// </summary>
        public Task<LicensingError> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken)
        {
            return Agents == null
                ? Task.FromResult(LicensingError.Client("session_required"))
                : Agents.Online.ChangePasswordAsync(currentPassword, newPassword, cancellationToken);
        }

        /// <summary>
        /// The signed-in account's Log out (IL-200 v4). Ends the session through the agent, then wakes
        /// the loop so it acts on the new status.
        /// </summary>
        public async Task LogoutAsync(CancellationToken cancellationToken)
        {
            if (Agents != null)
            {
                await Agents.Online.LogoutAsync(cancellationToken).ConfigureAwait(false);
                Wake();
            }
        }

        public void Cancel()
        {
            cancelled = true;
            Wake();
        }

        private LicensingError Import(Func<OfflineAgent, LicensingError> import)
        {
            OfflineAgent offline = Agents?.Offline;

            if (offline == null)
            {
                return LicensingError.Client("activation_invalid");
            }

            // A synchronous wait: the caller's thread blocks while a loop tick or an issue holds
            // the gate.
            offlineGate.Wait();

            try
            {
                LicensingError error = import(offline);

                if (error == null)
                {
                    // Same as after an issue: the online agent stops reaching for the server, and
                    // the loop is woken to switch to the licence just stored.
                    Agents.Online.MarkWentOffline();
                    Wake();
                }

                return error;
            }
            finally
            {
                offlineGate.Release();
            }
        }

        // The agent's own version, sent with the welcome.
        private static string AgentVersion => typeof(AgentHost).Assembly.GetName().Version?.ToString() ?? "0";

        /// <summary>
        /// The runtime of a launch that has a licence: online or offline, with sign-in and refusal
        /// windows. Returns the exit code.
        /// </summary>
        private async Task<int> RunLicenceAsync(AgentSet agents, CancellationToken cancellationToken)
        {
            LicenceAgent agent = agents.Online;
            OfflineAgent offline = agents.Offline;
            AgentStatus last = AgentStatus.NotStarted;

            // Set while a clock set back holds the app locked in offline mode.
            bool offlineLocked = false;

            await Progress("signing_in", cancellationToken).ConfigureAwait(false);

            // A missing offline agent gives null, which matches neither check below and so starts
            // online.
            OfflineCheck? offlineStart = offline == null
                ? default(OfflineCheck?)
                : await OfflineStepAsync(() => offline.StartAsync(cancellationToken)).ConfigureAwait(false);

            if (offlineStart == OfflineCheck.Ok)
            {
                await EnterOfflineAsync(offline, cancellationToken).ConfigureAwait(false);
            }
            else if (offlineStart == OfflineCheck.ClockSetBack)
            {
                // A clock set back at start still enters offline mode, but locked. The lock lifts
                // only if a later tick returns Ok, and the licence is handed to the app only then.
                Mode = HostMode.Offline;
                offlineLocked = true;
                await LockedAsync("clock_set_back", AgentTexts.ClockSetBack(language), cancellationToken).ConfigureAwait(false);
            }
            else
            {
                Mode = HostMode.Online;
                await agent.StartAsync(cancellationToken).ConfigureAwait(false);
                LogOutcome("start", agent);
            }

            // Drops a wake left by a dongle frame, which only the dongle runtime acts on, so the
            // first wait below is not cut short into an early tick.
            ResetWake();

            while (true)
            {
                // Both closing and cancelled are checked at the top of every turn. The branches
                // below that wait and then see either flag just continue back to here.
                if (closing)
                {
                    // A server session exists only in online mode. Offline and locked runs have
                    // none to end.
                    if (Mode == HostMode.Online)
                    {
                        await EndSessionQuietlyAsync(agent).ConfigureAwait(false);
                    }

                    return ExitOk;
                }

                if (cancelled)
                {
                    await SendAsync(Msg.Of("cancelled"), cancellationToken).ConfigureAwait(false);
                    return ExitCancelled;
                }

                // An offline licence that arrived while online (issued or imported) switches the loop
                // to offline.
                if (Mode == HostMode.Online && offline?.Current != null)
                {
                    // Clears any lock text (for example server_unreachable) before the offline
                    // state is sent.
                    ui.ShowLocked(null);
                    await EnterOfflineAsync(offline, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                if (Mode == HostMode.Offline)
                {
                    // The offline agent decides how long to sleep. A wake (close, cancel, import)
                    // cuts the sleep short.
                    await WaitAsync(offline.NextDelay, cancellationToken).ConfigureAwait(false);

                    if (closing)
                    {
                        continue;
                    }

                    if (cancelled)
                    {
                        continue;
                    }

                    switch (await OfflineStepAsync(() => offline.TickAsync(false, cancellationToken)).ConfigureAwait(false))
                    {
                        case OfflineCheck.Ok:

                            // A locked start whose clock is right again now gets its licence
                            // handed to the app, as a normal offline start would.
                            if (offlineLocked)
                            {
                                offlineLocked = false;
                                ui.ShowLocked(null);
                                await EnterOfflineAsync(offline, cancellationToken).ConfigureAwait(false);
                            }

                            break;
                        case OfflineCheck.ClockSetBack:

                            // A clock set back during a running offline licence ends the launch.
                            // While already locked it is simply still locked.
                            if (!offlineLocked)
                            {
                                return await EndingAsync("clock_set_back", cancellationToken).ConfigureAwait(false);
                            }

                            break;
                        // The guarded case must stay above the plain Expired one. An unlocked
                        // expiry ends the launch, while an expiry seen while locked falls through
                        // to resuming online, like a returned licence.
                        case OfflineCheck.Expired when !offlineLocked:
                            return await EndingAsync("offline_expired", cancellationToken).ConfigureAwait(false);
                        case OfflineCheck.Expired:
                        case OfflineCheck.Returned:
                            offlineLocked = false;
                            ui.ShowLocked(null);
                            Mode = HostMode.Online;
                            // Resetting last makes the next online status be reported, even if it
                            // equals the one seen before going offline.
                            last = AgentStatus.NotStarted;
                            await agent.ResumeOnlineAsync(cancellationToken).ConfigureAwait(false);
                            break;
                    }

                    continue;
                }

                // Reports a status once, when it changes, not on every turn.
                if (agent.Status != last)
                {
                    await ReportAsync(agent, last, cancellationToken).ConfigureAwait(false);
                    last = agent.Status;
                }

                switch (agent.Status)
                {
                    case AgentStatus.SignInRequired:
                    {
                        ui.ShowLocked(null);
                        await Progress("waiting_for_user", cancellationToken).ConfigureAwait(false);
                        // The message is built before the log line because the log reads
                        // request.Message to tell whether a note was shown.
                        LoginRequest request = LoginRequestFor(agent, LoginMessage(agent));
                        log($"window: login (accounts {request.Accounts.Count}, remembered { request.Accounts.Count(a => a.Remembered) }, note " +
                            (agent.StoredLoginRejected ? "stored_login_rejected" :
                                request.Message == null ? "none" : agent.LastError?.Code) + ")");
                        LoginAnswer answer = await ui.AskLoginAsync(request, cancellationToken).ConfigureAwait(false);

                        switch (answer.Choice)
                        {
                            case LoginChoice.Cancel:
                                log("login: cancelled");
                                await SendAsync(Msg.Of("cancelled"), cancellationToken).ConfigureAwait(false);
                                return ExitCancelled;
                            case LoginChoice.SignIn:

                                if (answer.Input is LoginInput input)
                                {
                                    log("login: password, account " + Account(input.Email));
                                    await Progress("signing_in", cancellationToken).ConfigureAwait(false);
                                    await agent.LoginAsync(input.Email, input.Password, cancellationToken).ConfigureAwait(false);
                                    LogOutcome("login", agent);
                                    break;
                                }

                                log("login: " + answer.Choice + " ignored");
                                break;
                            case LoginChoice.Remembered:

                                if (answer.Input is LoginInput remembered && agent.Accounts != null)
                                {
                                    log("login: remembered, account " + Account(remembered.Email));
                                    await Progress("signing_in", cancellationToken).ConfigureAwait(false);
                                    await agent.SignInRememberedAsync(remembered.Email, cancellationToken).ConfigureAwait(false);
                                    LogOutcome("login", agent);
                                    break;
                                }

                                log("login: " + answer.Choice + " ignored");
                                break;
                            case LoginChoice.Activated:
                                log("login: offline activation imported");
                                break;
                            default:
                                log("login: " + answer.Choice + " ignored");
                                break;
                        }

                        // The choice is stored only when the sign-in just run succeeded and the agent
                        // keeps accounts.
                        if (agent.Status == AgentStatus.Active && agent.Accounts != null)
                        {
                            agent.Accounts.SetAutoSignIn(answer.AutoSignIn);
                        }

                        break;
                    }
                    case AgentStatus.Refused:
                    {
                        string text = AgentTexts.Error(agent.LastError, language);
                        log("window: refusal (" + (agent.LastError?.Code ?? "unknown") + ")");
                        await SendAsync(Msg.Of("state",
                            ("status", "locked"),
                            ("reason", agent.LastError?.Code),
                            ("text", text)), cancellationToken).ConfigureAwait(false);
                        await ui.ShowRefusalAsync(text, cancellationToken).ConfigureAwait(false);
                        return ExitRefused;
                    }
                    case AgentStatus.Ended:
                        // An end with no reason from the agent is shown as sign_in_required.
                        return await EndingAsync(agent.EndReason ?? "sign_in_required", cancellationToken).ConfigureAwait(false);
                    case AgentStatus.Stopped:

                        // Stopped with an offline licence in hand keeps the loop going; the next
                        // turn switches to offline. Without one the host simply exits.
                        if (offline?.Current == null)
                        {
                            return ExitOk;
                        }

                        break;
                    default:
                    {
                        // The agent is ticked when it asked for a time; without one the loop only
                        // looks again after a minute.
                        if (agent.NextDelay is TimeSpan wait)
                        {
                            await WaitAsync(wait, cancellationToken).ConfigureAwait(false);

                            // The tick is skipped when the wait was cut short by closing,
                            // cancelling or a new offline licence. Each of those is handled at the
                            // top of the next turn instead.
                            if (!closing && !cancelled && offline?.Current == null)
                            {
                                await agent.TickAsync(cancellationToken).ConfigureAwait(false);
                            }
                        }
                        else
                        {
                            await WaitAsync(TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);
                        }

                        break;
                    }
                }
            }
        }

        // The note the login window opens with: a stored login the server refused, or the last error —
        // except an invalid stored login, which gets no note.
        private string LoginMessage(LicenceAgent agent)
        {
            if (agent.StoredLoginRejected)
            {
                return AgentTexts.StoredLoginRejected(language);
            }

            // An invalid stored login gets no note, but the window still opens without it.
            return agent.LastError != null && agent.LastError.Code != "stored_login_invalid"
                ? AgentTexts.Error(agent.LastError, language)
                : null;
        }

        // What just happened, and why when it did not end active.
        private void LogOutcome(string what, LicenceAgent agent)
        {
            log(what + ": " + agent.Status +
                (agent.Status == AgentStatus.Active ? string.Empty : ", " + (agent.LastError?.Code ?? "no error")) +
                (agent.StoredLoginRejected ? ", stored login refused by the server and removed" : string.Empty));
        }

        // An account is logged by the key the account book files it under; an empty address is "-".
        private static string Account(string email)
        {
            // Logs the account book's key for the address rather than the raw text as typed.
            return string.IsNullOrWhiteSpace(email) ? "-" : AccountBook.Key(email);
        }

        /// <summary>What the login window is drawn from: the address it opens on, the note, the remembered
        /// accounts (with whether each has a stored login) and the auto sign-in choice. Prefilling the
        /// address (IL-200 v3 #5) falls back to the last account used.</summary>
        private static LoginRequest LoginRequestFor(LicenceAgent agent, string message)
        {
            AccountBook book = agent.Accounts;

            if (book == null)
            {
                return new LoginRequest(agent.SuggestedEmail, message, Array.Empty<LoginAccount>(), false);
            }

            AccountIndex snapshot = book.Read();
            List<LoginAccount> accounts = snapshot.Accounts.Select(a => new LoginAccount(
                a.Email,
                book.HasStoredLogin(a.Email))).ToList();
            // The agent's suggested address wins. The book's last account is used only when there
            // is none.
            return new LoginRequest(agent.SuggestedEmail ?? snapshot.Last, message, accounts, snapshot.AutoSignIn);
        }

        /// <summary>Switches to offline and hands the licence, with its validity, to the app.</summary>
        private async Task EnterOfflineAsync(OfflineAgent offline, CancellationToken cancellationToken)
        {
            // An offline licence holds no server, so the state carries no reason.
            Mode = HostMode.Offline;
            OfflineLicence licence = offline.Current;

            if (licence != null)
            {
                await SendAsync(Msg.Of("token",
                    ("kind", licence.AppKind),
                    ("value", licence.AppValue)), cancellationToken).ConfigureAwait(false);
                await SendAsync(Msg.Of("state",
                    ("status", "offline"),
                    ("validTo", licence.ValidTo.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)),
                    ("text", AgentTexts.OfflineUntil(licence.ValidTo, language))), cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>One offline step under the same gate GoOfflineAsync holds: the loop's tick and a
        /// manual issue or import both touch the offline agent, and two racing steps would read the same
        /// file before either wrote it.</summary>
        private async Task<T> OfflineStepAsync<T>(Func<Task<T>> step)
        {
            // Not cancellable: a step waits for a running issue or import to finish.
            await offlineGate.WaitAsync().ConfigureAwait(false);

            try
            {
                return await step().ConfigureAwait(false);
            }
            finally
            {
                offlineGate.Release();
            }
        }

        private async Task LockedAsync(string reason, string text, CancellationToken cancellationToken)
        {
            log("window: locked (" + reason + ")");
            await SendAsync(Msg.Of("state",
                ("status", "locked"),
                ("reason", reason),
                ("text", text)), cancellationToken).ConfigureAwait(false);
            ui.ShowLocked(text);
        }

        private async Task ReportAsync(LicenceAgent agent, AgentStatus previous, CancellationToken cancellationToken)
        {
            switch (agent.Status)
            {
                case AgentStatus.ServerUnreachable:
                    // The error code, when there is one, goes to the log with the line.
                    log("window: locked (server_unreachable" + (agent.LastError?.Code is string code ? ", " + code : string.Empty) + ")");
                    await Progress("server_unreachable", cancellationToken).ConfigureAwait(false);
                    ui.ShowLocked(AgentTexts.Progress("server_unreachable", language));
                    break;
                case AgentStatus.Reconnecting:

                    // The app shows its own words there (IL-200 v4); the frame keeps the real reason.
                    await SendAsync(Msg.Of("state",
                        ("status", "reconnecting"),
                        ("reason", agent.LastError?.Code),
                        ("text", AgentTexts.Error(agent.LastError, language))), cancellationToken).ConfigureAwait(false);
                    break;
                case AgentStatus.Active:
                    ui.ShowLocked(null);

                    // "active" is sent only when leaving Reconnecting, the one state that told the
                    // app something else. Other ways into Active send nothing here.
                    if (previous == AgentStatus.Reconnecting)
                    {
                        await SendAsync(Msg.Of("state", ("status", "active")), cancellationToken).ConfigureAwait(false);
                    }

                    break;
            }
        }

        /// <summary>
        /// The runtime of a launch that holds the dongle ("dongle"): no licence, no server session and
        /// no offline agent. The host re-reads the dongle now and then, and follows the dongle the
        /// supervisor reports.
        /// </summary>
        private async Task<int> RunDongleAsync(DongleAgent dongle, CancellationToken cancellationToken)
        {
            await Progress("signing_in", cancellationToken).ConfigureAwait(false);

            // Drops a wake left by the dongle frame that chose this mode, so the first refresh
            // wait is not cut short at once.
            ResetWake();
            string hid = dongleHid;
            await dongle.SetDongleAsync(hid, appNonce, cancellationToken).ConfigureAwait(false);
            await ReportDongleAsync(dongle, cancellationToken).ConfigureAwait(false);

            while (!closing && !cancelled)
            {
                // Either a new "dongle" frame or a close wakes this wait early.
                await WaitAsync(DongleAgent.RefreshInterval, cancellationToken).ConfigureAwait(false);

                if (closing || cancelled)
                {
                    break;
                }

                // The supervisor may report another dongle, or none, between two refreshes: then the
                // agent is set to it again rather than refreshed.
                if (dongleHid != hid)
                {
                    hid = dongleHid;
                    await dongle.SetDongleAsync(hid, appNonce, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await dongle.RefreshAsync(appNonce, cancellationToken).ConfigureAwait(false);
                }

                await ReportDongleAsync(dongle, cancellationToken).ConfigureAwait(false);
            }

            // Cancelled wins over closing when both are set.
            return cancelled ? ExitCancelled : ExitOk;
        }

        private Task ReportDongleAsync(DongleAgent dongle, CancellationToken cancellationToken)
        {
            // The refusal reaches the app only while the dongle has no valid token.
            if (dongle.Current == null && dongle.LastError != null)
            {
                LicensingError error = dongle.LastError;
                return SendAsync(Msg.Of("state",
                    ("status", "locked"),
                    ("reason", error.Code),
                    ("text", AgentTexts.Error(error, language))), cancellationToken);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The end: tell the app why the block goes on, let it tell the user (and let the subsystems save
        /// themselves), put the countdown window up, then say goodbye and end.
        /// </summary>
        private async Task<int> EndingAsync(string reason, CancellationToken cancellationToken)
        {
            EndingReason = reason;
            ui.ShowLocked(null);

            // Logout is the one reason that skips the countdown window.
            if (reason == "logout")
            {
                // Logout has no countdown: the user asked to leave, and a window count-down would
                // make them either stare at nothing or sign out a second time. The text still goes
                // to the app (it may log it), then straight through to the normal ending.
                await SendAsync(Msg.Of("ending",
                    ("reason", reason),
                    ("text", AgentTexts.Ending(reason, language, 0)),
                    ("computer", (string)null),
                    ("seconds", 0)), cancellationToken).ConfigureAwait(false);

                // Waits for the app's "saved" or SaveTimeout, whichever comes first. A cancelled
                // token also ends the delay, and the result of saved is not looked at.
                await Task.WhenAny(saved.Task, Task.Delay(SaveTimeout, cancellationToken)).ConfigureAwait(false);
                await SendAsync(Msg.Of("close"), cancellationToken).ConfigureAwait(false);
                return ExitOk;
            }

            log("window: countdown (" + reason + ")");
            string text = AgentTexts.Ending(reason, language, CountdownSeconds);
            await SendAsync(Msg.Of("ending",
                ("reason", reason),
                ("text", text),
                ("computer", (string)null),
                ("seconds", CountdownSeconds)), cancellationToken).ConfigureAwait(false);

            // The countdown window is also given the saved task, so it can act on the app's answer
            // while counting.
            await ui.ShowCountdownAsync(text, CountdownSeconds, saved.Task, cancellationToken).ConfigureAwait(false);
            await SendAsync(Msg.Of("close"), cancellationToken).ConfigureAwait(false);
            return ExitOk;
        }

        // Ends the server session when the app closes, giving up after five seconds.
        private static async Task EndSessionQuietlyAsync(LicenceAgent agent)
        {
            // Five seconds from now. A server that is slow to answer only delays the exit by that
            // much.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

            try
            {
                await agent.EndSessionAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Reads the app's messages until it goes or says otherwise. Whatever else happens, the host winds
        /// down afterwards — a pipe that is gone is an app that is gone.
        /// </summary>
        private async Task ReadLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    JObject message = await PipeFrames.ReadAsync(pipe, cancellationToken).ConfigureAwait(false);

                    if (message == null)
                    {
                        break;
                    }

                    switch ((string)message["type"])
                    {
                        case "nonce":

                            // A nonce that is no string, or too short or too long, is ignored.
                            if (message["nonce"] is JValue nonce && nonce.Type == JTokenType.String)
                            {
                                // Length limits are inclusive: 16 and 64 characters are both
                                // accepted.
                                int length = ((string)nonce).Length;

                                if (length >= 16 && length <= 64)
                                {
                                    appNonce = (string)nonce;

                                    // The same nonce for the online agent.
                                    AgentSet agents = Agents;

                                    // A nonce that arrives before the agents exist is only stored.
                                    // The run hands it to the online agent when it creates them.
                                    if (agents != null)
                                    {
                                        agents.Online.SetAppNonce(appNonce);
                                    }
                                }
                            }

                            break;
                        case "dongle":

                            // The dongle this machine is reading now (null when none); the dongle loop
                            // picks it up at its next turn.
                            dongleHid = message["hid"] is JValue hid && hid.Type == JTokenType.String ? (string)hid : null;
                            // Only the first frame matters to the startup wait. Later frames only
                            // update dongleHid and wake the loop.
                            Wake();
                            firstDongleFrame.TrySetResult(true);
                            break;
                        case "saved":
                            // Only the first "saved" counts. A missing or non-boolean "ok" is
                            // taken as false.
                            saved.TrySetResult(message["ok"] is JValue ok && ok.Type == JTokenType.Boolean && (bool)ok);
                            break;
                        case "closing":
                            closing = true;
                            Wake();
                            // Returns without reaching the lines below, so it sets closing and
                            // wakes the loop itself.
                            return;
                        case "show":
                            if (message["what"] is JValue what && what.Type == JTokenType.String)
                            {
                                log("app asked for window: " + (string)what);
                                ui.Show((string)what);
                            }

                            break;
                    }
                }
            }
            catch (Exception exception) when (exception is ProtocolException || exception is IOException || exception is ObjectDisposedException)
            {
            }

            // The end of the pipe (a null frame) and the listed pipe errors both end here: the app
            // counts as gone and the loop winds down.
            closing = true;
            Wake();
        }

        private async Task SendAsync(JObject message, CancellationToken cancellationToken)
        {
            // A cancelled token throws here, before the lock is held, so the finally's Release is
            // not reached for a wait that never got it.
            await writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                await PipeFrames.WriteAsync(pipe, message, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException)
            {
                // A failed write is taken as the app having gone. The exception is swallowed and
                // the caller goes on until the loop sees closing.
                closing = true;
                Wake();
            }
            finally
            {
                writeLock.Release();
            }
        }

        private Task Progress(string stage, CancellationToken cancellationToken)
        {
            return SendAsync(Msg.Of("progress",
                ("stage", stage),
                ("text", AgentTexts.Progress(stage, language))), cancellationToken);
        }

        /// <summary>
        /// Sleeps up to the given span — but wakes up when the app has gone or has something to say, so one
        /// request reaches us with nothing in between to hold it up.
        /// </summary>
        private async Task WaitAsync(TimeSpan d, CancellationToken cancellationToken)
        {
            Task wakeTask;

            lock (wakeSync)
            {
                // The current wake task is taken under the lock because Wake and the replacement
                // below swap the field from other threads.
                wakeTask = wake.Task;
            }

            await Task.WhenAny(delay(d, cancellationToken), wakeTask).ConfigureAwait(false);

            lock (wakeSync)
            {
                // The wake is replaced only once it has fired. A Wake that came before this wait
                // began finds it already completed, so the wait returns at once and the signal is
                // not lost.
                if (wake.Task.IsCompleted)
                {
                    wake = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }

            // Cancellation throws OperationCanceledException here, after a wake or delay ended the
            // wait, rather than returning as if the span had passed.
            cancellationToken.ThrowIfCancellationRequested();
        }

        private void ResetWake()
        {
            lock (wakeSync)
            {
                if (wake.Task.IsCompleted)
                {
                    wake = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }
        }

        private void Wake()
        {
            lock (wakeSync)
            {
                // TrySetResult makes repeated wakes before the next wait count as one.
                wake.TrySetResult(true);
            }
        }

    }
