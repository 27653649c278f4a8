/*
 * Runs AgentHost end to end over an in-memory pipe while the test plays the product's side of the
 * protocol. Each test sends a hello frame, reads frames by type, and checks the exit code, the
 * fake server's calls and what the test UI recorded. Conversation connects the host to a Rig's
 * agents and gives it a delay function that returns one shared Gate task, so waits such as the
 * heartbeat interval end only when a test completes Gate. TestUi scripts the login answer, and
 * PipeEnd moves byte chunks between the two ends and signals end of stream when disposed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixveren.Licensing.Net48.Agent;
using Ixveren.Licensing.Net48.Api;
using Ixveren.Licensing.Net48.Crypto;
using Ixveren.Licensing.Net48.Protocol;
using Ixveren.Licensing.Net48.Storage;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixveren.Licensing.Net48.Tests;

public sealed class AgentHostTests
{
    [Fact]
    public async Task SignsInHandsTheLicenceTokenAndEndsTheSessionOnClosing()
    {
        // Disposing cancels the host run and deletes the rig's temp folder.
        using var c = new Conversation();
        await c.Hello();
        // Next skips any frames of other types that come before "welcome".
        Assert.Equal(1, (int)(await c.Next("welcome"))["protocol"]);
        var token = await c.Next("token");
        Assert.Equal("licence", (string)token["kind"]);
        // The token is verified with the rig's key, and its nonce must be the one the hello sent.
        Assert.Equal(Conversation.Nonce, c.Rig.Verifier.Verify((string)token["value"]).Str("nonce"));
        Assert.Equal((HostMode.Online, AgentStatus.Active, "ana@example.com"), (c.Host.View().Mode, c.Host.View().OnlineStatus, c.Host.View().Email));
        await c.Send("closing");
        Assert.Equal(AgentHost.ExitOk, await c.Exit());
        // Sending "closing" alone must make the host end the session on the server.
        Assert.Contains(c.Rig.Server.Calls, call => call.Path == "session/end");
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{\"type\":\"hello\",\"nonce\":\"short\"}")]
    public async Task ABadOrMissingHelloIsAProtocolError(string? hello)
    {
        using var c = new Conversation();
        if (hello == null)
        {
            // Disposing the product's end hands the host's end a null chunk, which reads as 0
            // bytes, so the host sees end of stream before any hello.
            c.App.Dispose();
        }
        else
        {
            // This hello has only a type and a short nonce; like the missing hello, it must end
            // with ExitProtocol.
            await PipeFrames.WriteAsync(c.App, JObject.Parse(hello), CancellationToken.None);
        }

        Assert.Equal(AgentHost.ExitProtocol, await c.Exit());
    }

    [Fact]
    public async Task CancelAtTheLoginSaysCancelled()
    {
        using var c = new Conversation();
        // Replaces the default sign-in answer, so the login is cancelled without any server call
        // for credentials.
        c.Ui.Login = _ => LoginAnswer.Cancelled;
        await c.Hello();
        await c.Next("cancelled");
        Assert.Equal(AgentHost.ExitCancelled, await c.Exit());
    }

    [Fact]
    public async Task ARefusalLocksTheApp()
    {
        using var c = new Conversation();
        // A scripted answer is taken before the default one, so the credentials are never checked
        // and every login gets the 403.
        c.Rig.Server.Answers["login"] = _ => TestServer.Problem(403, "licence_not_found");
        await c.Hello();
        var state = await c.Next("state");
        Assert.Equal(("locked", "licence_not_found"), ((string)state["status"], (string)state["reason"]));
        Assert.Equal(AgentHost.ExitRefused, await c.Exit());
        // The refusal window must show the same text that was sent to the product in the state
        // frame.
        Assert.Equal((string)state["text"], c.Ui.Refusal);
    }

    [Fact]
    public async Task ASupersededSessionCountsDownAndCloses()
    {
        using var c = new Conversation();
        await c.Hello();
        await c.Next("token");
        // The answer has to be scripted before Gate opens: the heartbeat waits on Gate, and
        // opening it first could let the heartbeat reach the default answer.
        c.Rig.Server.Answers["heartbeat"] = _ => TestServer.Problem(409, "session_superseded");
        c.Gate.SetResult(true);
        var ending = await c.Next("ending");
        Assert.Equal(("session_superseded", AgentHost.CountdownSeconds), ((string)ending["reason"], (int)ending["seconds"]));
        await c.Next("close");
        Assert.Equal(AgentHost.ExitOk, await c.Exit());
        // The countdown window must get the same text and second count as the ending frame.
        Assert.Equal(((string)ending["text"], AgentHost.CountdownSeconds), c.Ui.Countdown);
        Assert.Equal("session_superseded", c.Host.View().EndingReason);
    }

    [Fact]
    public async Task LogoutEndsWithoutACountdown()
    {
        using var c = new Conversation();
        await c.Hello();
        await c.Next("token");
        await c.Host.LogoutAsync(CancellationToken.None);
        var ending = await c.Next("ending");
        // A logout ends with 0 seconds. The test answers "saved" itself, and no countdown window
        // is shown, so Countdown stays null.
        Assert.Equal(("logout", 0), ((string)ending["reason"], (int)ending["seconds"]));
        await c.Send("saved", ("ok", true));
        await c.Next("close");
        Assert.Equal(AgentHost.ExitOk, await c.Exit());
        Assert.Null(c.Ui.Countdown);
        Assert.Contains(c.Rig.Server.Calls, call => call.Path == "logout");
    }

    [Fact]
    public async Task ADongleFrameRunsTheDongleMode()
    {
        using var c = new Conversation();
        await c.Hello("dongle");
        // The product reports a dongle by its hid; with the "dongle" feature the host must take
        // the dongle path.
        await c.Send("dongle", ("hid", "HID-0042"));
        var token = await c.Next("token");
        Assert.Equal("dongle", (string)token["kind"]);
        Assert.Equal(Conversation.Nonce, c.Rig.Verifier.Verify((string)token["value"]).Str("nonce"));
        Assert.Equal((HostMode.Dongle, "HID-0042"), (c.Host.Mode, c.Host.View().DongleHid));
        // The dongle path must not open the login window.
        Assert.Equal(0, c.Ui.Logins);
        await c.Send("closing");
        Assert.Equal(AgentHost.ExitOk, await c.Exit());
    }

    [Fact]
    public async Task AFrameReportingNoDongleDoesNotCutTheFirstHeartbeatWaitShort()
    {
        using var c = new Conversation();
        await c.Hello("dongle");
        // A null hid means no dongle is present, so the host falls back to the online licence.
        await c.Send("dongle", ("hid", null));
        Assert.Equal("licence", (string)(await c.Next("token"))["kind"]);
        // Gate is never opened here, so only an early end of the heartbeat wait could add a second
        // heartbeat; the pause gives one time to show up.
        await Task.Delay(200);
        await c.Send("closing");
        Assert.Equal(AgentHost.ExitOk, await c.Exit());
        Assert.Single(c.Rig.Server.Calls, call => call.Path == "heartbeat");
    }

    [Fact]
    public async Task GoingOfflineHandsTheOfflineLicence()
    {
        using var c = new Conversation();
        await c.Hello();
        await c.Next("token");
        // A null result means going offline raised no error.
        Assert.Null(await c.Host.GoOfflineAsync(3, CancellationToken.None));
        Assert.Equal("offline", (string)(await c.Next("token"))["kind"]);
        Assert.Equal("offline", (string)(await c.Next("state"))["status"]);
        // False because this offline licence was issued by the server, not imported from an
        // activation file.
        Assert.Equal((HostMode.Offline, false), (c.Host.Mode, c.Host.View().OfflineInstitutional));
        await c.Send("closing");
        Assert.Equal(AgentHost.ExitOk, await c.Exit());
    }

    [Fact]
    public async Task AnActivationImportedAtTheLoginHandsTheActivation()
    {
        using var c = new Conversation();
        // Starts non-null, so the later Assert.Null proves the import both ran and succeeded.
        LicensingError error = LicensingError.Client("not_run");
        // Runs inside the host's login step. Creating the machine code stores a pending nonce in
        // the guard file. The test then signs an activation for that nonce, valid five days from
        // the fake clock's now, and imports it.
        c.Ui.Login = _ =>
        {
            c.Host.CreateMachineCode();
            var now = c.Rig.Clock.UtcNow;
            error = c.Host.ImportActivation(c.Rig.Server.Key.Activation(Rig.SoftwareId, Rig.EditionId, Rig.Machine.MachineId,
                Hex.Parse(c.Rig.Files.Guard.Read<OfflineGuard>().PendingNonce), now, now.AddDays(5)));
            return LoginAnswer.Activated;
        };
        await c.Hello();
        Assert.Equal("activation", (string)(await c.Next("token"))["kind"]);
        Assert.Equal("offline", (string)(await c.Next("state"))["status"]);
        Assert.Null(error);
        // True because the offline state came from an imported activation.
        Assert.Equal((HostMode.Offline, true), (c.Host.Mode, c.Host.View().OfflineInstitutional));
        await c.Send("closing");
        Assert.Equal(AgentHost.ExitOk, await c.Exit());
    }

    /// <summary>The product's end of a running host, whose waits end only once Gate is opened.</summary>
    sealed class Conversation : IDisposable
    {
        public const string Nonce = "app-nonce-0123456789";
        /// <summary>
        /// Bounds both frame reads and waiting for the host's end, so a hung host fails the test
        /// after ten seconds instead of blocking it.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        public readonly Rig Rig = new();
        public readonly TestUi Ui = new();
        /// <summary>
        /// RunContinuationsAsynchronously keeps the host's continuations off the thread that calls
        /// SetResult.
        /// </summary>
        public readonly TaskCompletionSource<bool> Gate = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly PipeEnd App;
        public readonly AgentHost Host;
        /// <summary>
        /// Collects the host's log lines, which go into failure messages.
        /// </summary>
        readonly ConcurrentQueue<string> log = new();
        readonly CancellationTokenSource stop = new();
        readonly Task<int> run;

        public Conversation()
        {
            var (host, app) = PipeEnd.Pair();
            App = app;
            // The factory ignores the hello and returns a fresh agent set. Every host wait returns
            // the same Gate task, so once Gate is completed, later waits end at once as well.
            Host = new AgentHost(host, hello => Rig.Agents(), Ui, delay: (d, ct) => Gate.Task, log: log.Enqueue);
            // Runs on the thread pool, so the constructor returns while the host is still waiting
            // for the hello.
            run = Task.Run(() => Host.RunAsync(stop.Token));
        }

        /// <summary>
        /// The features are passed as given; the tests pass "dongle" to make the host accept a
        /// dongle frame.
        /// </summary>
        public Task Hello(params string[] features) => Send("hello", ("protocol", 1), ("pid", 42), ("softwareId", Rig.SoftwareId),
            ("editionId", Rig.EditionId), ("appName", "NormeTix"), ("appVersion", "1.0"), ("language", "en"), ("features", features), ("nonce", Nonce));

        public Task Send(string type, params (string, object)[] fields) => PipeFrames.WriteAsync(App, Msg.Of(type, fields), CancellationToken.None);

        /// <summary>The next frame of this type, skipping the others.</summary>
        public async Task<JObject> Next(string type)
        {
            using var timeout = new CancellationTokenSource(Wait);
            // Reads until a frame of the wanted type arrives. A null frame means the pipe ended,
            // and the assertion then fails with the host log.
            for (JObject frame; ;)
            {
                frame = await PipeFrames.ReadAsync(App, timeout.Token);
                Assert.True(frame != null, "pipe ended before " + type + "\n" + string.Join("\n", log));
                if ((string)frame["type"] == type)
                {
                    return frame;
                }
            }
        }

        public async Task<int> Exit()
        {
            // Racing against a delay turns a host that never ends into a failed assertion rather
            // than a hang.
            Assert.True(await Task.WhenAny(run, Task.Delay(Wait)) == run, "the host did not end\n" + string.Join("\n", log));
            return await run;
        }

        public void Dispose()
        {
            // Cancels the host run before the rig disposes the transport and deletes the folder.
            stop.Cancel();
            Rig.Dispose();
        }
    }

    sealed class TestUi : IAgentUi
    {
        /// <summary>
        /// By default the test signs in with the credentials the test server accepts.
        /// </summary>
        public Func<LoginRequest, LoginAnswer> Login = _ => LoginAnswer.SignIn("ana@example.com", "secret");
        public int Logins;
        public string Refusal;
        /// <summary>
        /// Stays null when no countdown window was shown.
        /// </summary>
        public (string, int)? Countdown;

        public Task<LoginAnswer> AskLoginAsync(LoginRequest request, CancellationToken cancellationToken)
        {
            Logins++;
            return Task.FromResult(Login(request));
        }

        public Task ShowRefusalAsync(string message, CancellationToken cancellationToken)
        {
            Refusal = message;
            return Task.CompletedTask;
        }

        public Task ShowCountdownAsync(string text, int seconds, Task<bool> saved, CancellationToken cancellationToken)
        {
            Countdown = (text, seconds);
            return Task.CompletedTask;
        }

        public void ShowLocked(string text) { }

        public void Show(string what) { }
    }

    /// <summary>One end of an in-memory duplex pipe: reads what the other end writes; disposing it ends the other's reads.</summary>
    sealed class PipeEnd : Stream
    {
        /// <summary>
        /// Holds chunks written by the peer, one array per write; arrived counts them, so a wait
        /// always finds a chunk to dequeue.
        /// </summary>
        readonly ConcurrentQueue<byte[]> inbox = new();
        readonly SemaphoreSlim arrived = new(0);
        PipeEnd peer;
        /// <summary>
        /// Starts empty with at = 0, so the first read waits for a chunk. A null chunk marks end of
        /// stream.
        /// </summary>
        byte[] chunk = new byte[0];
        int at;

        public static (PipeEnd, PipeEnd) Pair()
        {
            PipeEnd a = new(), b = new();
            (a.peer, b.peer) = (b, a);
            return (a, b);
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // Waits only once the current chunk is used up. A null chunk fails this test, so after
            // end of stream every read returns 0 without waiting.
            if (chunk != null && at == chunk.Length)
            {
                await arrived.WaitAsync(cancellationToken);
                inbox.TryDequeue(out chunk);
                at = 0;
            }

            // Reads may be partial: a 10-byte chunk read with count 4 returns 4, 4 and then 2
            // before the next read waits.
            var n = chunk == null ? 0 : Math.Min(count, chunk.Length - at);
            if (n > 0)
            {
                Buffer.BlockCopy(chunk, at, buffer, offset, n);
            }

            at += n;
            return n;
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // Copies the written range, so the writer may reuse its buffer afterwards.
            peer.Deliver(buffer.Skip(offset).Take(count).ToArray());
            return Task.CompletedTask;
        }

        void Deliver(byte[] data)
        {
            inbox.Enqueue(data);
            arrived.Release();
        }

        protected override void Dispose(bool disposing)
        {
            // Gives the peer a null chunk as end of stream; this end's own inbox is left as it is.
            peer.Deliver(null);
            base.Dispose(disposing);
        }

        /// <summary>
        /// The synchronous members block on the asynchronous ones.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, CancellationToken.None).Result;
        public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count, CancellationToken.None).Wait();
        public override void Flush() { }
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
