/*
 * Sends licensing API POST calls with failover across a list of HTTPS server nodes, and turns each
 * reply into an ApiResult that holds either the parsed body or a LicensingError.
 * LicensingTransport keeps the node list in preference order, guarded by one lock. PostAsync tries
 * a snapshot of that list from front to back, skipping nodes that fail to connect, time out or
 * answer 5xx. It moves the node that gives a definitive answer to the front, and follows up to two
 * 421 replies naming a master node. Non-success bodies go through ReadProblem, and ProxySettings
 * builds the handler used when none is supplied.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixveren.Licensing.Net48.Api
{
    /// <summary>
    /// A failed licensing call.
    /// </summary>
    public sealed record LicensingError(string Code, int Status, string? Title = null, string? Detail = null)
    {
        /// <summary>
        /// Reported by PostAsync once every node in the attempt list has failed, whether by
        /// exception, timeout or a 5xx reply.
        /// </summary>
        public const string ServerUnreachable = "server_unreachable";
        /// <summary>
        /// Reported for a 2xx reply whose body cannot become the requested type.
        /// </summary>
        public const string InvalidServerResponse = "invalid_server_response";

        /// <summary>The problem document's <c>validTo</c>, when present.</summary>
        public DateTimeOffset? ValidTo { get; init; }

        /// <summary>The problem document's <c>downloadUrl</c>, when present.</summary>
        public Uri? DownloadUrl { get; init; }

        /// <summary>The problem document's <c>minVersion</c>, when present.</summary>
        public string? MinVersion { get; init; }

        /// <summary>
        /// Status 0 marks an error that arose on the client side rather than from an HTTP status
        /// code.
        /// </summary>
        public static LicensingError Client(string code) => new(code, 0);
    }

    /// <summary>
    /// The outcome of a licensing call. Success carries the body; failure
    /// carries a <see cref="LicensingError"/>.
    /// </summary>
    public sealed record ApiResult<T>(T? Value, LicensingError? Error) where T : class
    {
        /// <summary>
        /// Success depends only on Value, so a result with a null Value counts as a failure.
        /// </summary>
        public bool IsSuccess => Value is not null;

        /// <summary>
        /// The request never reached the server — connection refused, DNS
        /// failure, timeout.
        /// </summary>
        public bool IsNetworkFailure => Error?.Code == LicensingError.ServerUnreachable;
    }

    /// <summary>
    /// Signals a 204 to calls that want a bare acknowledgement.
    /// </summary>
    public sealed class NoContent
    {
        /// <summary>
        /// The private constructor makes Instance the only value of this type.
        /// </summary>
        private NoContent()
        {
        }

        public static readonly NoContent Instance = new();
    }

    /// <summary>
    /// Resilient transport for the client↔server contract: rotates through
    /// the known server list on a 5xx or a dropped connection, honours the
    /// cluster's 421 redirect (at most twice), and maps the RFC 9457 problem
    /// document onto <see cref="LicensingError"/>.
    /// </summary>
    public sealed class LicensingTransport : IDisposable
    {
        /// <summary>
        /// Null members are left out of request bodies, and date strings in response bodies are
        /// parsed as DateTimeOffset.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new()
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.DateTimeOffset,
        };

        /// <summary>
        /// Owned by this transport and disposed in Dispose. A handler passed in by the caller is
        /// not disposed with it.
        /// </summary>
        private readonly HttpClient http;
        private readonly string clientHeader;
        /// <summary>
        /// Guards nodes. Every read and write of the list happens under this lock.
        /// </summary>
        private readonly object sync = new();
        /// <summary>
        /// Preference order: index 0 is tried first by the next PostAsync call. All entries are
        /// HTTPS, normalised and distinct.
        /// </summary>
        private readonly List<Uri> nodes = new();

        public LicensingTransport(HttpMessageHandler? handler, string clientHeader, TimeSpan timeout, IEnumerable<Uri> bootstrapNodes)
        {
            // Without a handler, the system-proxy handler from ProxySettings is used, which does
            // not follow redirects.
            http = handler is null ? new HttpClient(ProxySettings.SystemDefault.CreateHandler()) : new HttpClient(handler, disposeHandler: false);
            http.Timeout = timeout;
            this.clientHeader = clientHeader ?? throw new ArgumentNullException(nameof(clientHeader));
            // Bootstrap nodes go through the same HTTPS filter and de-duplication as nodes added
            // later.
            AddNodes(bootstrapNodes ?? throw new ArgumentNullException(nameof(bootstrapNodes)));
        }

        public IReadOnlyList<Uri> Nodes
        {
            get
            {
                lock (sync)
                {
                    // Returns a copy, so callers can iterate it without the lock while Prefer
                    // reorders the list.
                    return nodes.ToList();
                }
            }
        }

        /// <summary>
        /// Adds the HTTPS nodes that are not yet known.
        /// </summary>
        public void AddNodes(IEnumerable<Uri>? more)
        {
            if (more is null)
            {
                return;
            }

            lock (sync)
            {
                foreach (var raw in more)
                {
                    // Nodes that are not HTTPS are dropped silently. If only HTTP nodes are given,
                    // every PostAsync call ends in server_unreachable.
                    if (raw.Scheme != Uri.UriSchemeHttps)
                    {
                        continue;
                    }

                    var node = Normalize(raw);
                    if (!nodes.Contains(node))
                    {
                        nodes.Add(node);
                    }
                }
            }
        }

        public async Task<ApiResult<T>> PostAsync<T>(string path, object? body, string? bearer, CancellationToken cancellationToken)
            where T : class
        {
            // A private, mutable copy of the node list. A 421 can insert into it without touching
            // the shared list, and reordering by other calls does not disturb this loop.
            var order = Nodes.ToList();
            var hops = 0; // bounded master hops, a redirect loop fails closed
            for (var i = 0; i < order.Count; i++)
            {
                var node = order[i];
                using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(node, path))
                {
                    Content = new StringContent(JsonConvert.SerializeObject(body, Json), Encoding.UTF8, "application/json"),
                };
                request.Headers.Add("X-Ixveren-Client", clientHeader);
                if (bearer is not null)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                }

                string text;
                LicensingError error;
                Uri? master;
                HttpResponseMessage response;
                try
                {
                    // Cancellation by the caller's token is not caught and propagates out of
                    // PostAsync.
                    response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }
                catch (HttpRequestException)
                {
                    // Connection-level failures such as DNS errors or refused connections move on
                    // to the next node.
                    continue;
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    continue; // per-attempt timeout: this node is gone, not the call
                }

                using (response)
                {
                    if ((int)response.StatusCode >= 500)
                    {
                        continue; // transient never licence-invalid — next node
                    }

                    // The body is read before the status is checked because both the success path
                    // and ReadProblem need it.
                    text = response.Content is null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                    {
                        // The node that answered moves to the front, so later calls try it first.
                        Prefer(node);
                        // When T is NoContent, any 2xx reply yields NoContent.Instance. A 204 for
                        // any other T, such as ProductPeriod, yields invalid_server_response.
                        if (response.StatusCode == HttpStatusCode.NoContent || typeof(T) == typeof(NoContent))
                        {
                            return NoContent.Instance is T none
                                ? new ApiResult<T>(none, Error: null)
                                : new ApiResult<T>(null, LicensingError.Client(LicensingError.InvalidServerResponse));
                        }

                        try
                        {
                            // An empty or "null" body deserializes to null and is reported as
                            // invalid_server_response.
                            var value = JsonConvert.DeserializeObject<T>(text, Json);
                            return value is null
                                ? new ApiResult<T>(null, LicensingError.Client(LicensingError.InvalidServerResponse))
                                : new ApiResult<T>(value, Error: null);
                        }
                        catch (JsonException)
                        {
                            return new ApiResult<T>(null, LicensingError.Client(LicensingError.InvalidServerResponse));
                        }
                    }

                    (error, master) = ReadProblem((int)response.StatusCode, response.ReasonPhrase, text);

                    // A redirect is followed only on a 421 whose problem document names an
                    // absolute HTTPS master.
                    if ((int)response.StatusCode == 421 && master is not null && master.Scheme == Uri.UriSchemeHttps)
                    {
                        // The hop counter increases on every qualifying 421. The first and second
                        // are followed, and the third falls through and returns the 421 error
                        // itself.
                        if (hops++ < 2)
                        {
                            var target = Normalize(master);
                            AddNodes(new[] { target });
                            Prefer(target);
                            // Inserting right after the current index makes the master the very
                            // next attempt, and the loop bound grows to include it.
                            order.Insert(i + 1, target);
                            continue;
                        }
                    }

                    // A definitive 4xx answer also marks the node as preferred, since it was
                    // reachable.
                    Prefer(node);
                    return new ApiResult<T>(null, error);
                }
            }

            // This is also the result when the node list is empty.
            return new ApiResult<T>(null, LicensingError.Client(LicensingError.ServerUnreachable));
        }

        public void Dispose() => http.Dispose();

        /// <summary>
        /// Moves the node to index 0. If it is not in the list, Remove does nothing and the node is
        /// still inserted.
        /// </summary>
        private void Prefer(Uri node)
        {
            lock (sync)
            {
                nodes.Remove(node);
                nodes.Insert(0, node);
            }
        }

        /// <summary>
        /// Base-URI normalisation: a trailing slash is what lets the relative
        /// paths resolve under a sub-path.
        /// </summary>
        private static Uri Normalize(Uri node) =>
            node.AbsoluteUri.EndsWith("/", StringComparison.Ordinal) ? node : new Uri(node.AbsoluteUri + "/");

        /// <summary>
        /// Reads an RFC 9457 problem document. Anything that does not parse is
        /// just a status code.
        /// </summary>
        private static (LicensingError Error, Uri? Master) ReadProblem(int status, string? reason, string text)
        {
            try
            {
                // DateParseHandling.None keeps validTo as a string token. Otherwise the reader
                // would produce a Date token, which Property ignores.
                using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
                // A body that is valid JSON but not an object, such as an array, keeps only the
                // status and reason phrase.
                if (JToken.ReadFrom(reader) is not JObject document)
                {
                    return (new LicensingError("unknown", status, reason), null);
                }

                // Only string values count. A number or object under a name is treated as absent.
                string? Property(string name) => document[name]?.Type == JTokenType.String ? (string)document[name]! : null;

                // A validTo with no offset is taken as UTC, and one with an offset is converted to
                // UTC. An unparsable value, a bad downloadUrl or a missing code leave null or
                // "unknown" instead of failing.
                var error = new LicensingError(Property("code") ?? "unknown", status, Property("title"), Property("detail"))
                {
                    ValidTo = DateTimeOffset.TryParse(Property("validTo"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var validTo) ? validTo : null,
                    DownloadUrl = Uri.TryCreate(Property("downloadUrl"), UriKind.Absolute, out var url) ? url : null,
                    MinVersion = Property("minVersion"),
                };
                // Only the absolute-URI check happens here. The HTTPS requirement is checked by
                // PostAsync before following.
                var master = Uri.TryCreate(Property("master"), UriKind.Absolute, out var m) ? m : null;
                return (error, master);
            }
            catch (JsonException)
            {
                // Malformed JSON falls back to the status code and reason phrase, with code
                // "unknown".
                return (new LicensingError("unknown", status, reason), null);
            }
        }
    }

    /// <summary>
    /// Outbound proxy settings. A manual proxy with a valid host and port is
    /// used with the given credentials, or the default credentials when no
    /// user name is set; otherwise the system proxy is used.
    /// </summary>
    public sealed record ProxySettings(bool Manual, string? Host, int Port, string? UserName, string? Password)
    {
        /// <summary>
        /// Manual is false, so CreateHandler uses the system proxy.
        /// </summary>
        public static readonly ProxySettings SystemDefault = new(Manual: false, Host: null, 0, null, null);

        /// <summary>
        /// The text shows only the host, port and user name, never the password.
        /// </summary>
        public override string ToString() => Manual
            ? $"proxy {Host}:{Port}" + (UserName is null ? string.Empty : " as " + UserName)
            : "system proxy";

        public HttpMessageHandler CreateHandler()
        {
            // With auto-redirect off, 3xx replies reach PostAsync as non-success replies and are
            // read as problem documents.
            var handler = new HttpClientHandler { UseProxy = true, AllowAutoRedirect = false };
            // A manual proxy needs a non-blank host and a port from 1 to 65535. Port 0 or 65536
            // falls back to the system proxy.
            if (Manual && !string.IsNullOrWhiteSpace(Host) && Port is > 0 and < 65536)
            {
                handler.Proxy = new WebProxy(Host, Port)
                {
                    Credentials = string.IsNullOrEmpty(UserName) ? CredentialCache.DefaultCredentials : new NetworkCredential(UserName, Password),
                };
            }
            else
            {
                // The system proxy authenticates with the current user's default credentials.
                var defaults = WebRequest.GetSystemWebProxy();
                defaults.Credentials = CredentialCache.DefaultCredentials;
                handler.Proxy = defaults;
            }

            return handler;
        }
    }
}
