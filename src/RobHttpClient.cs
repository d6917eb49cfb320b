/*
 * Sends HttpRequest objects through HttpWebRequest and answers HTTP Digest challenges. GetResponse
 * holds one lock per client and builds each request with CreateHttpWebRequestObject, which
 * attaches cookies, an optional Authorization header and the body. A 401 reply is parsed into the
 * shared Parameters collection and a client nonce is created. The request is then sent once more
 * with a digest built by ComputeDigestHeader, CreateRequestDigest and CreateDigestString. Cookies
 * from success and challenge responses are kept in the CookieManager and published on later
 * requests. For an hour after a challenge, requests carry the Authorization header from the start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Collections.Specialized;
using DRAVEVIO.Robotics.Paint.Logging;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace DRAVEVIO.Robotics.Paint.Net.Http
{
    public class RobHttpClient
    {
        /// <summary>
        /// Runs once per process and changes ServicePointManager settings for every service point
        /// created afterwards, not only for this client's.
        /// </summary>
        static RobHttpClient()
        {
            System.Net.ServicePointManager.DefaultConnectionLimit = 12;
            System.Net.ServicePointManager.MaxServicePointIdleTime = 1000; // 5000 default
        }

        public string ContentType
        {
            get { return _contentType; }
            set { _contentType = value; }
        }
        
        /// <summary>
        /// Holds the credentials, the current challenge and the per-request digest values. The
        /// digest methods read and write it in place, which is why GetResponse serializes calls
        /// with _lockObject.
        /// </summary>
        readonly NameValueCollection Parameters = new NameValueCollection();
        
        /// <summary>
        /// Each client instance gets its own connection group, so its pooled connections are not
        /// shared with other instances; LogResponseError replaces it after a timeout.
        /// </summary>
        private string connectionGroup = Guid.NewGuid().ToString();
        private readonly CookieManager _cookieManager = new CookieManager();
        private string _contentType = "application/x-www-form-urlencoded; charset=utf-8";
        private readonly object _lockObject = new object();
        /// <summary>
        /// Time the current cnonce was created; GetResponse uses it to decide whether to send
        /// credentials before being challenged.
        /// </summary>
        private DateTime _cnonceDate;
        /// <summary>
        /// Nonce count; it is incremented for each Authorization header and sent as nc.
        /// </summary>
        private uint _nc;

        public RobHttpClient(string username, string password)
        {
            Parameters["username"] = username;
            Parameters["password"] = password;
        }

        /// <summary>
        /// Only the credentials change. The stored challenge and cnonce stay, so a request within
        /// the hour is still sent up front with a digest computed from the new credentials.
        /// </summary>
        public void SetUserAndPassword(string username, string password)
        {
            Parameters["username"] = username;
            Parameters["password"] = password;
        }

        /// <summary>
        /// Returns the still-open response for 200, 201, 202 and 204, and the caller must close it.
        /// Any other status closes the response and throws HttpClientException. A 401 on the
        /// follow-up to a challenge throws RobApiNotWorkingException, and other WebExceptions are
        /// logged and rethrown.
        /// </summary>
        public HttpWebResponse GetResponse(HttpRequest httpRequest)
        {
            lock (_lockObject)
            {
                HttpWebResponse webResponse = null;

                int retryCount = 0;
                int maxretryCount = 10;
                var uri = httpRequest.GetUri();
                while (((webResponse == null) || ((webResponse != null) && (webResponse.StatusCode != HttpStatusCode.Accepted))) && (retryCount < maxretryCount))
                {
                    #region WHILE LOOP
                    try
                    {
                        // Example: a cnonce created 20 minutes ago gives true, so the first
                        // request already carries a digest. With no cnonce yet, or one older than
                        // an hour, the request goes out without credentials and relies on a 401
                        // challenge.
                        var upFront = ! string.IsNullOrEmpty( Parameters["cnonce"] ) && DateTime.Now.Subtract( _cnonceDate ).TotalHours < 1;
                        var request = CreateHttpWebRequestObject(uri, httpRequest, upFront);

                        try
                        {
                            retryCount++;
                            request.Timeout = httpRequest.Timeout;
                            request.AllowWriteStreamBuffering = true;
                            LogRequest( request );
                            webResponse = (HttpWebResponse)request.GetResponse();
                        }
                        catch ( WebException webException )
                        {
                            // Only a 401 that carries a response starts the digest handshake; any
                            // other failure is logged and rethrown into the outer handler below.
                            if (webException.Response != null && ((HttpWebResponse)webException.Response).StatusCode == HttpStatusCode.Unauthorized)
                            {
                                Log.Msg(Log.Severity.Debug, webException.Message);
                                // Cookies set on the challenge are stored first so that the
                                // follow-up request built below publishes them.
                                _cookieManager.StoreCookies(webException.Response.Headers);

                                string digestAuthHeader = webException.Response.Headers["WWW-Authenticate"];
                                // The challenge is answered by a new request, so its response frees its connection.
                                webException.Response.Close();
                                Log.Msg( Log.Severity.Debug, "WWW-Authenticate: " + digestAuthHeader );

                                Parameters["realm"] = GetDigestHeaderAttribute( "realm", digestAuthHeader );
                                Parameters["nonce"] = GetDigestHeaderAttribute( "nonce", digestAuthHeader );
                                Parameters["qop"] = GetDigestHeaderAttribute( "qop", digestAuthHeader );
                                Parameters["opaque"] = GetDigestHeaderAttribute( "opaque", digestAuthHeader );
                                Parameters["algorithm"] = GetDigestHeaderAttribute( "algorithm", digestAuthHeader );
                                // A fresh client nonce is made for each challenge, and its
                                // timestamp starts the one-hour window for sending credentials up
                                // front.
                                Parameters["cnonce"] = CreateNonceValue();
                                _cnonceDate = DateTime.Now;
                                
                                // Passing true forces the Authorization header, computed from the
                                // challenge values parsed just above.
                                request = CreateHttpWebRequestObject(uri, httpRequest, true);
                                
                                request.AllowWriteStreamBuffering = true;
                                LogRequest( request );
                                retryCount++;
                                // If this follow-up fails, its WebException leaves the inner
                                // handler and is caught by the outer one.
                                webResponse = (HttpWebResponse) request.GetResponse();
                            }
                            else
                            {
                                LogResponseError(webException, httpRequest);
                                throw;
                            }
                        }
                        LogResponse( webResponse );
                        switch ( webResponse.StatusCode )
                        {
                            case HttpStatusCode.OK:
                            case HttpStatusCode.Created:
                            case HttpStatusCode.Accepted:
                            case HttpStatusCode.NoContent:
                                // Cookies are stored only from these success statuses and from a
                                // 401 challenge.
                                _cookieManager.StoreCookies( webResponse.Headers );
                                return webResponse;
                            case HttpStatusCode.Moved:
                            case HttpStatusCode.Found:
                                uri = new Uri( webResponse.Headers[ "Location" ] );
                                retryCount--;
                                break;
                            case HttpStatusCode.NonAuthoritativeInformation:
                                break;
                        }

                    }
                    catch (WebException webException)
                    {
                        if ( webException.Response != null )
                        {
                            using ( var response = webException.Response )
                            {
                                // The error body is read only so it can be logged; the using
                                // blocks close the response afterwards.
                                var reader = new StreamReader( response.GetResponseStream() );
                                using ( reader )
                                {
                                    Log.Msg( Log.Severity.Warning, "GetResponse", reader.ReadToEnd() );
                                }

                                if ( ( (HttpWebResponse) response ).StatusCode == HttpStatusCode.Unauthorized )
                                {
                                    // A 401 reaching this handler came from the follow-up request
                                    // built with fresh digest values. The session cookie is
                                    // dropped so the next request starts without it, and the call
                                    // ends with RobApiNotWorkingException.
                                    _cookieManager.RemoveCookie( "-http-session-" );
                                    throw new RobApiNotWorkingException( "why", webException );
                                }
                            }
                        }

                        // Failures without a response, such as timeouts or refused connections,
                        // also end here and are rethrown unchanged.
                        LogResponseError(webException, httpRequest);
                        throw;
                    }
                    #endregion

                    // Any status not returned above is closed here, because the caller never
                    // receives this response.
                    webResponse.Close();
                    throw new HttpClientException("Error: Either authentication failed, authorization failed or the resource doesn't exist");
                }
                throw new HttpClientException("Error: Either authentication failed, authorization failed or the resource doesn't exist");
            }
        }

        private static string CreateNonceValue()
        {
            // Produces 16 random bytes rendered as 32 lowercase hex characters, e.g. byte 0x0a
            // becomes "0a".
            var nonceBuffer = new byte[16];
            using ( var rnd = new RNGCryptoServiceProvider() )
            {
                rnd.GetBytes( nonceBuffer );
            }

            var text = new StringBuilder( 32 );
            foreach ( var b in nonceBuffer )
            {
                text.Append( b.ToString( "x2" ) );
            }
            return text.ToString();
        }

        /// <summary>
        /// The body is written to the request stream inside this method. Every header, including
        /// Authorization, must therefore be set before that point, because HttpWebRequest rejects
        /// header changes once the request stream is open.
        /// </summary>
        private HttpWebRequest CreateHttpWebRequestObject(Uri uri, HttpRequest httpRequest, bool addAuthenticationHeader )
        {
            var httpWebRequest = (HttpWebRequest) HttpWebRequest.Create( uri );
            httpWebRequest.Timeout = httpRequest.Timeout;
            // With no proxy, requests go directly to the host; with auto-redirect off, 301 and 302
            // responses come back to GetResponse.
            httpWebRequest.Proxy = null;
            httpWebRequest.AllowAutoRedirect = false;
            httpWebRequest.Method = httpRequest.Method;
            httpWebRequest.PreAuthenticate = true;
            httpWebRequest.ConnectionGroupName = connectionGroup;
            httpWebRequest.UserAgent = "PxTPU";

            // Copies cookies kept from earlier responses into this request's headers.
            _cookieManager.PublishCookies( httpWebRequest.Headers );

            if ( ! string.IsNullOrEmpty( ContentType ) )
            {
                httpWebRequest.ContentType = ContentType;
            }

            if ( addAuthenticationHeader )
            {
                httpWebRequest.Headers.Add( "Authorization", ComputeDigestHeader( uri, httpRequest ) );
            }

            var postData = httpRequest.PostData;
            if (( postData != null) && ( postData.Length > 0 ))
            {
                httpWebRequest.ContentLength = postData.Length;
                using ( var writer = httpWebRequest.GetRequestStream() )
                {
                    writer.Write( postData, 0, postData.Length );
                }
            }
            else if (httpRequest.Method == "POST" || httpRequest.Method == "PUT")
            {
                if (httpRequest.PostData == null || httpRequest.PostData.Length == 0)
                    httpWebRequest.ContentLength = 0;
            }

            return httpWebRequest;
        }

        /// <summary>
        /// Method, uri, entity and nc are stored before the digest is computed because the digest covers
        /// them. The uri is path and query only, for example /rw/system?json=1, and must match the
        /// request line.
        /// </summary>
        private string ComputeDigestHeader(Uri uri, HttpRequest httpRequest)
        {
            Parameters[ "method" ] = httpRequest.Method;
            Parameters[ "uri" ] = uri.PathAndQuery;
            // Convert.ToString turns a null entity into an empty string; the entity is used only
            // when qop is auth-int.
            Parameters[ "entity" ] = Convert.ToString( httpRequest.GetEntity );

            // Pre-increments _nc and formats it as eight hex digits: the first header sends
            // 00000001 and the 256th sends 00000100.
            Parameters[ "nc" ] = string.Format( "{0:x8}", _nc = _nc + 1 );

            Parameters[ "response" ] = CreateRequestDigest();

            return CreateDigestString();
        }

        private string CreateDigestString()
        {
            var buffer = new StringBuilder( 256 );
            // The five base fields are always present and quoted, and optional fields follow only
            // when the challenge supplied them. Example: Digest username="u", realm="r",
            // nonce="n", uri="/rw/system", response="…", qop=auth, cnonce="…", nc=00000001.
            buffer.AppendFormat( "Digest username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", response=\"{4}\"",
                                 Parameters[ "username" ], Parameters[ "realm" ], Parameters[ "nonce" ], Parameters[ "uri" ],
                                 Parameters["response"]);

            string opaque = Parameters["opaque"];
            if (opaque != null)
                buffer.AppendFormat( ", opaque=\"{0}\"", opaque);

            string algorithm = Parameters[ "algorithm" ];
            if ( algorithm != null )
                buffer.AppendFormat( ", algorithm={0}", algorithm );

            string qop = Parameters[ "qop" ];
            // cnonce and nc are sent only with qop, matching CreateRequestDigest, which puts them
            // into the hashed data only when qop is set.
            if ( qop != null )
                buffer.AppendFormat( ", qop={0}, cnonce=\"{1}\", nc={2}", qop, Parameters[ "cnonce" ], Parameters[ "nc" ] );

            return buffer.ToString();
        }

        /// <summary>
        /// Returns MD5(HA1:data). HA1 is MD5(username:realm:password), or for md5-sess the MD5 of
        /// that hash joined with nonce and cnonce. HA2 is MD5(method:uri), with MD5(entity)
        /// appended for auth-int. data is nonce:nc:cnonce:qop:HA2 when qop is set, and nonce:HA2
        /// otherwise. algorithm and qop are compared case-insensitively.
        /// </summary>
        private string CreateRequestDigest()
        {
            var username = Parameters[ "username" ];
            var password = Parameters[ "password" ];
            var realm = Parameters[ "realm" ];
            var nonce = Parameters[ "nonce" ];
            var uri = Parameters[ "uri" ];
            var algorithm = Parameters[ "algorithm" ];
            var qop = Parameters[ "qop" ];
            var cnonce = Parameters[ "cnonce" ];
            var nc = Parameters[ "nc" ];
            var method = Parameters[ "method" ];

            var a1 = algorithm != null && algorithm.ToLower() == "md5-sess"
                         ? createA1( username, password, realm, nonce, cnonce )
                         : createA1( username, password, realm );
            var a2 = qop != null && qop.ToLower() == "auth-int" ? createA2( method, uri, Parameters[ "entity" ] ) : createA2( method, uri );
            var ha1 = hash( a1 );
            var ha2 = hash( a2 );

            var data = qop != null
                         ? string.Format( "{0}:{1}:{2}:{3}:{4}", nonce, nc, cnonce, qop, ha2 )
                         : string.Format( "{0}:{1}", nonce, ha2 );

            return hash( string.Format( "{0}:{1}", ha1, data ) );
        }

        /// <summary>
        /// The resulting string puts realm before password, unlike the parameter order.
        /// </summary>
        private static string createA1(string username, string password, string realm)
        {
            return string.Format( "{0}:{1}:{2}", username, realm, password );
        }

        private static string createA1(string username, string password, string realm, string nonce, string cnonce)
        {
            return string.Format( "{0}:{1}:{2}", hash( createA1( username, password, realm ) ), nonce, cnonce );
        }

        private static string createA2(string method, string uri)
        {
            return string.Format( "{0}:{1}", method, uri );
        }

        private static string createA2(string method, string uri, string entity)
        {
            return string.Format( "{0}:{1}:{2}", method, uri, hash( entity ) );
        }

        /// <summary>
        /// Returns the MD5 of the UTF-8 bytes as 32 lowercase hex characters, the form the digest
        /// fields require.
        /// </summary>
        private static string hash(string value)
        {
            byte[] data = Encoding.UTF8.GetBytes( value );
            var md5 = MD5.Create();
            var hash = md5.ComputeHash( data );
            var text = new StringBuilder( 64 );
            foreach ( var b in hash )
            {
                text.Append( b.ToString( "x2" ) );
            }
            return text.ToString();
        }

        /// <summary>
        /// Matches only quoted values such as nonce="abc". A missing or unquoted attribute gives null,
        /// so it is left out of the Authorization header and the digest.
        /// </summary>
        private string GetDigestHeaderAttribute(string attributeName, string digestAuthHeader)
        {
            // The attribute name is inserted into the pattern unescaped, and only the first match
            // in the header is used.
            var regEx = new Regex( string.Format( "{0}=\"([^\"]*)\"", attributeName ) );
            var matcher = regEx.Match( digestAuthHeader );
            if ( matcher.Success )
            {
                return matcher.Groups[ 1 ].Value;
            }

            return null;
        }

        private static void LogRequest(HttpWebRequest request)
        {
        }

        /// <summary>
        /// Logs the message with any response headers. When the message contains "timed-out", it
        /// also logs the request and switches to a new connection group, so later requests do not
        /// reuse connections from the old group.
        /// </summary>
        private void LogResponseError(WebException ex, HttpRequest httpRequest)
        {
            Log.Msg(Log.Severity.Error, "LogResponseError", "{0} {1}", ex.Message, ex.Response == null ? string.Empty : ex.Response.Headers.ToString());
            if (ex.Message.Contains("timed-out"))
            {
                Log.Msg(Log.Severity.Warning, "LogResponseError", httpRequest.ToString());
                try
                {
                    Log.Msg(Log.Severity.Warning, "LogResponseError", "new connectionGroup");
                    connectionGroup = Guid.NewGuid().ToString();
                }
                catch (Exception ex2)
                {
                    Log.Exception(ex2);
                }
            }
        }

        private static void LogResponse(HttpWebResponse response)
        {
        }

        public int DefaultHttpWebRequestTimeout
        {
            get;
            private set;
        }

        public void ClearCookieManager()
        {
            // Removes only the cookie with this name; other stored cookies and the digest state
            // remain.
            _cookieManager.RemoveCookie("ABBCX");
            Log.Msg(Log.Severity.Warning, "RobHttpClient", "ClearCookieManger");
        }

        /// <summary>
        /// FirstOrDefault on a KeyValuePair gives a pair with null Key and Value when no cookie has
        /// that name.
        /// </summary>
        public KeyValuePair<string, string> GetCookiePair(string name)
        {
            return _cookieManager.CookieValues.Where(c => c.Key == name).FirstOrDefault();
        }

    }
}
