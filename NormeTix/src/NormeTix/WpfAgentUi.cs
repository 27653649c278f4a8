/*
 * Shows the licensing agent's interface, including login, refusal, countdown and locked windows,
 * crash and diagnostic reports, and a tray icon whose image and tooltip follow the host's licence
 * state. Agent calls can arrive on any thread, so each one is marshalled to the dispatcher with
 * BeginInvoke or OnUi, and all fields are then read and written on that thread. Bind must come
 * first: until a host is set, the locked window, menu windows and tray refresh do nothing. OnHello
 * then creates the tray, whose five-second timer and right-click menu both call RefreshTray, while
 * menu choices come back through Open.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Threading;
using Ixveren.Licensing.Net48.Agent;
using Ixveren.Licensing.Net48.Storage;
using Ixveren.Licensing.Ui;

namespace NormeTix {
    // The licence windows, the tray icon and the prompts the agent shows. All on the UI thread.
    internal sealed partial class WpfAgentUi : IAgentUi, IDisposable {
        /// <summary>
        /// The UI thread's dispatcher; every window, timer and tray change is made through it.
        /// </summary>
        private readonly Dispatcher dispatcher;
        private AgentHost host;
        private LockedWindow locked;
        private NotifyIcon tray;
        private DispatcherTimer trayTimer;
        /// <summary>
        /// Level of the icon the tray shows now, so the icon is rebuilt only when the level
        /// changes.
        /// </summary>
        private TrayLevel trayLevel;
        /// <summary>
        /// Status from the latest refresh, which the tray menu reads through a delegate when it
        /// opens.
        /// </summary>
        private TrayStatus lastStatus;
        private Func<CancellationToken, Task<bool>> portalCheck;
        private Uri portalUrl;
        // The portal check costs a network round trip, so its answer is kept for ten minutes.
        private (DateTime at, bool open)? portalCache;

        /// <summary>
        /// Only stores the dispatcher; the tray is not created until OnHello.
        /// </summary>
        public WpfAgentUi(Dispatcher dispatcher) {
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// Built anew on each access, so the texts follow the host's current language.
        /// </summary>
        private UiTexts texts => new UiTexts(host?.Language);
        private string app => host?.Hello?.AppName ?? "Ixveren";
        /// <summary>
        /// Set by OnHello; null hides the proxy action in the login window and makes the "proxy"
        /// menu choice do nothing.
        /// </summary>
        private ProtectedFile proxyFile;

        private readonly UpdateCheck updates =
            new UpdateCheck(AppDomain.CurrentDomain.BaseDirectory, null);
        // Diagnostics exist only when IxverenCAD.exe lies beside the agent.
        private readonly Diagnostics diagnostics =
            System.IO.File.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "IxverenCAD.exe"))
                ? Diagnostics.ForThisMachine()
                : null;
        /// <summary>
        /// Created only when updates are available, in CreateTray.
        /// </summary>
        private DispatcherTimer updateTimer;

        public void Bind(AgentHost agentHost) => host = agentHost;
        /// <summary>
        /// May run off the UI thread, so tray creation is queued to the dispatcher after the fields
        /// are stored.
        /// </summary>
        public void OnHello(ProtectedFile proxy, Func<CancellationToken, Task<bool>> portalStatus = null, Uri portal = null) {
            proxyFile = proxy;
            portalCheck = portalStatus;
            portalUrl = portal;
            dispatcher.BeginInvoke(new Action(CreateTray));
        }

        public Task<LoginAnswer> AskLoginAsync(LoginRequest request, CancellationToken cancellationToken) =>
            OnUi(() => LoginWindow.Ask(app, request, texts, host, proxyFile == null ? null : (Action)(() => ProxyWindow.Run(app, texts, proxyFile, null))));

        public Task ShowRefusalAsync(string message, CancellationToken cancellationToken) =>
            OnUi(() => { Ui.Message(null, texts.LockedTitle(app), message, MessageKind.Warning, texts); return true; });

        // The window is created on the UI thread; the task it returns ends with the countdown.
        public async Task ShowCountdownAsync(string text, int seconds, Task<bool> saved, CancellationToken cancellationToken) {
            // OnUi yields the countdown task created on the UI thread; the second await waits on
            // this thread pool thread until the countdown ends.
            Task task = await OnUi(() => new CountdownWindow().Run(app, text, seconds, saved, texts)).ConfigureAwait(false);
            await task.ConfigureAwait(false);
        }

        /// <summary>
        /// A single LockedWindow is created lazily and reused, so repeated calls update one window
        /// instead of stacking new ones.
        /// </summary>
        public void ShowLocked(string text) => dispatcher.BeginInvoke(new Action(() => {
            if (host == null) {
                return;
            }
            if (locked == null) {
                locked = new LockedWindow(app, texts, host);
            }
            locked.Show(text);
        }));

        // The window the right-click menu asked for.
        public void Show(string what) => dispatcher.BeginInvoke(new Action(() => Open(what)));

        /// <summary>
        /// The tray is hidden before it and its icon are disposed, so no stale icon stays in the
        /// notification area.
        /// </summary>
        public void Dispose() {
            trayTimer?.Stop();
            updateTimer?.Stop();
            if (tray != null) {
                tray.Visible = false;
                tray.Icon?.Dispose();
                tray.Dispose();
            }
        }

        /// <summary>
        /// Unknown keys fall through the switch and do nothing, though each request is still
        /// logged.
        /// </summary>
        private void Open(string what) {
            if (host == null) {
                return;
            }
            AgentLog.Write("window: " + what);
            switch (what) {
                case "offline": OfflineWindow.Run(app, texts, host); break;
                case "activation": ActivationWindow.Run(app, texts, host, null); break;
                case "password": PasswordWindow.Run(app, texts, host); break;
                case "proxy": if (proxyFile != null) ProxyWindow.Run(app, texts, proxyFile, null); break;
                case "updates": {
                    // Passing true starts a check the user asked for; the timer in CreateTray
                    // passes false.
                    var result = updates.Start(true);
                    if (tray != null) {
                        // Started and Busy get their own texts, and any other result gets the
                        // failure text; only Failed uses the warning icon.
                        tray.ShowBalloonTip(6000, app, result == UpdateCheck.Result.Started
                            ? texts.UpdatesChecking : result == UpdateCheck.Result.Busy ? texts.UpdatesBusy : texts.UpdatesFailed,
                            result == UpdateCheck.Result.Failed ? ToolTipIcon.Warning : ToolTipIcon.Info);
                    }
                    break;
                }
                case "debug":
                    if (diagnostics != null) {
                        ToggleDebug(diagnostics);
                    }
                    break;
                case "report":
                    if (diagnostics != null) {
                        CreateReport(diagnostics, null);
                    }
                    break;
                case "logout":
                    // Logs out only when the user presses OK.
                    if (MessageDialog.Show(null, texts.TrayForget, texts.ForgetConfirm,
                            MessageKind.Question, MessageButtons.OkCancel, texts.Ok, texts.Cancel)) {
                        host.LogoutAsync(CancellationToken.None);
                    }
                    break;
            }
        }

        // When IxverenCAD crashed, the report is packed and offered at once.
        public Task ReportCrashAsync(int parentPid) {
            // Captured once so the UI callback uses the same instance that was checked here.
            var d = diagnostics;
            if (d == null) {
                return Task.CompletedTask;
            }
            // A null marker means no crash is pending for this parent process, so nothing is
            // shown.
            string marker = d.PendingCrash(parentPid);
            if (marker == null) {
                return Task.CompletedTask;
            }
            return OnUi(() => {
                AgentLog.Write("diagnostics: the app crashed, packing the report");
                // Unlike CreateReport below, a failure here is not caught locally: OnUi logs it
                // and faults the returned task.
                string path = d.CreateReport(marker);
                if (MessageDialog.Show(null, texts.CrashTitle(app), texts.CrashText(app, path),
                        MessageKind.Warning, MessageButtons.OkCancel, texts.OpenFolder, texts.Close)) {
                    Diagnostics.ShowInExplorer(path);
                }
                return true;
            });
        }

        // Switches debug logging on or off; switched on, it lasts until the returned time.
        private void ToggleDebug(Diagnostics d) {
            // No end time means debug is off now, so the toggle switches it on, and the other way
            // round.
            bool on = d.DebugUntil() == null;
            try {
                // SetDebug returns null when debug was switched off, which picks the "off"
                // balloon.
                DateTime? until = d.SetDebug(on);
                tray?.ShowBalloonTip(6000, app, until == null ? texts.DebugOff : texts.DebugOn(app, until.Value),
                    ToolTipIcon.Info);
            } catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException) {
                AgentLog.Write("diagnostics: debug switch failed: " + e.GetType().Name);
                Ui.Message(null, texts.TrayDebug, texts.DebugFailed, MessageKind.Error, texts);
            }
        }

        /// <summary>
        /// An IO, access or invalid-data failure is logged and shown as an error, and the folder
        /// prompt is skipped.
        /// </summary>
        private void CreateReport(Diagnostics d, string crashMarker) {
            string path;
            try {
                path = d.CreateReport(crashMarker);
            } catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException ||
                                        e is System.IO.InvalidDataException) {
                AgentLog.Write("diagnostics: report failed: " + e.GetType().Name + ": " + e.Message);
                Ui.Message(null, texts.ReportTitle(app), texts.ReportFailed, MessageKind.Error, texts);
                return;
            }
            if (MessageDialog.Show(null, texts.ReportTitle(app), texts.ReportSaved(path),
                    MessageKind.Info, MessageButtons.OkCancel, texts.OpenFolder, texts.Close)) {
                Diagnostics.ShowInExplorer(path);
            }
        }

        private void CreateTray() {
            tray = new NotifyIcon {
                Icon = TrayIconFactory.Create(AppIcon.Current, default(TrayLevel), SystemInformation.SmallIconSize.Width),
                Text = texts.TrayLicence(app).Length <= TrayStatus.MaxTooltip ? texts.TrayLicence(app) : texts.TrayLicence(app).Substring(0, TrayStatus.MaxTooltip),
                Visible = true,
            };
            // Both mouse buttons open the menu. Any exception is logged so it cannot escape the
            // event handler.
            tray.MouseUp += (_, e) => {
                if ((e.Button == MouseButtons.Left || e.Button == MouseButtons.Right) && host != null) {
                    try {
                        // Refreshed first so the menu reads a current lastStatus.
                        RefreshTray();
                        // The host is captured so the auto sign-in getter and setter stay on the
                        // host the menu was built for.
                        var h = host;
                        new TrayMenu(texts, app, () => lastStatus, PortalOpenAsync, Open, portalUrl,
                            h.Agents?.Offline != null,
                            h.HasAccounts ? (Func<bool>)(() => h.AutoSignIn) : null,
                            h.HasAccounts ? (Action<bool>)(v => h.AutoSignIn = v) : null,
                            updates.Available, diagnostics == null ? null : (Func<bool>)DebugIsOn).ShowAtCursor();
                    } catch (Exception ex) {
                        AgentLog.Write("tray menu failed: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            };
            // Matches the default level of the icon just created, so the first refresh replaces it
            // only if the real level differs.
            trayLevel = default(TrayLevel);
            // This DispatcherTimer constructor starts the timer at once, so refreshes begin every
            // five seconds.
            trayTimer = new DispatcherTimer(TimeSpan.FromSeconds(5), DispatcherPriority.Background,
                (_, _) => RefreshTray(), dispatcher);
            RefreshTray();
            if (updates.Available) {
                // The first tick comes after UpdateCheck.FirstDelay and resets the interval to
                // UpdateCheck.Interval, so later checks follow that period.
                updateTimer = new DispatcherTimer(UpdateCheck.FirstDelay, DispatcherPriority.Background,
                    (_, _) => { updateTimer.Interval = UpdateCheck.Interval; updates.Start(false); }, dispatcher);
            }
        }

        // Answers from the cache for ten minutes, otherwise asks the portal within a timeout.
        private async Task<bool> PortalOpenAsync() {
            // An answer fetched nine minutes ago is returned as is; at ten minutes or more the
            // portal is asked again.
            if (portalCache is var c && c != null && DateTime.UtcNow - c.Value.at < TimeSpan.FromMinutes(10)) {
                return c.Value.open;
            }
            if (portalCheck == null) {
                // Without a check delegate the portal counts as closed, and nothing is cached.
                return false;
            }
            using (var timeout = new CancellationTokenSource(PortalStatus.Timeout)) {
                // If the check throws, including on timeout cancellation, the cache stays
                // unchanged and the exception reaches the caller.
                bool open = await portalCheck(timeout.Token);
                portalCache = (DateTime.UtcNow, open);
                return open;
            }
        }

        // Runs on the UI thread: on the timer and before the menu opens.
        private void RefreshTray() {
            if (tray == null || host == null) {
                return;
            }
            var status = TrayStatus.From(host.View(), app, DateTime.Today, host.Language);
            if (status.Level != trayLevel) {
                var previous = tray.Icon;
                // The new icon is assigned before the old one is disposed, so the tray never holds
                // a disposed icon.
                tray.Icon = TrayIconFactory.Create(AppIcon.Current, status.Level, SystemInformation.SmallIconSize.Width);
                previous?.Dispose();
                trayLevel = status.Level;
            }
            tray.Text = status.Tooltip;
            lastStatus = status;
        }

        // Runs an action on the UI thread and returns its result. The caller's cancellationToken is
        // not passed on.
        private Task<T> OnUi<T>(Func<T> action) {
            // RunContinuationsAsynchronously keeps awaiting code from running inline on the UI
            // thread inside TrySetResult.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            dispatcher.BeginInvoke(new Action(() => {
                try {
                    // A result is set only if the action returns; if it throws, the exception is
                    // logged and the task faults with it.
                    tcs.TrySetResult(action());
                } catch (Exception e) {
                    AgentLog.Write("window failed: " + e.GetType().Name + ": " + e.Message);
                    tcs.TrySetException(e);
                }
            }));
            return tcs.Task;
        }
    }
}
