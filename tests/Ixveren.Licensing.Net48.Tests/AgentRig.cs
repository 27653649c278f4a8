/*
 * Builds the licensing side of the tests: a clock the test sets, an HttpMessageHandler that plays
 * the licensing server, and a Rig that creates the online, dongle and offline agents over them.
 * Each Rig uses a fresh temp folder and one fixed machine identity. The server records every call
 * and answers first from scripted per-path answers, then from defaults that sign tokens with the
 * test key. Those tokens echo the request's nonce, and their times follow the shared clock.
 * Disposing a Rig disposes the transport and deletes its folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixveren.Licensing.Net48.Agent;
using Ixveren.Licensing.Net48.Api;
using Ixveren.Licensing.Net48.Legacy;
using Ixveren.Licensing.Net48.Machine;
using Ixveren.Licensing.Net48.Storage;
using Ixveren.Licensing.Net48.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// One test class at a time: under Mono the first ProtectedData use creates the user's key pair,
// and classes running at once on a new machine can each create one, so stored files read back as null.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Ixveren.Licensing.Net48.Tests;

/// <summary>Wall and monotonic time, both set by the test.</summary>
public sealed class FakeClock : IAgentClock
{
    /// <summary>
    /// A fixed starting instant makes token expiry and validity reproducible.
    /// </summary>
    public DateTimeOffset UtcNow { get; set; } = new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Advance moves both times by the same span, so they stay in step; setting either property
    /// directly lets a test make them differ.
    /// </summary>
    public TimeSpan Monotonic { get; set; } = TimeSpan.FromHours(1);

    public void Advance(TimeSpan span)
    {
        UtcNow += span;
        Monotonic += span;
    }
}

/// <summary>
/// The tests' own licensing server: answers each client path with the JSON the API types carry,
/// signing tokens with the test's key for the machine, session and nonce it was sent.
/// </summary>
public sealed class TestServer : HttpMessageHandler
{
    /// <summary>
    /// Stripped from each request path, so Answers and the default switch see paths such as "login"
    /// or "offline/issue".
    /// </summary>
    public const string Prefix = "api/v1/client/";
    public readonly TestKey Key = new();
    public readonly FakeClock Clock;
    public string Email = "ana@example.com";
    public string Password = "secret";
    /// <summary>
    /// Refresh tokens are single-use: a refresh removes the one presented, and Session adds a new
    /// one.
    /// </summary>
    public readonly HashSet<string> RefreshTokens = new();
    /// <summary>
    /// Bearer is the Authorization header's parameter, or null when the request has none.
    /// </summary>
    public readonly List<(string Path, JObject Body, string Bearer)> Calls = new();

    /// <summary>A scripted answer by path (without the prefix), taken before the default one.</summary>
    public readonly Dictionary<string, Func<JObject, HttpResponseMessage>> Answers = new();

    /// <summary>Every call fails as a dropped connection.</summary>
    public bool Down;

    /// <summary>
    /// Every login and refresh returns this same session id unless a test changes it.
    /// </summary>
    public Guid SessionId = Guid.NewGuid();
    int refreshCount;

    public TestServer(FakeClock clock) => Clock = clock;

    public string MachineClaim => Rig.Machine.MachineClaim;

    public static HttpResponseMessage Json(object body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json") };

    /// <summary>
    /// The code is also used as the title, and the number is cast to the HTTP status, so
    /// Problem(409, …) gives a 409 response.
    /// </summary>
    public static HttpResponseMessage Problem(int status, string code) =>
        Json(new { type = "about:blank", title = code, status, code }, (HttpStatusCode)status);

    /// <summary>
    /// Expires one hour after the clock's now; nonce stays null unless a heartbeat supplies one.
    /// </summary>
    public string Licence(string nonce = null, Guid? sessionId = null) => Key.Token(new
    {
        sub = "lic:42", sid = (sessionId ?? SessionId).ToString(), machine = MachineClaim, softwareId = Rig.SoftwareId,
        edition = Rig.EditionId, email = Email, product = "NormeTix", caps = new[] { "save", "print" }, nonce,
        exp = (Clock.UtcNow + TimeSpan.FromHours(1)).ToUnixTimeSeconds(),
    });

    /// <summary>
    /// Valid for the given number of days from the clock's now, with validTo in round-trip "o"
    /// format.
    /// </summary>
    public string Offline(int days, string nonce) => Key.Token(new
    {
        typ = "offline", sub = "lic:42", machine = MachineClaim, softwareId = Rig.SoftwareId, edition = Rig.EditionId,
        oid = 9, nonce, validTo = (Clock.UtcNow + TimeSpan.FromDays(days)).ToString("o"), iat = Clock.UtcNow.ToUnixTimeSeconds(),
        caps = new[] { "save" },
    });

    /// <summary>
    /// Valid for one day unless a span is given.
    /// </summary>
    public string Dongle(string hid, string nonce, TimeSpan? valid = null) => Key.Token(new
    {
        typ = "dongle", sub = "lic:42", hid, softwareId = Rig.SoftwareId, edition = Rig.EditionId, nonce,
        validTo = (Clock.UtcNow + (valid ?? TimeSpan.FromDays(1))).ToString("o"),
    });

    public HttpResponseMessage Session()
    {
        // Pre-increment gives "refresh-1" for the first session and "refresh-2" for the next.
        var refresh = "refresh-" + ++refreshCount;
        RefreshTokens.Add(refresh);
        return Json(new
        {
            licenceToken = Licence(), refreshToken = refresh, sessionId = SessionId, serverTime = Clock.UtcNow,
            heartbeatSeconds = 120, graceSeconds = 600,
        });
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Checked before recording, so calls made while Down never appear in Calls.
        if (Down)
        {
            throw new HttpRequestException("down");
        }

        // Every request path must begin with Prefix after the leading slash; a path shorter than
        // Prefix makes Substring throw.
        var path = request.RequestUri.AbsolutePath.TrimStart('/').Substring(Prefix.Length);
        // Every request must carry a JSON body, because an empty or non-JSON body makes Parse
        // throw.
        var body = JObject.Parse(await request.Content.ReadAsStringAsync());
        Calls.Add((path, body, request.Headers.Authorization?.Parameter));
        if (Answers.TryGetValue(path, out var answer))
        {
            return answer(body);
        }

        switch (path)
        {
            case "login":
                // Login succeeds on the password alone and always returns a new session.
                return (string)body["password"] == Password ? Session() : Problem(401, "invalid_credentials");
            case "refresh":
                // Remove succeeds only once per token, so presenting a used refresh token gets
                // stored_login_invalid.
                return RefreshTokens.Remove((string)body["refreshToken"]) ? Session() : Problem(401, "stored_login_invalid");
            case "heartbeat":
                // Echoes the request's nonce into a new licence token, so the host can match the
                // reply to its heartbeat.
                return Json(new { licenceToken = Licence((string)body["nonce"]), serverTime = Clock.UtcNow });
            case "offline/issue":
                return Json(new { offlineLicence = Offline((int)body["days"], "offline-nonce-" + Guid.NewGuid().ToString("N")) });
            case "offline/return":
                return Json(new { });
            case "offline/status":
                return Json(new { state = "active" });
            case "dongle/licence":
                return Json(new { dongleToken = Dongle((string)body["hid"], (string)body["nonce"]) });
            default:
                // Any other path gets 204 No Content.
                return new HttpResponseMessage(HttpStatusCode.NoContent);
        }
    }
}

/// <summary>
/// The agents built the way the agent program builds them, over the test server and a temp folder.
/// </summary>
public sealed class Rig : IDisposable
{
    public const int SoftwareId = 3, EditionId = 7;
    /// <summary>
    /// Static, so every rig and the server's machine claim share the same identity.
    /// </summary>
    public static readonly MachineIdentity Machine = new("4c4c4544-0042-3510-8052-b4c04f4b4e32", "S-1-5-21-1004", "PC-1");
    public readonly FakeClock Clock = new();
    public readonly TestServer Server;
    /// <summary>
    /// A new GUID per rig keeps each test's files apart.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "ixveren-" + Guid.NewGuid().ToString("N"));
    public readonly AgentFiles Files;
    public readonly LegacyFiles Legacy;
    public readonly AccountBook Accounts;
    public readonly LicensingTransport Transport;
    public readonly TokenVerifier Verifier;

    public Rig()
    {
        Server = new TestServer(Clock);
        Files = new AgentFiles(SoftwareId, EditionId, Path.Combine(Folder, "data"));
        // Points the legacy lookup at folders inside the temp folder, so real user folders are
        // never read.
        Legacy = new LegacyFiles(roots: new[] { Path.Combine(Folder, "documents"), Path.Combine(Folder, "roaming") });
        Accounts = new AccountBook(Files);
        // The test server serves as the HTTP handler, so requests to the base address never reach
        // a network.
        Transport = new LicensingTransport(Server, "NormeTix-test", TimeSpan.FromSeconds(10), new[] { new Uri("https://licensing.test/") });
        Verifier = Server.Key.Verifier();
    }

    public AgentOptions Options => new() { SoftwareId = SoftwareId, EditionId = EditionId };

    /// <summary>
    /// Passing accounts: false gives the agent no account book (null).
    /// </summary>
    public LicenceAgent Online(bool accounts = true) => new(Options, Transport, Files.StoredLogin,
        new NamedStoredLoginLock(Files.MutexName), Machine, new LicenceTokens(Verifier), Clock, Legacy, accounts ? Accounts : null);

    public DongleAgent Dongle() => new(Options, Transport, Files.Dongle, new LicenceTokens(Verifier), Clock);

    public OfflineAgent Offline() => new(Options, Transport, Files.Offline, Files.Guard, Verifier, Machine, Clock);

    /// <summary>
    /// Builds new agents on each call, and Conversation calls it for every hello.
    /// </summary>
    public AgentSet Agents() => new(Online(), Dongle(), Offline());

    public void Dispose()
    {
        Transport.Dispose();
        // The folder exists only if something wrote to it, hence the check before deleting.
        if (Directory.Exists(Folder))
        {
            Directory.Delete(Folder, recursive: true);
        }
    }
}
