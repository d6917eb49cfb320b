/*
 * A command-line example that reads a url, a user and a password, sends any further name=value
 * arguments to that url as one form POST, then GETs it and prints each status code and body. It
 * ends by printing the value of the session cookie that the client kept. Trace output, which
 * includes the library's log lines, is routed to the console. The exit code is 2 for too few
 * arguments, 1 when a request fails and 0 otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using DRAVEVIO.Robotics.Paint.Net.Http;

namespace DRAVEVIO.Robotics.Paint.Example
{
    /// <summary>
    /// Posts name=value pairs to a url as form parameters, if any are given, then reads the url back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: Example <url> <user> <password> [name=value ...]");
                return 2;
            }
            Trace.Listeners.Add(new ConsoleTraceListener());
            var client = new RobHttpClient(args[1], args[2]);
            try
            {
                if (args.Length > 3)
                {
                    var post = new HttpRequest(args[0], "POST");
                    for (var i = 3; i < args.Length; i++)
                    {
                        // A count of 2 splits only at the first '='. "a=b=c" posts name a with
                        // value "b=c", and "flag" posts flag with an empty value.
                        var pair = args[i].Split(new[] { '=' }, 2);
                        post.AddParameter(pair[0], pair.Length > 1 ? pair[1] : "");
                    }
                    Print(client.GetResponse(post));
                }
                Print(client.GetResponse(new HttpRequest(args[0], "GET")));
                Console.WriteLine("-http-session-: " + client.GetCookiePair("-http-session-").Value);
                return 0;
            }
            catch (RobApiNotWorkingException e)
            {
                // Status gives "" when the inner exception is not a WebException, so only the word
                // "refused" is printed.
                Console.WriteLine("RobApiNotWorkingException: refused" + Status(e.InnerException as WebException));
                return 1;
            }
            catch (WebException e)
            {
                Console.WriteLine("WebException: " + e.Message + Status(e));
                return 1;
            }
        }

        private static void Print(HttpWebResponse response)
        {
            // The response is disposed after the reader, and a failing read still disposes both.
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // A reply with no body still prints its code. A 204 shows as "204 ".
                Console.WriteLine("{0} {1}", (int)response.StatusCode, reader.ReadToEnd());
            }
        }

        private static string Status(WebException e)
        {
            // A WebException raised without any HTTP reply has a null Response, so no "(HTTP ...)"
            // part is added.
            var response = e == null ? null : e.Response as HttpWebResponse;
            return response == null ? "" : " (HTTP " + (int)response.StatusCode + ")";
        }
    }
}
