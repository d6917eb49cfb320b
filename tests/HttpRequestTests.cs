/*
 * xUnit tests of the request and header helpers. HttpRequest must percent-escape form parameters,
 * join them with '&' and use them in place of a set entity. A web socket request must keep its
 * full url and be a GET. SplitHeaderValue must respect quotes and empty pieces. CookieManager must
 * skip the comma-split tail of an Expires date when it reads Set-Cookie.
 */
using System;
using DRAVEVIO.Robotics.Paint.Net.Http;
using Xunit;

namespace DRAVEVIO.Robotics.Paint.Tests
{
    public class HttpRequestTests
    {
        [Fact]
        public void FormDataIsEscapedJoinedAndTakesPrecedenceOverEntity()
        {
            var request = new HttpRequest("http://127.0.0.1/rw", "POST");
            request.SetEntity("entity");
            // An entity set without parameters gives empty PostData, while GetEntity still returns
            // it.
            Assert.Empty(request.PostData);
            Assert.Equal("entity", request.GetEntity);

            request.AddParameter("a b", "x&y");
            request.AddParameter("c", "1");

            // The space becomes %20 and the '&' inside the value becomes %26, so only the joining
            // '&' stays literal. Parameters keep the order in which they were added.
            Assert.Equal("a%20b=x%26y&c=1", request.GetEntity);
            Assert.Equal("a%20b=x%26y&c=1", System.Text.Encoding.ASCII.GetString(request.PostData));
            Assert.Equal("http://127.0.0.1/rw a%20b=x%26y&c=1", request.ToString());
            // A second parameter with an existing name throws instead of replacing the first.
            Assert.Throws<ArgumentException>(() => request.AddParameter("c", "2"));
        }

        [Fact]
        public void WebSocketRequestKeepsTheWholeUrlAndIsAGet()
        {
            var request = HttpRequest.CreateWebSocketRequest(new Uri("http://127.0.0.1:8080/poll?x=1"));
            Assert.Equal("http://127.0.0.1:8080/poll?x=1", request.GetUri().ToString());
            Assert.Equal("GET", request.Method);
        }
    }

    public class ExtTests
    {
        [Fact]
        public void SplitHeaderValueKeepsQuotedSeparatorsAndDropsTrailingEmptyPiece()
        {
            Assert.Equal(new[] { "a=\"x,y\"", "b" }, "a=\"x,y\",b".SplitHeaderValue(','));
            // The leading space of " b" is kept, and the empty piece after the trailing comma is
            // dropped.
            Assert.Equal(new[] { "a", " b" }, "a, b,".SplitHeaderValue(','));
            // An empty piece between two separators is kept, unlike a trailing one.
            Assert.Equal(new[] { "a", "", "b" }, "a,,b".SplitHeaderValue(','));
        }
    }

    public class CookieManagerTests
    {
        [Fact]
        public void StoreCookiesSkipsExpiresTailAndTakesNewValue()
        {
            var cookies = new CookieManager();
            var headers = new System.Net.WebHeaderCollection();
            // Splitting at commas yields "a=1; Expires=Wed" and then a date piece with no '='
            // before its ';', which is skipped. The last "a=3" then overwrites a.
            headers.Add("Set-Cookie", "a=1; Expires=Wed, 21 Oct 2026 07:28:00 GMT; path=/, b=2; path=/, a=3");
            cookies.StoreCookies(headers);

            var request = new System.Net.WebHeaderCollection();
            cookies.PublishCookies(request);
            // The expected order has a in the place it took first, now holding 3.
            Assert.Equal("a=3; b=2", request["Cookie"]);
        }
    }
}
