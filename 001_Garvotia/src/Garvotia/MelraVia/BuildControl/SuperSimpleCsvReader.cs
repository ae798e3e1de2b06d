/*
 * Splits character input into rows of fields one character at a time, with curr always holding the
 * next unread character and '\0' standing for end of input. Fields end at ';', rows end at '\r'
 * with an optional following '\n', and double quotes group text so that ';' and '\r' inside them
 * stay in the field.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Garvotia.MelraVia.BuildControl
{
    class SuperSimpleCsvReader
    {
        /// <summary>
        /// Reads the first character, so ReadLine can test curr straight away.
        /// </summary>
        public SuperSimpleCsvReader(StreamReader reader)
        {
            this.reader = reader;
            ReadNext();
        }

        char ReadNext()
        {
            if (reader.Read(buff, 0, 1) != 1)
                buff[0] = '\0';
            return curr = buff[0];
        }

        /// <summary>
        /// Returns null only when input is exhausted before a row starts. Example: "a;b;\r\nc"
        /// gives [a, b], then [c], then null; a ';' just before the line end adds no empty last
        /// field.
        /// </summary>
        public List<string> ReadLine()
        {
            if (curr == '\0')
                return null;

            List<string> row = new List<string>();

            for (; ;)
            {
                switch (curr)
                {
                    case ',':
                        ReadNext();
                        break;

                    case '\0':
                        return row;

                    case '\r':
                        ReadNext();
                        if (curr == '\n')
                        {
                            ReadNext();
                        }
                        return row;

                    default:
                        row.Add(ReadField());
                        break;
                }
            }
        }

        string ReadField()
        {
            sb.Clear();
            bool inQuote = false;

            for (; ; )
            {
                switch (curr)
                {
                    // In "x""y" the first quote opens, the doubled quote adds one '"', and the
                    // last quote closes, giving x"y; outside quotes a doubled quote adds nothing.
                    case '"':
                        ReadNext();
                        if (curr == '"')
                        {
                            if (inQuote)
                            {
                                // Escaped quote
                                sb.Append(curr);
                            }
                            ReadNext();
                        }
                        else
                        {
                            // Toggle quote state
                            inQuote = !inQuote;
                        }
                        continue;

                    case ';':
                        if (inQuote)
                            break;
                        ReadNext();
                        return sb.ToString();

                    case '\r':
                        if (inQuote)
                            break;
                        return sb.ToString();

                    case '\0':
                        return sb.ToString();

                }
                sb.Append(curr);
                ReadNext();
            }
        }

        StreamReader reader;
        char curr;
        char[] buff = new char[1];
        StringBuilder sb = new StringBuilder();
    }
}
