/*
 * Converts JSON text to nested Hashtable, ArrayList, double, string, bool and null values, and
 * writes such values back out as compact JSON. ToObject runs a recursive-descent parser,
 * ParseValue, which moves one shared index through the text with help from SkipSpace, Expect,
 * ParseWord and ParseString. Any parse failure becomes a null result. ToJSON walks a value with
 * WriteValue, which recurses into dictionaries and sequences and quotes text with WriteString.
 * Both directions use the invariant culture, and the class keeps no state, so every caller shares
 * the one object from Instance.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace JSONAdaptor
{
    /*
     * Turns JSON text into Hashtable, ArrayList, double, string, bool and null, and those back into JSON text.
     */
    class JSONFormatter
    {
        /// <summary>
        /// Created once when the type is initialised; because every helper below is static and
        /// stateless, callers can share this one object freely.
        /// </summary>
        private static readonly JSONFormatter instance = new JSONFormatter();

        public static JSONFormatter Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Parses the JSON text, null if the text is empty or not JSON
        /// </summary>
        public object ToObject(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            // Any exception from the parser is swallowed and becomes null below, such as a
            // FormatException or an index past the end of truncated text like {"a":.
            try
            {
                int index = 0;
                object value = ParseValue(json, ref index);
                // Only whitespace may follow the value: "{} " parses, but "{} x" leaves the index
                // short of the length and yields null.
                SkipSpace(json, ref index);
                if (index == json.Length)
                {
                    return value;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        public string ToJSON(object value)
        {
            StringBuilder builder = new StringBuilder();
            WriteValue(builder, value);
            return builder.ToString();
        }

        private static void SkipSpace(string json, ref int index)
        {
            while (index < json.Length && char.IsWhiteSpace(json[index]))
            {
                index++;
            }
        }

        private static object ParseValue(string json, ref int index)
        {
            SkipSpace(json, ref index);
            // Whitespace-only or exhausted text fails here with an index out of range, which
            // ToObject reports as null.
            char c = json[index];
            if (c == '{')
            {
                Hashtable table = new Hashtable();
                index++;
                SkipSpace(json, ref index);
                if (json[index] == '}')
                {
                    index++;
                    return table;
                }
                while (true)
                {
                    SkipSpace(json, ref index);
                    if (json[index] != '"')
                    {
                        throw new FormatException("Expected a key at " + index);
                    }
                    string key = ParseString(json, ref index);
                    SkipSpace(json, ref index);
                    Expect(json, ref index, ':');
                    // A repeated key overwrites the earlier value, so {"a":1,"a":2} leaves a
                    // mapped to 2.0.
                    table[key] = ParseValue(json, ref index);
                    SkipSpace(json, ref index);
                    if (json[index] == '}')
                    {
                        index++;
                        return table;
                    }
                    Expect(json, ref index, ',');
                }
            }
            if (c == '[')
            {
                ArrayList list = new ArrayList();
                index++;
                SkipSpace(json, ref index);
                if (json[index] == ']')
                {
                    index++;
                    return list;
                }
                while (true)
                {
                    list.Add(ParseValue(json, ref index));
                    SkipSpace(json, ref index);
                    if (json[index] == ']')
                    {
                        index++;
                        return list;
                    }
                    Expect(json, ref index, ',');
                }
            }
            if (c == '"')
            {
                return ParseString(json, ref index);
            }
            // The literal words are matched ordinally and case-sensitively, so True or NULL fall
            // through to the number scan and fail there.
            if (ParseWord(json, ref index, "true"))
            {
                return true;
            }
            if (ParseWord(json, ref index, "false"))
            {
                return false;
            }
            if (ParseWord(json, ref index, "null"))
            {
                return null;
            }
            // Anything else is read as a number: the run of sign, digit, point and exponent
            // characters goes to double.Parse, so 3 becomes 3.0 and 1e3 becomes 1000.0. An empty
            // run, or a malformed one such as 1-2, throws FormatException.
            int start = index;
            while (index < json.Length && "+-0123456789.eE".IndexOf(json[index]) >= 0)
            {
                index++;
            }
            return double.Parse(json.Substring(start, index - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Requires a separator at the index and steps past it; a mismatch throws with the
        /// offending index in the message.
        /// </summary>
        private static void Expect(string json, ref int index, char c)
        {
            if (json[index] != c)
            {
                throw new FormatException("Expected '" + c + "' at " + index);
            }
            index++;
        }

        private static bool ParseWord(string json, ref int index, string word)
        {
            if (string.CompareOrdinal(json, index, word, 0, word.Length) == 0)
            {
                index += word.Length;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called with the index on the opening quote, which the first increment skips; it returns
        /// with the index just past the closing quote, and an unterminated string runs off the end
        /// and throws.
        /// </summary>
        private static string ParseString(string json, ref int index)
        {
            StringBuilder builder = new StringBuilder();
            index++;
            while (json[index] != '"')
            {
                char c = json[index++];
                if (c == '\\')
                {
                    // An escape not listed below keeps the escaped character itself, which covers
                    // \", \\ and \/.
                    c = json[index++];
                    switch (c)
                    {
                        case 'b': c = '\b'; break;
                        case 'f': c = '\f'; break;
                        case 'n': c = '\n'; break;
                        case 'r': c = '\r'; break;
                        case 't': c = '\t'; break;
                        case 'u':
                            c = (char)int.Parse(json.Substring(index, 4), NumberStyles.HexNumber);
                            index += 4;
                            break;
                    }
                }
                builder.Append(c);
            }
            index++;
            return builder.ToString();
        }

        /// <summary>
        /// The order of the type tests matters. String is checked before IEnumerable because a
        /// string enumerates its characters. IDictionary is checked before IEnumerable because
        /// dictionaries are enumerable too and would otherwise be written as arrays of entries.
        /// </summary>
        private static void WriteValue(StringBuilder builder, object value)
        {
            if (value == null)
            {
                builder.Append("null");
            }
            else if (value is string)
            {
                WriteString(builder, (string)value);
            }
            else if (value is bool)
            {
                builder.Append((bool)value ? "true" : "false");
            }
            else if (value is IDictionary)
            {
                IDictionary table = (IDictionary)value;
                builder.Append('{');
                bool first = true;
                foreach (DictionaryEntry entry in table)
                {
                    if (!first)
                    {
                        builder.Append(',');
                    }
                    first = false;
                    // Keys are turned into text with ToString and quoted, so non-string keys still
                    // give valid JSON object names.
                    WriteString(builder, entry.Key.ToString());
                    builder.Append(':');
                    WriteValue(builder, entry.Value);
                }
                builder.Append('}');
            }
            else if (value is IEnumerable)
            {
                builder.Append('[');
                bool first = true;
                foreach (object item in (IEnumerable)value)
                {
                    if (!first)
                    {
                        builder.Append(',');
                    }
                    first = false;
                    WriteValue(builder, item);
                }
                builder.Append(']');
            }
            else if (value is double)
            {
                // The round-trip format keeps every significant digit, so 12.5 is written as 12.5
                // and reads back as the same double.
                builder.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
            }
            else if (value is IFormattable && (value.GetType().IsPrimitive || value is decimal))
            {
                builder.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
            }
            else
            {
                WriteString(builder, value.ToString());
            }
        }

        private static void WriteString(StringBuilder builder, string value)
        {
            builder.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (c < ' ')
                        {
                            builder.Append("\\u").Append(((int)c).ToString("x4"));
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
