using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixveren.Licensing.Net48.Api;
using Ixveren.Licensing.Net48.Protocol;
using Ixveren.Licensing.Net48.Storage;
using Ixveren.Licensing.Net48.Tokens;
using Newtonsoft.Json.Linq;

namespace Ixveren.Licensing.Net48.Agent
{
    /// <summary>
    /// Monotonic local time. <c>DateTimeOffset.UtcNow</c> is the wall clock, which can be set back,
    /// so it cannot be trusted for detecting that. The monotonic one only ever moves forward.
    /// </summary>
    public sealed class SystemAgentClock : IAgentClock
    {
        public static readonly SystemAgentClock Instance = new SystemAgentClock();

        /// <summary>Started at construction, so it is monotonic from this object's point of view.</summary>
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

        public TimeSpan Monotonic => this.stopwatch.Elapsed;
    }

    /// <summary>
    /// Named (kernel-wide) lock over the remembered-sign-in slot, needed when the agent runs inside an
    /// IIS worker process: <see cref="LocalStoredLoginLock" /> is only per-process, so two w3wp.exe
    /// instances of one app pool could otherwise write the same protected file independently.
    /// Every process using the same name ends up on the same semaphore.
    /// </summary>
    public sealed class NamedStoredLoginLock : IStoredLoginLock
    {
        private string mutexName;

        public NamedStoredLoginLock(string name)
        {
            this.mutexName = name;
        }

        public async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken)
        {
            // Each acquire opens its own handle on the named semaphore with initial and maximum
            // count 1; the first process to create it decides the count, later ones attach to the
            // same kernel object.
            Semaphore mutex = new Semaphore(1, 1, this.mutexName);
            try
            {
                // Polls with a 200 ms timed wait rather than blocking indefinitely, so
                // cancellation is checked between attempts; each round waits up to 200 ms plus a
                // 50 ms delay.
                while (!mutex.WaitOne(TimeSpan.FromMilliseconds(200)))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await Task.Delay(50, cancellationToken).ConfigureAwait(false);
                }
            }
            catch
            {
                // On cancellation or any failure the handle is closed without releasing, because
                // this caller never got a slot; a Release here would raise the count for a wait
                // that never succeeded.
                mutex.Dispose();
                throw;
            }

