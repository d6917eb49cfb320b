/*
 * Describes one request for RobHttpClient: its URL, method, timeout, and either name/value
 * parameters or a separate entity object. Parameters are rendered as URL-encoded form data. That
 * form data becomes the ASCII request body through PostData and the digest entity through
 * GetEntity.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace DRAVEVIO.Robotics.Paint.Net.Http
{
    public class HttpRequest
    {
        private Dictionary<String, String> _nvPair = null;
        private String _url = null;
        private Object _entity = null;
        private String _requestMethod = String.Empty;
        /// <summary>
        /// Milliseconds, as HttpWebRequest.Timeout expects; 100000 is 100 seconds.
        /// </summary>
        private int _timeout = 100000;

        /// <summary>
        /// Leaves the method empty, so callers go through the public constructors, which always set
        /// one.
        /// </summary>
        private HttpRequest( String url )
        {
            _url = url;
        }

        public HttpRequest( String url, String requestMethod ) : this( url )
        {
            _requestMethod = requestMethod;
        }

        public HttpRequest( String url, String requestMethod, int timeout ) : this( url, requestMethod )
        {
            _timeout = timeout;
        }

        public String Method
        {
            get
            {
                return _requestMethod;
            }
        }

        public byte[] PostData
        {
            get
            {
                // Without parameters this is an empty array, which CreateHttpWebRequestObject
                // treats as having no body.
                return System.Text.Encoding.ASCII.GetBytes( ToFormData() );
            }
        }

        public Uri GetUri()
        {
            // Parses the URL on every call, so a malformed URL throws UriFormatException here
            // rather than at construction.
            return new Uri( _url );
        }

        public int Timeout
        {
            get
            {
                return _timeout;
            }
        }

        public void SetEntity( Object entity )
        {
            _entity = entity;
        }

        public Object GetEntity
        {
            get
            {
                // Once any parameter has been added, the form string takes precedence over an
                // entity set through SetEntity.
                if ( null != _nvPair )
                    return ToFormData();

                return _entity;
            }
        }
        
        private String ToFormData()
        {
            if ( null == _nvPair )
                return string.Empty;

            var list = new List<String>();
            foreach ( var pair in _nvPair )
            {
                // Both sides are percent-encoded, so '=' and '&' inside data cannot break the
                // pairs. Example: name "a b" with value "x&y" becomes a%20b=x%26y.
                list.Add( string.Format("{0}={1}", Uri.EscapeDataString( pair.Key ), Uri.EscapeDataString( pair.Value ) ) );
            }

            return Join("&", list);
        }

        private String Join(String separator, List<String> pairs)
        {
            String joined = string.Empty;
            foreach ( var pair in pairs )
            {
                if ( joined.Length > 0 )
                    joined += separator;
                joined += pair;
            }

            return joined;
        }

        /// <summary>
        /// Creates the dictionary lazily; until then null means "no parameters" to ToFormData and
        /// GetEntity.
        /// </summary>
        public void AddParameter(String name, String value)
        {
            if (_nvPair == null)
            {
                _nvPair = new Dictionary<string, string>();
            }

            // Dictionary.Add throws ArgumentException when the same name is added twice.
            _nvPair.Add( name, value );
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", GetUri(), ToFormData());
        }

        internal static HttpRequest CreateWebSocketRequest(Uri uri)
        {
            var httpRequest = new HttpRequest(uri.AbsoluteUri, "GET");
            httpRequest.AddParameter("Upgrade", "websocket");
            httpRequest.AddParameter("Connection", "Upgrade");
            // The Host value omits the port only for port 80; otherwise Authority supplies
            // host:port.
            httpRequest.AddParameter("Host", uri.Port == 80 ? uri.DnsSafeHost : uri.Authority);

            return httpRequest;
        }
    }
}
