// Stands in for the robot controller's web service, a device that can't be had here. It asks every
// request for HTTP digest authentication, hands out session cookies, and keeps the bodies that are
// posted to it under their path and query.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DRAVEVIO.Robotics.Paint.Stubs
{
    public class ControllerStub
    {
        private const string Realm = "controller";
        private const string SessionCookie = "-http-session-";
        /// <summary>The cookie that RobHttpClient.ClearCookieManager drops.</summary>
        private const string ClearedCookie = "ABBCX";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _user;
        private readonly string _password;
        private readonly string _qop;
        private readonly string _algorithm;
        private readonly TextWriter _log;
        /// <summary>Each nonce issued here, with the highest nonce count that it was used with.</summary>
        private readonly Dictionary<string, long> _nonces = new Dictionary<string, long>();
        private readonly HashSet<string> _sessions = new HashSet<string>();
        private readonly Dictionary<string, string> _store = new Dictionary<string, string>();

        public ControllerStub(string prefix, string user, string password, string qop, string algorithm, TextWriter log)
        {
            _listener.Prefixes.Add(prefix);
            _user = user;
            _password = password;
            _qop = qop;
            _algorithm = algorithm;
            _log = log;
        }

        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: ControllerStub <prefix> <user> <password> [qop] [algorithm]");
                return;
            }
            var stub = new ControllerStub(args[0], args[1], args[2], args.Length > 3 ? args[3] : "auth",
                                          args.Length > 4 ? args[4] : "", Console.Out);
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
            stub.Start();
            Console.WriteLine("listening on " + args[0]);
            stopped.WaitOne();
            stub.Stop();
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                Answer(context.Request, context.Response);
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            var cookie = request.Headers["Cookie"];
            var key = request.RawUrl;
            string text = null;

            if (!Authenticated(request.Headers["Authorization"], request.HttpMethod, key, body))
            {
                var nonce = NewRandom();
                _nonces[nonce] = 0;
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", string.Format("Digest realm=\"{0}\", nonce=\"{1}\"{2}{3}",
                    Realm, nonce, _qop == "" ? "" : ", qop=\"" + _qop + "\"", _algorithm == "MD5-sess" ? ", algorithm=\"MD5-sess\"" : ""));
                text = "Unauthorized";
            }
            else
            {
                if (!_sessions.Contains(CookieValue(cookie, SessionCookie)))
                {
                    var session = NewRandom();
                    _sessions.Add(session);
                    response.AppendHeader("Set-Cookie", SessionCookie + "=" + session + "; path=/");
                    response.AppendHeader("Set-Cookie", ClearedCookie + "=" + NewRandom() + "; path=/");
                }

                switch (request.HttpMethod)
                {
                    case "POST":
                    case "PUT":
                        _store[key] = body;
                        response.StatusCode = 204;
                        break;
                    case "GET":
                        response.StatusCode = _store.TryGetValue(key, out text) ? 200 : 404;
                        break;
                    case "DELETE":
                        response.StatusCode = _store.Remove(key) ? 204 : 404;
                        break;
                    default:
                        response.StatusCode = 405;
                        break;
                }
            }

            _log.WriteLine("{0} {1} {2} Cookie: {3}", request.HttpMethod, key, response.StatusCode, cookie);
            if (text != null)
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                response.ContentType = "text/plain; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }

        /// <summary>
        /// Checks a Digest Authorization header against the user and password, with a nonce issued
        /// here: MD5(HA1:nonce:nc:cnonce:qop:HA2), or MD5(HA1:nonce:HA2) when no qop is asked for, with
        /// the request's own path and query in HA2.
        /// </summary>
        private bool Authenticated(string authorization, string method, string uri, string body)
        {
            if (authorization == null || !authorization.StartsWith("Digest "))
                return false;

            var fields = new Dictionary<string, string>();
            foreach (Match match in Regex.Matches(authorization, "(\\w+)=(?:\"([^\"]*)\"|([^,\\s]*))"))
            {
                fields[match.Groups[1].Value] = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
            }

            string user, nonce, response, nc = "", cnonce = "";
            if (!fields.TryGetValue("username", out user) || user != _user
                || !fields.TryGetValue("nonce", out nonce) || !_nonces.ContainsKey(nonce)
                || !fields.TryGetValue("response", out response)
                || _qop != "" && (!fields.TryGetValue("nc", out nc) || !fields.TryGetValue("cnonce", out cnonce)))
                return false;

            var ha1 = Md5(_user + ":" + Realm + ":" + _password);
            if (_algorithm == "MD5-sess")
                ha1 = Md5(ha1 + ":" + nonce + ":" + cnonce);
            var ha2 = Md5(method + ":" + uri + (_qop == "auth-int" ? ":" + Md5(body) : ""));

            // A nonce count that isn't higher than the last one seen with this nonce is a replay.
            // Without qop there is no count: MD5(HA1:nonce:HA2).
            var count = _qop == "" ? _nonces[nonce] + 1 : Convert.ToInt64(nc, 16);
            var expected = _qop == "" ? string.Join(":", ha1, nonce, ha2) : string.Join(":", ha1, nonce, nc, cnonce, _qop, ha2);
            if (response != Md5(expected) || count <= _nonces[nonce])
                return false;
            _nonces[nonce] = count;
            return true;
        }

        private static string CookieValue(string cookieHeader, string name)
        {
            foreach (var pair in (cookieHeader ?? "").Split(';'))
            {
                var parts = pair.Trim().Split(new[] { '=' }, 2);
                if (parts.Length == 2 && parts[0] == name)
                    return parts[1];
            }
            return "";
        }

        private static string NewRandom()
        {
            var bytes = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private static string Md5(string value)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
