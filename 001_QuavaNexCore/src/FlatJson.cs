/*
 * Parses a request file holding one flat JSON object into a case-insensitive string map, walking
 * the text with a single cursor passed by reference. Parse drives the braces, colons and commas,
 * while ReadString and ReadBare each consume one value and leave the cursor just past it. Any
 * deviation throws the same page-level AppException on the file field.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace QuavaNex.Core
{
    /// <summary>
    /// Reads a flat JSON request file: one object whose values are strings,
    /// numbers, booleans or null, never nested and never an array. Unknown keys
    /// are read too and left for the caller to ignore. Numbers come back in
    /// the exact text they were written in; null comes back as "".
    /// </summary>
    public static class FlatJson
    {
        public static Dictionary<string, string> Parse(string json)
        {
            // Keys are case-insensitive, and a key seen twice keeps its last value.
            var map = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            // A leading byte order mark is skipped.
            string text = json ?? "";
            int at = text.Length > 0 && text[0] == '\uFEFF' ? 1 : 0;
            SkipSpace(text, ref at);
            Take(text, ref at, '{');
            SkipSpace(text, ref at);
            // An empty object {} returns an empty map.
            if (Peek(text, at) == '}') { at++; }
            else
            {
                while (true)
                {
                    SkipSpace(text, ref at);
                    string key = ReadString(text, ref at);
                    SkipSpace(text, ref at);
                    Take(text, ref at, ':');
                    SkipSpace(text, ref at);
                    map[key] = Peek(text, at) == '"' ? ReadString(text, ref at) : ReadBare(text, ref at);
                    SkipSpace(text, ref at);
                    // The delimiter is consumed before it is checked. At the end of the text Peek
                    // gives '\0', so a missing closing brace fails as Bad.
                    char delimiter = Peek(text, at);
                    at++;
                    if (delimiter == '}') break;
                    if (delimiter != ',') throw Bad();
                }
            }
            SkipSpace(text, ref at);
            // Anything after the closing brace other than whitespace rejects the whole file.
            if (at != text.Length) throw Bad();
            return map;
        }

        static AppException Bad()
        {
            return new AppException("This is not a valid request file.", field: "file");
        }

        static char Peek(string text, int at)
        {
            // '\0' stands for end of text, so callers can compare without their own bounds checks.
            return at < text.Length ? text[at] : '\0';
        }

        static void SkipSpace(string text, ref int at)
        {
            while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
        }

        static void Take(string text, ref int at, char expected)
        {
            if (Peek(text, at) != expected) throw Bad();
            at++;
        }

        static string ReadString(string text, ref int at)
        {
            Take(text, ref at, '"');
            var builder = new StringBuilder();
            while (true)
            {
                if (at >= text.Length) throw Bad();
                char next = text[at++];
                if (next == '"') return builder.ToString();
                if (next != '\\') { builder.Append(next); continue; }
                if (at >= text.Length) throw Bad();
                char escape = text[at++];
                switch (escape)
                {
                    case '"': builder.Append('"'); break;
                    case '\\': builder.Append('\\'); break;
                    case '/': builder.Append('/'); break;
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    case 'b': builder.Append('\b'); break;
                    case 'f': builder.Append('\f'); break;
                    case 'u':
                        int code;
                        if (at + 4 > text.Length || !int.TryParse(text.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) throw Bad();
                        builder.Append((char)code);
                        at += 4;
                        break;
                    default: throw Bad();
                }
            }
        }

        static string ReadBare(string text, ref int at)
        {
            int begins = at;
            while (at < text.Length && text[at] != ',' && text[at] != '}' && !char.IsWhiteSpace(text[at])) at++;
            string token = text.Substring(begins, at - begins);
            // Null becomes "", so callers cannot tell a null value from an empty string.
            if (token == "null") return "";
            if (token == "true" || token == "false") return token;
            double number;
            // The double parse only validates; the token is returned as written, so "1.50" stays
            // "1.50" rather than becoming "1.5".
            if (token.Length == 0 || !double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) throw Bad();
            return token;
        }
    }
}
