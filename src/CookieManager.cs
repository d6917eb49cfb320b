using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace DRAVEVIO.Robotics.Paint.Net.Http
{
    /// <summary>
    /// Keeps the name and value of each cookie that the controller sets and sends them all back.
    /// </summary>
    internal class CookieManager
    {
        private readonly Dictionary<string, string> _cookies = new Dictionary<string, string>();

        public IEnumerable<KeyValuePair<string, string>> CookieValues
        {
            get { return _cookies; }
        }

        /// <summary>
        /// Several cookies come joined with commas; a piece with no '=' before its first ';', such
        /// as the tail of an Expires date, is skipped. A cookie that is set again takes the new value.
        /// </summary>
        public void StoreCookies(WebHeaderCollection headers)
        {
            var setCookie = headers[HttpResponseHeader.SetCookie];
            if (setCookie == null)
                return;

            foreach (var piece in setCookie.SplitHeaderValue(','))
            {
                var pair = piece.Split(';')[0].Trim();
                var equals = pair.IndexOf('=');
                if (equals < 0)
                    continue;

                _cookies[pair.Substring(0, equals)] = pair.Substring(equals + 1);
            }
        }

        /// <summary>
        /// Adds one Cookie header holding every kept cookie, and none when no cookie is kept.
        /// </summary>
        public void PublishCookies(WebHeaderCollection headers)
        {
            if (_cookies.Count == 0)
                return;

            headers.Add(HttpRequestHeader.Cookie, string.Join("; ", _cookies.Select(c => c.Key + "=" + c.Value)));
        }

        public void RemoveCookie(string name)
        {
            _cookies.Remove(name);
        }
    }
}