            return new Release(mutex);
        }

        private sealed class Release : IDisposable
        {
            private Semaphore mutex;
            private int done;

            public Release(Semaphore mutex)
            {
                this.mutex = mutex;
            }

            public void Dispose()
            {
                // Release and Dispose run at most once per acquire, so disposing the returned
                // handle twice cannot push the shared count past its maximum of 1 (which would
                // throw) or hand a second process the slot.
                if (Interlocked.Exchange(ref this.done, 1) == 0)
                {
                    // Release comes before Dispose: closing the handle first would leave the slot
                    // taken for every other process until the kernel object goes away.
                    this.mutex.Release();
                    this.mutex.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// In-process lock over the remembered-sign-in slot: serializes its read-modify-write inside one
    /// process (the default for a single-client app, <see cref="LicensingClient.CreateWithOptions" />).
    /// A multi-process host (IIS) must supply a cross-process lock instead — see
    /// <see cref="NamedStoredLoginLock" />.
    /// </summary>
    public sealed class LocalStoredLoginLock : IStoredLoginLock, IDisposable
    {
        public LocalStoredLoginLock()
        {
        }

        public async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken)
        {
            // Waits asynchronously, so a held lock does not block a thread-pool thread; a
            // cancelled wait throws before anything was taken, so nothing needs releasing.
            await this.gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            return new Release(this.gate);
        }

        /// <summary>
        /// Disposing the lock while a handle is still out makes that handle's later Release throw
        /// ObjectDisposedException, so dispose only after every holder has finished.
        /// </summary>
        public void Dispose() => this.gate.Dispose();

        /// <summary>Idempotent, so a double-dispose cannot release the lock twice.</summary>
        private sealed class Release : IDisposable
        {
            private SemaphoreSlim gate;
            private int done;

            public Release(SemaphoreSlim gate)
            {
                this.gate = gate;
            }

            public void Dispose()
            {
                // Only the first Dispose releases; SemaphoreSlim(1, 1) would throw
                // SemaphoreFullException on a second Release.
                if (Interlocked.Exchange(ref this.done, 1) == 0)
                {
                    this.gate.Release();
                }
            }
        }

        /// <summary>
        /// Count 1 and maximum 1: at most one holder at a time within this process.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// §3 client-agent message. The program's <c>hello</c>: what it is and where the user is.
    /// </summary>
    public sealed record HelloMessage
    {
        public HelloMessage(int Protocol, int Pid, int SoftwareId, int EditionId, string AppName, string AppVersion, string Language, IReadOnlyList<string> Features, string Nonce)
        {
            this.Protocol = Protocol;
            this.Pid = Pid;
            this.SoftwareId = SoftwareId;
            this.EditionId = EditionId;
            this.AppName = AppName;
            this.AppVersion = AppVersion;
            this.Language = Language;
            this.Features = Features;
            this.Nonce = Nonce;
        }

        public int Protocol { get; init; }

        public int Pid { get; init; }

        public int SoftwareId { get; init; }

        public int EditionId { get; init; }

        public string AppName { get; init; }

        /// <summary>
        /// Capped at 40 characters.
        /// </summary>
        public string AppVersion { get; init; }

        /// <summary>
        /// Which messages to render.
        /// </summary>
        public string Language { get; init; }

        /// <summary>
        /// What the program understands — the agent degrades to these.
        /// </summary>
        public IReadOnlyList<string> Features { get; init; }

        /// <summary>
        /// At least 16 and at most 64 characters.
        /// </summary>
        public string Nonce { get; init; }

        /// <summary>
        /// True only when the program NAMED the feature (<c>hello.features</c>): absence means
        /// something the program predates.
        /// </summary>
        public bool Wants(string feature) => this.Features.Contains(feature, StringComparer.Ordinal);

        /// <summary>
        /// Strict parse of the program's first bytes.
        /// </summary>
        public static HelloMessage From(JObject o)
        {
            // Numeric fields stay unvalidated at this point, so EVERY numeric read has to be
            // type-checked too: a plain o[name].Value<int>() on a float, bool or string THROWS out of
            // the connection handler. The range check stays downstream.
            int Int(string name) => o[name] is { Type: JTokenType.Integer } ? (int)o[name] : throw new ProtocolException("hello." + name);

            string Str(string name, int max)
            {
                // Rejects a missing field, a non-string, an empty string and anything longer than
                // max; only a string of 1..max characters passes.
                if (o[name] is { Type: JTokenType.String } && ((string)o[name]).Length is int length && length > 0 && length <= max)
                {
                    return (string)o[name];
                }

                throw new ProtocolException("hello." + name);
            }

            // The null check has to come first, because every helper reads from o.
            if (o == null || (string)o["type"] is not "hello")
            {
                throw new ProtocolException("Expected hello.");
            }

            // The nonce is read before the other fields, so a hello with a bad nonce fails on
            // "hello.nonce" whatever else is wrong; the result is 16 to 64 characters.
            var nonce = Str("nonce", 64);
            if (nonce.Length < 16)
            {
                throw new ProtocolException("hello.nonce");
            }

            // Each Int call throws ProtocolException naming the field on a non-integer token, e.g.
            // "hello.pid" for "pid": "12".
            var protocol = Int("protocol");
            var pid = Int("pid");
            var softwareId = Int("softwareId");
            var editionId = Int("editionId");
            var appName = Str("appName", 60);
            var appVersion = Str("appVersion", 40);
            // Language is lenient, unlike the other strings: missing or non-string falls back to
            // "hr", and any value is accepted here because IsCroatian treats everything except
            // "en" as Croatian.
            var language = o["language"] is { Type: JTokenType.String } ? (string)o["language"] : "hr";

            // Per-element tolerant (§4.4): features only NARROW, so a non-string entry is dropped
            // rather than failing the whole hello.
            var features = (o["features"] as JArray)?
                               .Where(static x => x.Type == JTokenType.String)
                               .Select(static x => (string)x)
                               .ToList()
                           ?? new List<string>();

            // Features is never null after this point (an empty list when the field is absent or
            // not an array), so Wants can call Contains without a null check.
            return new HelloMessage(protocol, pid, softwareId, editionId, appName, appVersion, language, features, nonce);
        }
    }

    /// <summary>
    /// Croatian and English strings for the end-of-session messages. The AGENT decides these — §3
    /// deliberately leaves the program no decision to make about a session ending.
    /// A missing string here would show a raw error code, which is exactly what the rendering rule
    /// forbids.
    /// </summary>
    public static class AgentTexts
    {
        /// <summary>
        /// Croatian is the default: null, empty, "hr" and any unknown code all count as Croatian,
        /// and "en" in any letter case is the only English.
        /// </summary>
        public static bool IsCroatian(string language) => !string.Equals(language, "en", StringComparison.OrdinalIgnoreCase);

        public static string Ending(string reason, string language, int seconds)
        {
            string croatian;
            // The reasons listed here must match the English switch below; a reason missing from
            // one of them falls to the generic "sign in again" text in that language only.
            switch (reason)
            {
                case "session_superseded":
                    croatian = $"Licenca se sada koristi na drugom računalu. Spremanje i zatvaranje za {seconds} s.";
                    break;
                case "licence_expired":
                    croatian = $"Licenca je istekla. Spremanje i zatvaranje za {seconds} s.";
                    break;
                case "licence_revoked":
                    croatian = $"Licenca više nije dostupna. Spremanje i zatvaranje za {seconds} s.";
                    break;
                case "grace_exhausted":
                    croatian = $"Poslužitelj licenci nije dostupan već 10 minuta. Spremanje i zatvaranje za {seconds} s.";
                    break;
                case "offline_expired":
                    croatian = $"Rad bez interneta je završio. Spremanje i zatvaranje za {seconds} s.";
                    break;
                case "clock_set_back":
                    croatian = $"Sat računala je vraćen unatrag. Spremanje i zatvaranje za {seconds} s.";
                    break;
                case "dongle_removed":
                    croatian = $"USB ključ je izvađen. Spremanje i zatvaranje za {seconds} s.";
                    break;
                case "logout":
                    // "logout" is the one reason without a countdown, so seconds is ignored for
                    // it.
                    croatian = "Prijava na ovom računalu je obrisana. Spremanje i zatvaranje programa.";
                    break;
                case "upgrade_required":
                    croatian = $"Potrebna je novija verzija programa. Spremanje i zatvaranje za {seconds} s.";
                    break;
                default:
                    croatian = $"Potrebna je ponovna prijava. Spremanje i zatvaranje za {seconds} s.";
                    break;
            }

            // The Croatian text is always built first and then discarded for English, so both
            // switches must stay in sync case for case.
            if (!IsCroatian(language))
            {
                return reason switch
                {
                    "session_superseded" => $"The licence is now in use on another computer. Saving and closing in {seconds} s.",
                    "licence_expired"    => $"The licence has expired. Saving and closing in {seconds} s.",
                    "licence_revoked"    => $"The licence is no longer available. Saving and closing in {seconds} s.",
                    "grace_exhausted"    => $"The licence server has been unreachable for 10 minutes. Saving and closing in {seconds} s.",
                    "offline_expired"    => $"Offline use has ended. Saving and closing in {seconds} s.",
                    "clock_set_back"     => $"The computer's clock was set back. Saving and closing in {seconds} s.",
                    "dongle_removed"     => $"The USB key was removed. Saving and closing in {seconds} s.",
                    "logout"             => "The sign-in on this computer was removed. Saving and closing the program.",
                    "upgrade_required"   => $"A newer version of the program is required. Saving and closing in {seconds} s.",
                    _                    => $"Please sign in again. Saving and closing in {seconds} s."
                };
            }

            return croatian;
        }

        /// <summary>
        /// Human name for a §4.4 error.
        /// </summary>
        public static string Error(LicensingError error, string language)
        {
            var croatian = IsCroatian(language);
            // A null error still yields a sentence, so callers never show an empty message.
            if (error is null)
            {
                return croatian ? "Nepoznata greška." : "Unknown error.";
            }

            switch (error.Code)
            {
                case "invalid_credentials":
                    return croatian ? "Pogrešna e-mail adresa ili lozinka." : "Wrong e-mail address or password.";

                case "too_many_requests":
                    return croatian ? "Previše pokušaja prijave. Pokušajte ponovno za nekoliko minuta." : "Too many sign-in attempts. Try again in a few minutes.";

                case "licence_expired":
                    return croatian ? "Licenca je istekla." : "The licence has expired.";

                case "licence_revoked":
                    return croatian ? "Licenca više nije dostupna." : "The licence is no longer available.";

                case "licence_not_found":
                    return croatian ? "Za ovaj program i izdanje nema licence." : "There is no licence for this program and edition.";

                case "licence_offline":
                    // ValidTo is shown in local time with an invariant culture so the digits do
                    // not depend on the thread culture, e.g. "do 05.03.2025. 14:30" in Croatian
                    // and " until 2025-03-05 14:30" in English.
                    var until = error.ValidTo.HasValue ? " do " + error.ValidTo.Value.ToLocalTime().ToString("dd.MM.yyyy. HH:mm", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
                    var untilEn = error.ValidTo.HasValue ? " until " + error.ValidTo.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
                    return croatian ? "Licenca se koristi bez interneta na drugom računalu" + until + "." : "The licence is in offline use on another computer" + untilEn + ".";

                case "upgrade_required":
                    return croatian ? "Potrebna je novija verzija programa." : "A newer version of the program is required.";

                case "server_unreachable":
                    return croatian ? "Poslužitelj licenci nije dostupan." : "The licence server is unreachable.";

                case "invalid_server_response":
                    return croatian ? "Neispravan odgovor poslužitelja licenci." : "Invalid answer from the licence server.";

                case "dongle_unknown":
                    return croatian ? "Za ovaj USB ključ nije registrirana licenca." : "No licence is registered for this USB key.";

                case "dongle_transferred":
                    return croatian
                        ? "Licenca ovog USB ključa prebačena je na prijavu e-mailom. Prijavite se e-mail adresom."
                        : "This USB key's licence was moved to an e-mail login. Sign in with the e-mail address.";

                case "password_too_weak":
                    return croatian ? "Nova lozinka mora imati 10 do 50 znakova i razlikovati se od stare." : "The new password needs 10 to 50 characters and must differ from the old one.";

                case "session_required":
                    return croatian ? "Za ovo je potrebna veza s poslužiteljem licenci." : "This needs a connection to the licence server.";

                case "offline_already_active":
                    return croatian ? "Licenca se već koristi bez interneta." : "The licence is already in offline use.";

                case "days_out_of_range":
                    return croatian ? "Rad bez interneta moguć je 3 do 6 dana." : "Offline use is possible for 3 to 6 days.";

                case "demo_not_allowed":
                    return croatian ? "Demo licenca ne može raditi bez interneta." : "A demo licence cannot be used offline.";

                case "activation_invalid":
                    return croatian ? "Datoteka ili tekst aktivacije nije ispravan." : "The activation file or text is not valid.";

                case "activation_unknown_key":
                    return croatian ? "Aktivacija nije potpisana poznatim ključem — je li program ažuran?" : "The activation is not signed by a known key — is the program up to date?";

                case "activation_wrong_machine":
                    return croatian ? "Ova aktivacija je za drugo računalo." : "This activation is for another computer.";

                case "activation_wrong_product":
                    return croatian ? "Ova aktivacija je za drugi program ili izdanje." : "This activation is for another program or edition.";

                case "activation_not_requested":
                    return croatian ? "Ova aktivacija ne odgovara kodu računala koji je prikazan." : "This activation does not answer the machine code shown.";

                case "activation_expired":
                    return croatian ? "Ova aktivacija je istekla." : "This activation has expired.";

                case "activation_already_used":
                    return croatian ? "Ova aktivacija je već bila korištena na ovom računalu." : "This activation was already used on this computer.";

                case "activation_offline_active":
                    return croatian ? "Na ovom računalu već je aktivna licenca bez interneta." : "An offline licence is already active on this computer.";
            }

            // An unlisted code falls back to the server's Detail, then Title, then the raw code;
            // this returns Croatian or English only as far as the server text is in that language.
            return error.Detail ?? error.Title ?? error.Code;
        }

        public static string StoredLoginRejected(string language)
            => IsCroatian(language)
                ? "Zapamćena prijava za ovaj račun više ne vrijedi (npr. lozinka je promijenjena ili je račun ponovno otvoren). Upišite lozinku."
                : "The remembered sign-in for this account is no longer valid (for example, the password was changed or the account was recreated). Enter the password.";

        /// <summary>
        /// Why an exchange found the clock set back.
        /// </summary>
        public static string ClockSetBack(string language)
            => IsCroatian(language)
                ? "Sat računala je vraćen unatrag. Ispravite datum i vrijeme računala."
                : "The computer's clock was set back. Correct the computer's date and time.";

        public static string OfflineUntil(DateTimeOffset validTo, string language)
            => IsCroatian(language)
                ? "Rad bez interneta do " + validTo.ToLocalTime().ToString("dd.MM.yyyy. HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                : "Working offline until " + validTo.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Progress wording, not failure: an unreachable server during a login is normal and must not
        /// read as an error that the person sitting at the prompt has to fix.
        /// </summary>
        public static string Progress(string stage, string language)
        {
            var croatian = IsCroatian(language);
            return stage switch
            {
                "signing_in" => croatian ? "Provjera licence…" : "Checking the licence…",
                "server_unreachable" => croatian ? "Poslužitelj licenci nije dostupan, pokušavam ponovno…" : "Licence server unreachable, retrying…",
                "waiting_for_user" => croatian ? "Prijava…" : "Signing in…",
                _ => croatian ? "Provjera licence…" : "Checking the licence…"
            };
        }
    }

    /// <summary>
    /// Keeps the licence open while a signed USB key is plugged in. Refreshes about every 10
    /// minutes (§9), and PUSHES the issued token to the embedded program instead of waiting for it
    /// to ask.
    /// </summary>
    public sealed class DongleAgent
    {
        private AgentOptions options;
        private LicensingTransport transport;
        private ProtectedFile cache;
        private LicenceTokens tokens;

        public DongleAgent(AgentOptions options, LicensingTransport transport, ProtectedFile cache, LicenceTokens tokens, IAgentClock clock = null)
        {
            this.options = options;
            this.transport = transport;
            this.cache = cache;
            this.tokens = tokens;
            this.clock = clock ?? SystemAgentClock.Instance;
        }

        public event EventHandler<string> TokenForApp;

        /// <summary>
        /// Empty input deliberately means "removed", so a caller has one way to say that.
        /// </summary>
        public async Task<bool> SetDongleAsync(string hid, string appNonce, CancellationToken cancellationToken)
        {
            // Surrounding whitespace is trimmed, so " ABC " and "ABC" count as the same key; null,
            // empty and whitespace-only all mean removed.
            this.Hid = string.IsNullOrWhiteSpace(hid) ? null : hid.Trim();
            // Current is cleared before any check, so a token for a previous key never survives a
            // key change, even when the cache read or refresh below fails.
            this.Current = null;
            if (this.Hid is null)
            {
                return false;
            }

            // A cached token for the SAME key may still be valid even if the server refuses a
            // new one during an outage (§9) — keep working on it until that window closes.
            var cached = this.cache.Read<CachedDongleToken>();
            // Only a token cached for this exact key is used; a cached token for another key is
            // left alone here.
            if (cached is not null && cached.Hid == this.Hid)
            {
                try
                {
                    // The nonce is null because the cached token was issued against an earlier
                    // hello's nonce, not the current one.
                    var parsed = this.tokens.Dongle(cached.Token, this.Hid, this.options.SoftwareId, this.options.EditionId, null);
                    // Expiry is checked against the wall clock; an expired but well-formed cached
                    // token is simply not used and stays in the cache until a definitive server
                    // answer removes it.
                    if (parsed.ValidTo > this.clock.UtcNow)
                    {
                        this.Current = parsed;
                        this.TokenForApp?.Invoke(this, parsed.Raw);
                    }
                }
                catch (TokenRejectedException)
                {
                    // A cached token that fails verification is deleted, so it is not tried again
                    // on the next key insert.
                    this.cache.Delete();
                }
            }

            // Always refreshes, even after using a cached token; on a network failure the cached
            // Current set above stays in place.
            return await this.RefreshAsync(appNonce, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// False on a network failure too — there is nothing actionable to tell the person about
        /// that, so the caller gets one bit and a LastError it can log.
        /// </summary>
        public async Task<bool> RefreshAsync(string appNonce, CancellationToken cancellationToken)
        {
            // Hid is copied into a local once, so a concurrent SetDongleAsync cannot switch the
            // key between the request and the cache write.
            var hid = this.Hid;
            if (hid is null)
            {
                return false;
            }

            var result = await this.transport.PostAsync<DongleLicenceResponse>(DonglePath, new DongleLicenceRequest { Hid = hid, SoftwareId = this.options.SoftwareId, EditionId = this.options.EditionId, Nonce = appNonce }, null, cancellationToken).ConfigureAwait(false);
            if (!result.IsSuccess)
            {
                this.LastError = result.Error;

                // Any definitive answer means there is no valid key any more, so the cache is
                // obsolete. Network failures are the exception: during an outage the cache still
                // has to work.
                if (!result.IsNetworkFailure)
                {
                    // Only deletes the cache when it belongs to the key just refused, so a refusal
                    // cannot wipe another key's token.
                    var cached = this.cache.Read<CachedDongleToken>();
                    if (cached is not null && cached.Hid == hid)
                    {
                        this.cache.Delete();
                    }

                    this.Current = null;
                }

                return false;
            }

            try
            {
                // Here the current appNonce is passed, tying the fresh token to this program's
                // hello, unlike the cached-token path.
                var parsed = this.tokens.Dongle(result.Value.DongleToken, hid, this.options.SoftwareId, this.options.EditionId, appNonce);
                this.Current = parsed;
                this.LastError = null;
                // The cache is written only after the token has been parsed and checked, so a
                // rejected server token never replaces a good cached one.
                this.cache.Write(new CachedDongleToken { Hid = hid, Token = parsed.Raw });
                this.TokenForApp?.Invoke(this, parsed.Raw);
                return true;
            }
            catch (TokenRejectedException)
            {
                // A token that fails verification is reported as invalid_server_response, but
                // Current and the cache are kept, as with a network failure.
                this.LastError = LicensingError.Client("invalid_server_response");
                return false;
            }
        }

        public string Hid { get; private set; }

        public DongleToken Current { get; private set; }

        public LicensingError LastError { get; private set; }

        /// <summary>
        /// Interval between RefreshAsync calls for a plugged-in key.
        /// </summary>
        public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(10);
        private const string DonglePath = "api/v1/client/dongle/licence";

        private readonly IAgentClock clock;
    }

    public sealed class AgentOptions
    {
        public int SoftwareId { get; set; }

        public int EditionId { get; set; }

        /// <summary>
        /// §4.9: heartbeat every 120s.
        /// </summary>
        public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(120);

        /// <summary>
        /// 600 s, the 10 minutes named in the grace_exhausted message text.
        /// </summary>
        public TimeSpan Grace { get; set; } = TimeSpan.FromSeconds(600);

        /// <summary>
        /// Retry pauses for 5xx and network failures.
        /// </summary>
        public IReadOnlyList<TimeSpan> RetryBackoff { get; set; } = new[] { TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60) };
    }
}
