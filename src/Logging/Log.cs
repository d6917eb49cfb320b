using System;
using System.Diagnostics;

namespace DRAVEVIO.Robotics.Paint.Logging
{
    /// <summary>
    /// Writes one line a message through System.Diagnostics.Trace, so the program that uses the
    /// library chooses where it goes with a trace listener.
    /// </summary>
    public static class Log
    {
        public enum Severity
        {
            Debug,
            Warning,
            Error
        }

        public static void Msg(Severity severity, string message)
        {
            Msg(severity, string.Empty, message);
        }

        /// <summary>
        /// The message is written as it is, never formatted, because it may be a response body
        /// holding braces.
        /// </summary>
        public static void Msg(Severity severity, string source, string message)
        {
            Trace.WriteLine(string.Format("{0} {1}: {2}", severity, source, message));
        }

        public static void Msg(Severity severity, string source, string format, params object[] args)
        {
            Msg(severity, source, string.Format(format, args));
        }

        public static void Exception(Exception exception)
        {
            Msg(Severity.Error, exception.Source, exception.ToString());
        }
    }
}
