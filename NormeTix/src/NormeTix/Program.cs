/*
 * Runs the agent process: it loads the config, connects to the product's named pipe, and hosts an
 * AgentHost alongside a WPF app whose dispatcher the UI uses. The host runs on the thread pool
 * while Main pumps the dispatcher. When the host ends, any crash report is handled, and the UI is
 * disposed and the app shut down on the dispatcher with the host's exit code, which becomes the
 * process exit code. CreateAgents is the factory the host calls with the product's hello.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Ixveren.Licensing.Net48.Agent;
using Ixveren.Licensing.Net48.Api;
using Ixveren.Licensing.Net48.Legacy;
using Ixveren.Licensing.Net48.Machine;
using Ixveren.Licensing.Net48.Storage;
using Ixveren.Licensing.Net48.Tokens;

namespace NormeTix
{
    internal static class Program
    {
        /// <summary>
        /// Set once in Main before the host starts; CreateAgents reads it.
        /// </summary>
        private static AgentConfig config;
        /// <summary>
        /// Must exist before the host is built, because CreateAgents calls ui.OnHello.
        /// </summary>
        private static WpfAgentUi ui;

        /// <summary>Started by the product with its pipe's name as the one argument.</summary>
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                config = AgentConfig.Load();
            }
            catch (InvalidOperationException e)
            {
                // There is no data directory yet, so logging starts without one and the refusal is
                // still recorded.
                AgentLog.Init(null);
                AgentLog.Write("start refused: " + e.Message);
                return AgentHost.ExitRefused;
            }
            AgentLog.Init(config.DataDirectory);

            using (var pipe = new NamedPipeClientStream(".", args[0], PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                // Connect without a timeout blocks until the product's pipe server accepts.
                pipe.Connect();
                // Explicit shutdown keeps the process alive when agent windows close; only the
                // Shutdown call below ends it.
                var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                ui = new WpfAgentUi(app.Dispatcher);
                using (var host = new AgentHost(pipe, CreateAgents, ui, log: AgentLog.Write))
                {
                    ui.Bind(host);
                    // Runs off the UI thread so that app.Run can pump the dispatcher.
                    Task.Run(async () =>
                    {
                        // Stays ExitProtocol if RunAsync throws.
                        int code = AgentHost.ExitProtocol;
                        try
                        {
                            code = await host.RunAsync(CancellationToken.None);
                            // A crash check needs the product's pid, which exists only after a
                            // hello was received.
                            if (host.Hello != null) await ui.ReportCrashAsync(host.Hello.Pid);
                        }
                        catch (Exception e)
                        {
                            AgentLog.Write("host failed: " + e.GetType().Name + ": " + e.Message);
                        }
                        // UI objects and the app belong to the dispatcher thread, so teardown is
                        // marshalled there.
                        await app.Dispatcher.BeginInvoke(new Action(() => { ui.Dispose(); app.Shutdown(code); }));
                    });
                    return app.Run();
                }
            }
        }

        private static AgentSet CreateAgents(HelloMessage hello)
        {
            var options = new AgentOptions { SoftwareId = hello.SoftwareId, EditionId = hello.EditionId };
            var files = new AgentFiles(hello.SoftwareId, hello.EditionId, config.DataDirectory);
            var legacy = new LegacyFiles(roots: config.LegacyRoots);
            // A proxy stored by this agent wins; otherwise the legacy files' proxy; otherwise
            // system default.
            var proxy = files.Proxy.Read<StoredProxy>() ?? legacy.ReadProxy();
            var transport = new LicensingTransport((proxy?.ToSettings() ?? ProxySettings.SystemDefault).CreateHandler(),
                "NormeTix/" + typeof(Program).Assembly.GetName().Version + " (" + hello.AppName + " " + hello.AppVersion + ")",
                TimeSpan.FromSeconds(30), config.Nodes);
            // One verifier serves both the token reader and the offline agent.
            var verifier = new TokenVerifier(config.TrustedKeys);
            var tokens = new LicenceTokens(verifier);
            var machine = MachineIdentity.Current();
            var online = new LicenceAgent(options, transport, files.StoredLogin, new NamedStoredLoginLock(files.MutexName),
                machine, tokens, legacy: legacy, accounts: new AccountBook(files));
            // Hands the UI this edition's proxy store so its proxy window edits the same file read
            // above.
            ui.OnHello(files.Proxy);
            return new AgentSet(online, new DongleAgent(options, transport, files.Dongle, tokens),
                new OfflineAgent(options, transport, files.Offline, files.Guard, verifier, machine));
        }
    }
}
