/*
 * Extension helpers used for parsing. One is a Contains that takes a predicate. The other splits
 * an HTTP header value at separator characters but keeps quoted sections whole. The splitter is a
 * lazy iterator, so the string is scanned only as the result is enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DRAVEVIO.Robotics.Paint.Net.Http
{
    public static class Ext
    {
        /// <summary>
        /// Returns true at the first item the predicate accepts and stops there; an empty sequence
        /// gives false.
        /// </summary>
        internal static bool Contains<T>(this IEnumerable<T> source, System.Func<T, bool> comparer)
        {
            foreach ( T item in source )
            {
                if (comparer(item))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Quote marks and backslashes are kept in the output, and a quote that follows a backslash
        /// does not toggle the quoted state. Example: a,"b,c",d split on ',' yields a, "b,c" and d.
        /// A leading separator yields an empty first item, but a trailing separator adds no empty
        /// last item.
        /// </summary>
        internal static IEnumerable<string> SplitHeaderValue(this string value, params char[] separators)
        {
            string separatorString = new string(separators);

            var length = value.Length;
            var buffer = new StringBuilder(32);
            var escaped = false;
            var inQuotes = false;
            for (var i = 0; i < length; i++)
            {
                var c = value[i];
                if (c == '\"')
                {
                    if (escaped)
                        escaped = !escaped;
                    else
                        inQuotes = !inQuotes;
                }
                else if (c == '\\')
                {
                    if (i < length - 1 && value[i + 1] == '\"')
                        escaped = true;
                }
                else if (separatorString.Contains(c) && !inQuotes)
                {
                    yield return buffer.ToString();
                    // Clears the buffer for the next segment; the separator itself is never copied
                    // into any segment.
                    buffer.Length = 0;
                    continue;
                }

                buffer.Append(c);
            }

            if (buffer.Length > 0)
            {
                yield return buffer.ToString();
            }
        }
    }
}
