/*
 * The JSON layer of the browser link's API and the cloud link. Parse turns text into plain values:
 * objects become Dictionary<string, object>, arrays List<object>, numbers long (or double when they
 * have a fraction or exponent), and strings, bools and null stay as they are. Malformed text throws
 * AppException. Write does the reverse. The readers (Text, Long, Bool, Object, List) take whatever
 * came out of Parse and never throw: a missing or mistyped value gives an empty answer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace QuavaNex.Core
{
    /// <summary>
    /// Reads and writes JSON as dictionaries, lists and plain values.
    /// </summary>
    public static class Json
    {
        /// <summary>Any JSON value; malformed text throws AppException.</summary>
        public static object Parse(string text)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(text ?? ""))
                {
                    return Value(document.RootElement);
                }
            }
            catch (JsonException)
            {
                throw new AppException("The data sent could not be read.", null, ErrorKind.Invalid);
            }
        }

        /// <summary>A JSON object; anything else, or malformed text, throws AppException.</summary>
        public static Dictionary<string, object> ParseObject(string text)
        {
            Dictionary<string, object> value = Parse(text) as Dictionary<string, object>;
            if (value == null) throw new AppException("The data sent could not be read.", null, ErrorKind.Invalid);
            return value;
        }

        /// <summary>
        /// An object from alternating keys and values: Obj("name", "Dolo", "qty", 2).
        /// </summary>
        public static Dictionary<string, object> Obj(params object[] keysAndValues)
        {
            Dictionary<string, object> value = new Dictionary<string, object>();
            for (int i = 0; i + 1 < keysAndValues.Length; i += 2) value[(string)keysAndValues[i]] = keysAndValues[i + 1];
            return value;
        }

        /// <summary>
        /// Compact JSON for dictionaries, lists and other sequences, strings, numbers, bools and
        /// null; any other value is written as its text.
        /// </summary>
        public static string Write(object value)
        {
            StringBuilder text = new StringBuilder();
            Write(text, value);
            return text.ToString();
        }

        /// <summary>
        /// The value as text: "" when missing, null or o is not an object; numbers and bools as
        /// their JSON text.
        /// </summary>
        public static string Text(object o, string key)
        {
            object value = Get(o, key);
            if (value == null) return "";
            if (value is string s) return s;
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return Write(value);
        }

        /// <summary>The value as a whole number (a number or numeric text), or the fallback.</summary>
        public static long Long(object o, string key, long fallback = 0)
        {
            object value = Get(o, key);
            if (value is long l) return l;
            if (value is int i) return i;
            if (value is double d && !double.IsNaN(d) && Math.Abs(d) < 9e18) return (long)Math.Round(d);
            long parsed;
            if (value is string s && long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return parsed;
            return fallback;
        }

        /// <summary>True only for a JSON true.</summary>
        public static bool Bool(object o, string key)
        {
            return Get(o, key) is bool b && b;
        }

        /// <summary>The nested object, or null.</summary>
        public static Dictionary<string, object> Object(object o, string key)
        {
            return Get(o, key) as Dictionary<string, object>;
        }

        /// <summary>The array's items, or none when there is no array.</summary>
        public static IEnumerable<object> List(object o, string key)
        {
            return Get(o, key) as List<object> ?? new List<object>();
        }

        private static object Get(object o, string key)
        {
            object value;
            return o is Dictionary<string, object> map && map.TryGetValue(key, out value) ? value : null;
        }

        private static object Value(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    Dictionary<string, object> map = new Dictionary<string, object>();
                    foreach (JsonProperty property in element.EnumerateObject()) map[property.Name] = Value(property.Value);
                    return map;
                case JsonValueKind.Array:
                    List<object> list = new List<object>();
                    foreach (JsonElement item in element.EnumerateArray()) list.Add(Value(item));
                    return list;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    long whole;
                    return element.TryGetInt64(out whole) ? whole : (object)element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }

        private static void Write(StringBuilder text, object value)
        {
            switch (value)
            {
                case null:
                    text.Append("null");
                    break;
                case string s:
                    Quote(text, s);
                    break;
                case bool b:
                    text.Append(b ? "true" : "false");
                    break;
                case double d:
                    text.Append(double.IsFinite(d) ? d.ToString("R", CultureInfo.InvariantCulture) : "null");
                    break;
                case float f:
                    text.Append(float.IsFinite(f) ? ((double)f).ToString("R", CultureInfo.InvariantCulture) : "null");
                    break;
                case long _: case int _: case short _: case byte _: case decimal _: case ulong _: case uint _:
                    text.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
                    break;
                case IDictionary map:
                    text.Append('{');
                    bool first = true;
                    foreach (DictionaryEntry entry in map)
                    {
                        if (!first) text.Append(',');
                        first = false;
                        Quote(text, Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                        text.Append(':');
                        Write(text, entry.Value);
                    }
                    text.Append('}');
                    break;
                case IEnumerable items:
                    text.Append('[');
                    bool firstItem = true;
                    foreach (object item in items)
                    {
                        if (!firstItem) text.Append(',');
                        firstItem = false;
                        Write(text, item);
                    }
                    text.Append(']');
                    break;
                default:
                    Quote(text, Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }
        }

        private static void Quote(StringBuilder text, string s)
        {
            text.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                            text.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else text.Append(c);
                        break;
                }
            }
            text.Append('"');
        }
    }
}
