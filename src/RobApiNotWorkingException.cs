/*
 * Exception that RobHttpClient throws, wrapping the WebException, when the request following a
 * digest challenge is refused with 401.
 */
using System;

namespace DRAVEVIO.Robotics.Paint.Net.Http
{
    [Serializable]
    public class RobApiNotWorkingException : Exception
    {
        public RobApiNotWorkingException(string message)
            : base(message)
        { }

        public RobApiNotWorkingException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
