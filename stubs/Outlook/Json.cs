// Part of the Outlook stand-in (not in the Outlook object model): a small JSON reader and writer
// for the files the stand-in keeps in the mailbox folder (a mail's sidecar, the category list).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Reads JSON into Dictionary&lt;string, object&gt;, List&lt;object&gt;, string, double, bool or
    /// null, and writes those back, indented.
    /// </summary>
    internal static class Json
    {
        /// <summary>
        /// Every number comes back as a double, so an int that Write puts out as 3 is read back as
        /// the double 3, not as an int.
        /// </summary>
        public static object Parse(string text)
        {
            var position = 0;
            var value = ReadValue(text, ref position);
            SkipWhiteSpace(text, ref position);
            if (position != text.Length)
            {
                throw new FormatException("Unexpected text after the JSON value at " + position + ".");
            }

            return value;
        }

        public static string Write(object value)
        {
            var builder = new StringBuilder();
            WriteValue(builder, value, 0);
            // Write indents two spaces per level and ends with a line feed; Parse skips that white
            // space, so the output reads back.
            builder.Append('\n');
            return builder.ToString();
        }

        private static object ReadValue(string text, ref int position)
        {
            SkipWhiteSpace(text, ref position);
            if (position >= text.Length)
            {
                throw new FormatException("Unexpected end of JSON.");
            }

            var c = text[position];
            switch (c)
            {
                case '{':
                    return ReadObject(text, ref position);
                case '[':
                    return ReadArray(text, ref position);
                case '"':
                    return ReadString(text, ref position);
                case 't':
                    Expect(text, ref position, "true");
                    return true;
                case 'f':
                    Expect(text, ref position, "false");
                    return false;
                case 'n':
                    Expect(text, ref position, "null");
                    return null;
                default:
                    return ReadNumber(text, ref position);
            }
        }

        private static Dictionary<string, object> ReadObject(string text, ref int position)
        {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            position++;
            SkipWhiteSpace(text, ref position);
            if (position < text.Length && text[position] == '}')
            {
                position++;
                return result;
            }

            while (true)
            {
                SkipWhiteSpace(text, ref position);
                var key = ReadString(text, ref position);
                SkipWhiteSpace(text, ref position);
                Expect(text, ref position, ":");
                // A key that appears twice keeps the value read last, because the indexer
                // overwrites the earlier one.
                result[key] = ReadValue(text, ref position);
                SkipWhiteSpace(text, ref position);
                if (position < text.Length && text[position] == ',')
                {
                    position++;
                    continue;
                }

                Expect(text, ref position, "}");
                return result;
            }
        }

        private static List<object> ReadArray(string text, ref int position)
        {
            var result = new List<object>();
            position++;
            SkipWhiteSpace(text, ref position);
            if (position < text.Length && text[position] == ']')
            {
                position++;
                return result;
            }

            while (true)
            {
                result.Add(ReadValue(text, ref position));
                SkipWhiteSpace(text, ref position);
                if (position < text.Length && text[position] == ',')
                {
                    position++;
                    continue;
                }

                Expect(text, ref position, "]");
                return result;
            }
        }

        private static string ReadString(string text, ref int position)
        {
            Expect(text, ref position, "\"");
            var builder = new StringBuilder();
            while (position < text.Length)
            {
                var c = text[position++];
                if (c == '"')
                {
                    return builder.ToString();
                }

                if (c != '\\')
                {
                    builder.Append(c);
                    continue;
                }

                if (position >= text.Length)
                {
                    break;
                }

                var escaped = text[position++];
                switch (escaped)
                {
                    case 'b':
                        builder.Append('\b');
                        break;
                    case 'f':
                        builder.Append('\f');
                        break;
                    case 'n':
                        builder.Append('\n');
                        break;
                    case 'r':
                        builder.Append('\r');
                        break;
                    case 't':
                        builder.Append('\t');
                        break;
                    case 'u':
                        builder.Append((char)int.Parse(text.Substring(position, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        position += 4;
                        break;
                    // Any other escaped character is kept as it stands; this gives the quote,
                    // backslash and slash their own character, and it also takes escapes JSON does
                    // not define, so a backslash before x gives x.
                    default:
                        builder.Append(escaped);
                        break;
                }
            }

            throw new FormatException("Unterminated JSON string.");
        }

        private static double ReadNumber(string text, ref int position)
        {
            var start = position;
            // Takes the longest run of sign, digit, dot and exponent characters and lets
            // double.Parse judge it, so unlike JSON's grammar this admits a leading plus or
            // leading zeros: +007 reads as 7.
            while (position < text.Length && "+-0123456789.eE".IndexOf(text[position]) >= 0)
            {
                position++;
            }

            if (start == position)
            {
                throw new FormatException("Unexpected character '" + text[position] + "' in JSON at " + position + ".");
            }

            return double.Parse(text.Substring(start, position - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static void Expect(string text, ref int position, string expected)
        {
            if (string.CompareOrdinal(text, position, expected, 0, expected.Length) != 0)
            {
                throw new FormatException("Expected '" + expected + "' in JSON at " + position + ".");
            }

            position += expected.Length;
        }

        private static void SkipWhiteSpace(string text, ref int position)
        {
            // char.IsWhiteSpace admits more than JSON's space, tab, line feed and carriage return,
            // for example a no-break space.
            while (position < text.Length && char.IsWhiteSpace(text[position]))
            {
                position++;
            }
        }

        private static void WriteValue(StringBuilder builder, object value, int indent)
        {
            switch (value)
            {
                case null:
                    builder.Append("null");
                    break;
                case string text:
                    WriteString(builder, text);
                    break;
                case bool flag:
                    builder.Append(flag ? "true" : "false");
                    break;
                case int number:
                    builder.Append(number.ToString(CultureInfo.InvariantCulture));
                    break;
                case double number:
                    builder.Append(number.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case IDictionary<string, object> dictionary:
                    WriteObject(builder, dictionary, indent);
                    break;
                case IList<object> list:
                    WriteArray(builder, list, indent);
                    break;
                default:
                    throw new ArgumentException("Cannot write a " + value.GetType() + " as JSON.");
            }
        }

        private static void WriteObject(StringBuilder builder, IDictionary<string, object> dictionary, int indent)
        {
            if (dictionary.Count == 0)
            {
                builder.Append("{}");
                return;
            }

            builder.Append("{\n");
            var first = true;
            foreach (var pair in dictionary)
            {
                if (!first)
                {
                    builder.Append(",\n");
                }

                first = false;
                builder.Append(' ', (indent + 1) * 2);
                WriteString(builder, pair.Key);
                builder.Append(": ");
                WriteValue(builder, pair.Value, indent + 1);
            }

            builder.Append('\n').Append(' ', indent * 2).Append('}');
        }

        private static void WriteArray(StringBuilder builder, IList<object> list, int indent)
        {
            if (list.Count == 0)
            {
                builder.Append("[]");
                return;
            }

            builder.Append("[\n");
            for (var i = 0; i < list.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append(",\n");
                }

                builder.Append(' ', (indent + 1) * 2);
                WriteValue(builder, list[i], indent + 1);
            }

            builder.Append('\n').Append(' ', indent * 2).Append(']');
        }

        private static void WriteString(StringBuilder builder, string text)
        {
            builder.Append('"');
            foreach (var c in text)
            {
                switch (c)
                {
                    case '"':
                        builder.Append("\\\"");
                        break;
                    case '\\':
                        builder.Append("\\\\");
                        break;
                    case '\n':
                        builder.Append("\\n");
                        break;
                    case '\r':
                        builder.Append("\\r");
                        break;
                    case '\t':
                        builder.Append("\\t");
                        break;
                    default:
                        if (c < ' ')
                        {
                            builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            builder.Append(c);
                        }

                        break;
                }
            }

            builder.Append('"');
        }
    }
}
