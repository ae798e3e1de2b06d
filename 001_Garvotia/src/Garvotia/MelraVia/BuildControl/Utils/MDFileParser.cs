/*
 * Reads a text file and collects named string properties from the lines that begin with "$NM$:",
 * each of which holds one or more name = "value" pairs. LoadFile reads the whole file and passes
 * the text to Parse. Parse walks the file line by line and hands each such keyword line to
 * ExtractParameters. ExtractParameters scans the line with a single position index, calling
 * SkipBlanks between tokens, and stores each pair in the dictionary. The first malformed line
 * stops parsing with false and a message giving the line text and the column.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Garvotia.MelraVia.BuildControl.Utils
{
    internal static class MDFileParser
    {
        /// <summary>
        /// The prefix match is case-sensitive, and scanning of a matching line begins just after
        /// it.
        /// </summary>
        const string NMKeyWord = "$NM$:";

        public static bool LoadFile(string fileName, out Dictionary<string, string> properties, out string errMsg)
        {
            // A file read failure surfaces as an exception, not through errMsg.
            var t = File.ReadAllText(fileName);
            // Keys compare case-insensitively, so "Name" and "NAME" are the same property.
            properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return Parse(properties, t, out errMsg);
        }

        private static bool Parse(Dictionary<string, string> properties, string text, out string errMsg)
        {
            // Splitting on '\n' and then trimming a trailing '\r' handles both LF and CRLF line
            // endings.
            string[] lines = text.Split('\n');
            var sb = new StringBuilder();
            int index = 0;
            while (index < lines.Length)
            {
                var line = lines[index];

                if (line.EndsWith("\r"))
                    line = line.Substring(0, line.Length - 1);

                if (!line.StartsWith(NMKeyWord))
                {
                    sb.Append(line);
                    sb.Append(Environment.NewLine);
                    index++;
                    continue;
                }

                index++;

                // Properties stored before a failing line remain in the dictionary even though
                // false is returned.
                bool result = ExtractParameters(properties, line, NMKeyWord.Length, out errMsg);

                if (!result)
                    return false;
            }

            errMsg = null;
            return true;
        }

        private static bool ExtractParameters(Dictionary<string, string> properties, string line, int pos, out string errMsg)
        {
            errMsg = null;

            // Each pass reads one pair, so a line such as `a="1" b="2"` yields two properties.
            while (true)
            {
                SkipBlanks(ref pos, line);

                if (pos == line.Length)
                    break;

                // A '#' where a name is expected treats the rest of the line as a comment.
                if (line[pos] == '#')
                    return true;

                // extract property name
                int posStart = pos;
                while (pos < line.Length &&
                       ((char.IsLetterOrDigit(line[pos]) || (line[pos] == '_'))))
                    pos++;

                if (pos == posStart)
                {
                    errMsg = string.Format("Property name error, {0}:{1}", line, pos);
                    return false;
                }

                string name = line.Substring(posStart, pos - posStart);

                SkipBlanks(ref pos, line);

                if (pos == line.Length)
                {
                    errMsg = string.Format("Line error, {0}:{1}", line, pos);
                    return false;
                }

                // assigment
                if (line[pos] != '=')
                {
                    errMsg = string.Format("Property assignment error, {0}:{1}", line, pos);
                    return false;
                }

                pos++;

                SkipBlanks(ref pos, line);

                if (pos == line.Length)
                {
                    errMsg = string.Format("Line error (2), {0}:{1}", line, pos);
                    return false;
                }

                // A quote that is the last character cannot be closed, so it is rejected here.
                if (pos >= line.Length - 1 ||
                    line[pos] != '\"')
                {
                    errMsg = string.Format("Property value error, {0}:{1}", line, pos);
                    return false;
                }

                pos++;

                // extract value

                var chs = new List<char>();

                while (true)
                {
                    if (pos == line.Length)
                    {
                        errMsg = string.Format("Property value error, {0}:{1}", line, pos);
                        return false;
                    }

                    var ch = line[pos++];

                    if (ch == '\"')
                        break;

                    // '%' takes the next character literally, so "x%"y" gives x"y. This does not
                    // apply when that next character is the line's last. For example, in `v="a%"`
                    // the '%' is kept and the quote closes the value as a%.
                    if (ch == '%' &&
                        pos + 1 < line.Length)
                    {
                        ch = line[pos++];
                        chs.Add(ch);
                        continue;
                    }

                    chs.Add(ch);
                }

                // A repeated name overwrites the earlier value.
                properties[name] = new string(chs.ToArray());
            }

            return true;
        }

        private static void SkipBlanks(ref int pos, string line)
        {
            while (pos < line.Length &&
                  char.IsWhiteSpace(line[pos]))
                pos++;
        }
    }
}
