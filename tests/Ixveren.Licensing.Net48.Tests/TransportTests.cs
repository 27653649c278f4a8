/*
 * Runs LicensingTransport against a fake handler that answers by host name and records every
 * requested URI. The tests cover failover past failed nodes, promotion of the answering node,
 * dropping of non-HTTPS nodes, following of not_master redirects, mapping of error bodies to
 * LicensingError, empty replies and proxy handler set-up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Ixveren.Licensing.Net48.Api;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixveren.Licensing.Net48.Tests;

public class TransportTests
{
    /// <summary>Answers per node host; a host with no answer drops the call.</summary>
    sealed class Hosts : HttpMessageHandler
    {
        /// <summary>
        /// Answers are keyed by host only, so the path of a node does not affect which answer is
        /// used.
        /// </summary>
        public readonly Dictionary<string, Func<HttpResponseMessage>> Answer = new();
        public readonly List<Uri> Calls = new();

        /// <summary>
        /// A host with no answer throws HttpRequestException, which the transport reports as a
        /// network failure once no node answers.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls.Add(request.RequestUri);
            return Answer.TryGetValue(request.RequestUri.Host, out var answer)
                ? Task.FromResult(answer()) : Task.FromException<HttpResponseMessage>(new HttpRequestException("down"));
        }
    }

    readonly Hosts hosts = new();

    LicensingTransport Transport(params string[] nodes) => new(hosts, "test", TimeSpan.FromSeconds(5), nodes.Select(n => new Uri(n)));

    static Task<ApiResult<T>> Post<T>(LicensingTransport transport) where T : class =>
        transport.PostAsync<T>("api/v1/client/login", new { email = "ana@example.com" }, null, CancellationToken.None);

    static HttpResponseMessage Ok() => TestServer.Json(new { ok = 1 });

    [Fact]
    public async Task RotatesPastFailedNodesAndDropsPlainHttp()
    {
        // The http node is never called. Node a answers 502 and b throws, so the call moves on to
        // c.
        using var transport = Transport("https://a/", "http://plain/", "https://b/", "https://c/sub");
        hosts.Answer["a"] = () => new HttpResponseMessage(HttpStatusCode.BadGateway);
        hosts.Answer["c"] = Ok;
        Assert.Equal(1, (int)(await Post<JObject>(transport)).Value["ok"]);
        Assert.Equal(new[] { "a", "b", "c" }, hosts.Calls.Select(u => u.Host));
        Assert.Equal("https://c/sub/api/v1/client/login", hosts.Calls.Last().AbsoluteUri);
        // The node that answered moves to the front and the others keep their order, giving c, a,
        // b. The plain-http node is not in the list.
        Assert.Equal(new[] { "https://c/sub/", "https://a/", "https://b/" }, transport.Nodes.Select(n => n.AbsoluteUri));
        hosts.Answer.Clear();
        // With every host down the result is a network failure and not an exception.
        Assert.True((await Post<JObject>(transport)).IsNetworkFailure);
    }

    [Theory, InlineData(2), InlineData(3)]
    public async Task FollowsTheMasterRedirectAtMostTwice(int redirects)
    {
        using var transport = Transport("https://a/", "https://b/");
        // A 421 status with code not_master names the master node to retry on.
        HttpResponseMessage To(string host) => TestServer.Json(new { code = "not_master", master = "https://" + host + "/" }, (HttpStatusCode)421);
        hosts.Answer["a"] = () => To("m1");
        hosts.Answer["m1"] = () => To("m2");
        hosts.Answer["m2"] = () => redirects > 2 ? To("m3") : Ok();
        hosts.Answer["m3"] = Ok;
        var result = await Post<JObject>(transport);
        // Only two redirects are followed. With three, m2's redirect is not followed, node b is
        // never tried, and the 421 comes back as the error.
        Assert.Equal(new[] { "a", "m1", "m2" }, hosts.Calls.Select(u => u.Host));
        Assert.Equal(redirects > 2 ? 421 : 0, result.Error?.Status ?? 0);
        // The last master reached becomes the first node in either case.
        Assert.Equal("m2", transport.Nodes[0].Host);
    }

    [Fact]
    public async Task MapsProblemDocumentsAndNoContent()
    {
        using var transport = Transport("https://a/", "https://b/");
        hosts.Answer["a"] = () => TestServer.Json(new
        {
            code = "licence_offline", title = "Offline", detail = "In use", validTo = "2026-03-05T14:30:00Z",
            downloadUrl = "https://x/get", minVersion = "2.1",
        }, HttpStatusCode.Conflict);
        // Code, status, title and detail fill the constructor, and validTo, downloadUrl and
        // minVersion are parsed into typed fields.
        Assert.Equal(new LicensingError("licence_offline", 409, "Offline", "In use")
        {
            ValidTo = new DateTimeOffset(2026, 3, 5, 14, 30, 0, TimeSpan.Zero), DownloadUrl = new Uri("https://x/get"), MinVersion = "2.1",
        }, (await Post<JObject>(transport)).Error);
        hosts.Answer["a"] = () => new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("<html>") };
        // A body that is not JSON maps to code "unknown", with the reason phrase as the title.
        Assert.Equal(new LicensingError("unknown", 400, "Bad Request"), (await Post<JObject>(transport)).Error);
        hosts.Answer["a"] = () => new HttpResponseMessage(HttpStatusCode.NoContent);
        Assert.Same(NoContent.Instance, (await Post<NoContent>(transport)).Value);
        // A 204 reply satisfies NoContent but is an invalid server response when a JSON body is
        // expected.
        Assert.Equal(LicensingError.InvalidServerResponse, (await Post<JObject>(transport)).Error.Code);
        // None of these answers led to a retry on b.
        Assert.DoesNotContain(hosts.Calls, u => u.Host == "b");
    }

    [Fact]
    public void ProxyHandlerUsesTheManualProxyOrTheSystemOne()
    {
        var manual = (HttpClientHandler)new ProxySettings(true, "proxy.local", 3128, "ana", "pw").CreateHandler();
        var proxy = Assert.IsType<WebProxy>(manual.Proxy);
        Assert.Equal(("http://proxy.local:3128/", "ana", false), (proxy.Address.AbsoluteUri, ((NetworkCredential)proxy.Credentials).UserName, manual.AllowAutoRedirect));
        // Without a user name the proxy falls back to the default credentials.
        Assert.Same(CredentialCache.DefaultCredentials, ((HttpClientHandler)new ProxySettings(true, "proxy.local", 3128, null, null).CreateHandler()).Proxy.Credentials);
        // Both SystemDefault and a manual proxy with port 0 end up with a proxy that does not
        // route through proxy.local.
        foreach (var system in new[] { ProxySettings.SystemDefault, new ProxySettings(true, "proxy.local", 0, null, null) })
            Assert.NotEqual("proxy.local", ((HttpClientHandler)system.CreateHandler()).Proxy.GetProxy(new Uri("https://licensing.test/")).Host);
    }
}
