/*
 * Each test starts its own HttpListener on a free loopback port under /api/, and it acts as the
 * server the client posts to. Receive takes one request, answers it with a chosen status and
 * returns the parsed JSON body. This lets the tests check the path, headers, payload fields and
 * resending. Dispose closes the listener after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SolriTor.Models;
using Xunit;

namespace SolriTor.Tests
{
    public class OpenPanelClientTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _endpoint;

        public OpenPanelClientTests()
        {
            // Port 0 makes the OS choose a free port. The probe is stopped so that HttpListener
            // can bind to that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int nPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _endpoint = $"http://127.0.0.1:{nPort}/api";
            // HttpListener prefixes have to end with a slash.
            _listener.Prefixes.Add(_endpoint + "/");
            _listener.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// Takes the next request, answers it with the given status and returns its body.
        /// </summary>
        private async Task<(HttpListenerRequest Request, JObject Body)> Receive(int nStatus)
        {
            Task<HttpListenerContext> next = _listener.GetContextAsync();
            // If no request arrives within 15 seconds, this assertion fails the test instead of
            // letting it hang.
            Assert.Same(next, await Task.WhenAny(next, Task.Delay(15000)));
            HttpListenerContext context = next.Result;
            JObject body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
            context.Response.StatusCode = nStatus;
            // Closing the response sends the status back to the client.
            context.Response.Close();
            return (context.Request, body);
        }

        [Fact]
        public async Task Track_PostsTheEventWithTheClientHeaders()
        {
            // The endpoint here ends with a slash, and the path checked below is /api/track.
            using var client = new OpenPanelClient(_endpoint + "/", "client-id", "client-secret");
            client.LoadOrCreateAnonymousId();
            client.Track("AppStarted", new Dictionary<string, object> { { "appVersion", "1.0" } });

            var (request, body) = await Receive(200);

            Assert.Equal("/api/track", request.Url.AbsolutePath);
            Assert.Equal("client-id", request.Headers["openpanel-client-id"]);
            Assert.Equal("client-secret", request.Headers["openpanel-client-secret"]);
            Assert.Equal("track", (string)body["type"]);
            Assert.Equal(client.ProfileId, (string)body["payload"]["profileId"]);
            Assert.Equal("AppStarted", (string)body["payload"]["name"]);
            Assert.Equal("1.0", (string)body["payload"]["properties"]["appVersion"]);
        }

        [Fact]
        public void AnonymousId_StaysTheSame_AndTrackNeedsIt()
        {
            using var first = new OpenPanelClient(_endpoint, "id", "secret");
            // Track called before LoadOrCreateAnonymousId throws.
            Assert.Throws<InvalidOperationException>(() => first.Track("AppStarted"));

            first.LoadOrCreateAnonymousId();
            // A second client must come up with the same id as the first.
            using var second = new OpenPanelClient(_endpoint, "id", "secret");
            second.LoadOrCreateAnonymousId();

            Assert.False(string.IsNullOrEmpty(first.ProfileId));
            Assert.Equal(first.ProfileId, second.ProfileId);
        }

        [Fact]
        public async Task Track_ARefusedEventIsSentAgain()
        {
            using var client = new OpenPanelClient(_endpoint, "id", "secret");
            client.LoadOrCreateAnonymousId();
            client.Track("Retried");

            // The first attempt is refused with 500, so the test expects the same event to arrive
            // again within the wait.
            var (_, refused) = await Receive(500);
            var (_, resent) = await Receive(200);

            Assert.Equal("Retried", (string)refused["payload"]["name"]);
            Assert.Equal("Retried", (string)resent["payload"]["name"]);
        }
    }
}
