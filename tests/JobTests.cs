/*
 * End-to-end jobs run RobHttpClient against ControllerStub on a loopback port, covering digest
 * authentication, session cookies, refused credentials, error logging, redirects and digest
 * variants. StartStub keeps the stub in a field so that Dispose can stop it after each test. The
 * stub writes one line per request into _stubLog, and the tests read that log to count challenges
 * and to see which cookies were sent. Send builds a request, reads the whole reply and returns
 * "status body".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.Paint.Net.Http;
using DRAVEVIO.Robotics.Paint.Stubs;
using Xunit;

namespace DRAVEVIO.Robotics.Paint.Tests
{
    /// <summary>
    /// The jobs of JOBS.md, each through RobHttpClient against the controller's stand-in, started
    /// in-process on a free loopback port.
    /// </summary>
    public class JobTests : IDisposable
    {
        private const string User = "robot";
        private const string Password = "secret";
        private readonly StringWriter _stubLog = new StringWriter();
        private ControllerStub _stub;

        private string StartStub(string qop = "auth", string algorithm = "")
        {
            var url = "http://127.0.0.1:" + FreePort() + "/";
            // The stub writes to the log from its own thread while the test reads it, so the
            // writer is synchronized.
            _stub = new ControllerStub(url, User, Password, qop, algorithm, TextWriter.Synchronized(_stubLog));
            _stub.Start();
            return url;
        }

        public void Dispose()
        {
            if (_stub != null)
                _stub.Stop();
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick an unused port, which is read back and released for the
            // stub to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string Send(RobHttpClient client, string url, string method, params string[] nameValues)
        {
            var request = new HttpRequest(url, method);
            // Arguments are taken as name, value pairs, so they must come in an even count.
            for (var i = 0; i < nameValues.Length; i += 2)
                request.AddParameter(nameValues[i], nameValues[i + 1]);
            using (var response = client.GetResponse(request))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return (int)response.StatusCode + " " + reader.ReadToEnd();
            }
        }

        private int Unauthorized()
        {
            // Each stub log line reads "METHOD path status Cookie: ...", so every " 401 " in the
            // log counts one challenge.
            return Regex.Matches(_stubLog.ToString(), " 401 ").Count;
        }

        [Fact]
        public void AuthenticatedRequestsAnswerOneChallengeAndThenSendTheDigestUpFront()
        {
            var url = StartStub() + "rw/values?json=1";
            var client = new RobHttpClient(User, Password);

            // Only this first request meets a 401 challenge and is retried with a digest. Later
            // requests send it up front.
            Assert.Equal("204 ", Send(client, url, "POST", "speed", "1"));
            Assert.Equal("204 ", Send(client, url, "POST", "speed", "100", "tool name", "brush & co"));
            // The second POST replaced the body stored under the same path and query, and the
            // stored body is the escaped form data.
            Assert.Equal("200 speed=100&tool%20name=brush%20%26%20co", Send(client, url, "GET"));
            // One challenge for all three requests shows that the nonce was reused with rising
            // counts.
            Assert.Equal(1, Unauthorized());
        }

        [Fact]
        public void SessionCookiesAreKeptSentBackAndClearedByName()
        {
            var url = StartStub() + "rw/panel";
            var client = new RobHttpClient(User, Password);

            Send(client, url, "PUT", "a", "1");
            // The session cookie arrives with the first authenticated reply.
            var session = client.GetCookiePair("-http-session-").Value;
            Assert.NotNull(session);

            using (var response = client.GetResponse(new HttpRequest(url, "GET")))
            {
                // The stub sets cookies only when the request names no known session, so a missing
                // Set-Cookie proves the session was sent back.
                Assert.Null(response.Headers["Set-Cookie"]);
            }
            Assert.Contains("GET /rw/panel 200 Cookie: -http-session-=" + session, _stubLog.ToString());

            client.ClearCookieManager();
            // A missing cookie comes back as a pair with a null key.
            Assert.Null(client.GetCookiePair("ABBCX").Key);
            Assert.Equal(session, client.GetCookiePair("-http-session-").Value);
        }

        [Fact]
        public void RefusalDropsTheSessionAndNewCredentialsWork()
        {
            var url = StartStub() + "rw/motion";
            var client = new RobHttpClient(User, Password);
            Send(client, url, "POST", "x", "1");

            // With the wrong password the stub answers 401 again. The client then gives up with
            // RobApiNotWorkingException and drops the session cookie.
            client.SetUserAndPassword(User, "wrong");
            Assert.Throws<RobApiNotWorkingException>(() => Send(client, url, "GET"));
            Assert.Null(client.GetCookiePair("-http-session-").Key);

            client.SetUserAndPassword(User, Password);
            // The body stored by the first POST survives, so the restored credentials read it
            // back.
            Assert.Equal("200 x=1", Send(client, url, "GET"));
        }

        [Fact]
        public void ErrorResponseIsLoggedThroughTraceAndRethrown()
        {
            // Nothing is stored at this path, so the GET gets a 404.
            var url = StartStub() + "rw/nothing";
            var client = new RobHttpClient(User, Password);
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
            try
            {
                var error = Assert.Throws<WebException>(() => Send(client, url, "GET"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)error.Response).StatusCode);
            }
            finally
            {
                // The listener is removed in finally, so later tests don't write into this writer.
                Trace.Listeners.Remove(listener);
            }
            // The line follows Log's "severity source: message" layout, with Error as the severity
            // and LogResponseError as the source.
            Assert.Contains("Error LogResponseError: The remote server returned an error: (404)", trace.ToString());
        }

        [Fact]
        public void RedirectEndsInHttpClientException()
        {
            // A bare listener stands in for the controller here. It answers exactly one request,
            // with a redirect elsewhere.
            var url = "http://127.0.0.1:" + FreePort() + "/";
            using (var redirector = new HttpListener())
            {
                redirector.Prefixes.Add(url);
                redirector.Start();
                Task.Run(() =>
                {
                    var response = redirector.GetContext().Response;
                    response.Redirect(url + "elsewhere");
                    response.Close();
                });
                // The client must turn the redirect into HttpClientException instead of following
                // it.
                Assert.Throws<HttpClientException>(() => Send(new RobHttpClient(User, Password), url, "GET"));
            }
        }

        /// <summary>
        /// The cases cover qop auth-int, which hashes the body into HA2, and MD5-sess, which
        /// rehashes HA1 with the nonce and cnonce. The third case has no qop, where the response
        /// omits nc and cnonce.
        /// </summary>
        [Theory]
        [InlineData("auth-int", "")]
        [InlineData("auth", "MD5-sess")]
        [InlineData("", "")]
        public void DigestVariantsAreAnswered(string qop, string algorithm)
        {
            var url = StartStub(qop, algorithm) + "rw/brush";
            var client = new RobHttpClient(User, Password);

            Assert.Equal("204 ", Send(client, url, "POST", "color", "red", "width", "3"));
            Assert.Equal("200 color=red&width=3", Send(client, url, "GET"));
            // Each variant must still need just one challenge for both requests.
            Assert.Equal(1, Unauthorized());
        }
    }
}
