/*
 * Exception that RobHttpClient throws when a response ends with a status it does not return to the
 * caller.
 */
using System;

namespace DRAVEVIO.Robotics.Paint.Net.Http
{
    public class HttpClientException : Exception
    {
        public HttpClientException()
        {
        }

        public HttpClientException(string message)
            : base( message )
        {
        }

        public HttpClientException(string message, Exception inner)
            : base( message, inner )
        {
        }
    }
}
