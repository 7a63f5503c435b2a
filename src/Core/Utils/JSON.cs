using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace Core.Utils
{
    /// <summary>
    /// JSON to and from Hashtable (objects), ArrayList (arrays), string, bool and null. Whole numbers
    /// decode as int (long when too big for int), others as float, the types the readers cast to;
    /// floats and doubles always encode with a decimal point so they come back as float.
    /// </summary>
    public static class JSON
    {
        public static object JsonDecode(string json)
        {
            if (json == null)
            {
                return null;
            }

            int index = 0;
            bool success = true;
            object value = ParseValue(json, ref index, ref success);
            SkipWhitespace(json, ref index);

            // Anything but one whole value (bad syntax, trailing text) decodes as null.
            return success && index == json.Length ? value : null;
        }

        public static string JsonEncode(object value)
        {
            StringBuilder builder = new StringBuilder();
            EncodeValue(value, builder);
            return builder.ToString();
        }

        #region Decode

        private static object ParseValue(string json, ref int index, ref bool success)
        {
            SkipWhitespace(json, ref index);

            if (index >= json.Length)
            {
                success = false;
                return null;
            }

            char c = json[index];

            if (c == '{') return ParseObject(json, ref index, ref success);
            if (c == '[') return ParseArray(json, ref index, ref success);
            if (c == '"') return ParseString(json, ref index, ref success);
            if (c == '-' || char.IsDigit(c)) return ParseNumber(json, ref index, ref success);
            if (TryWord(json, ref index, "true")) return true;
            if (TryWord(json, ref index, "false")) return false;
            if (TryWord(json, ref index, "null")) return null;

            success = false;
            return null;
        }

        private static Hashtable ParseObject(string json, ref int index, ref bool success)
        {
            Hashtable table = new Hashtable();
            index++;
            SkipWhitespace(json, ref index);

            if (index < json.Length && json[index] == '}')
            {
                index++;
                return table;
            }

            while (success)
            {
                SkipWhitespace(json, ref index);
                if (index >= json.Length || json[index] != '"')
                {
                    success = false;
                    break;
                }

                string key = ParseString(json, ref index, ref success);
                SkipWhitespace(json, ref index);
                if (!success || index >= json.Length || json[index] != ':')
                {
                    success = false;
                    break;
                }

                index++;
                table[key] = ParseValue(json, ref index, ref success);
                if (!EndOfItem(json, ref index, '}', ref success))
                {
                    break;
                }
            }

            return table;
        }

        private static ArrayList ParseArray(string json, ref int index, ref bool success)
        {
            ArrayList list = new ArrayList();
            index++;
            SkipWhitespace(json, ref index);

            if (index < json.Length && json[index] == ']')
            {
                index++;
                return list;
            }

            while (success)
            {
                list.Add(ParseValue(json, ref index, ref success));
                if (!EndOfItem(json, ref index, ']', ref success))
                {
                    break;
                }
            }

            return list;
        }

        /// <summary>
        /// After an item: true on a comma (another item follows), false on the closing bracket or an error.
        /// </summary>
        private static bool EndOfItem(string json, ref int index, char close, ref bool success)
        {
            SkipWhitespace(json, ref index);

            if (success && index < json.Length && (json[index] == ',' || json[index] == close))
            {
                return json[index++] == ',';
            }

            success = false;
            return false;
        }

        private static string ParseString(string json, ref int index, ref bool success)
        {
            StringBuilder builder = new StringBuilder();
            index++;

            while (index < json.Length)
            {
                char c = json[index++];

                if (c == '"')
                {
                    return builder.ToString();
                }

                if (c != '\\')
                {
                    builder.Append(c);
                    continue;
                }

                if (index >= json.Length)
                {
                    break;
                }

                c = json[index++];
                switch (c)
                {
                    case 'b': builder.Append('\b'); break;
                    case 'f': builder.Append('\f'); break;
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    case 'u':
                        int code;
                        if (index + 4 > json.Length || !int.TryParse(json.Substring(index, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                        {
                            success = false;
                            return null;
                        }
                        builder.Append((char)code);
                        index += 4;
                        break;
                    default: builder.Append(c); break;
                }
            }

            success = false;
            return null;
        }

        private static object ParseNumber(string json, ref int index, ref bool success)
        {
            int start = index;
            while (index < json.Length && "+-0123456789.eE".IndexOf(json[index]) >= 0)
            {
                index++;
            }

            string number = json.Substring(start, index - start);

            int intValue;
            long longValue;
            float floatValue;
            if (number.IndexOfAny(new char[] { '.', 'e', 'E' }) < 0)
            {
                if (int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue)) return intValue;
                if (long.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out longValue)) return longValue;
            }

            if (float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out floatValue))
            {
                return floatValue;
            }

            success = false;
            return null;
        }

        private static bool TryWord(string json, ref int index, string word)
        {
            if (string.CompareOrdinal(json, index, word, 0, word.Length) == 0)
            {
                index += word.Length;
                return true;
            }

            return false;
        }

        private static void SkipWhitespace(string json, ref int index)
        {
            while (index < json.Length && char.IsWhiteSpace(json[index]))
            {
                index++;
            }
        }

        #endregion

        #region Encode

        private static void EncodeValue(object value, StringBuilder builder)
        {
            if (value == null)
            {
                builder.Append("null");
            }
            else if (value is string || value is char)
            {
                EncodeString(value.ToString(), builder);
            }
            else if (value is bool)
            {
                builder.Append((bool)value ? "true" : "false");
            }
            else if (value is IDictionary)
            {
                builder.Append('{');
                bool first = true;
                foreach (DictionaryEntry entry in (IDictionary)value)
                {
                    if (!first) builder.Append(',');
                    first = false;
                    EncodeString(entry.Key.ToString(), builder);
                    builder.Append(':');
                    EncodeValue(entry.Value, builder);
                }
                builder.Append('}');
            }
            else if (value is IEnumerable)
            {
                builder.Append('[');
                bool first = true;
                foreach (object item in (IEnumerable)value)
                {
                    if (!first) builder.Append(',');
                    first = false;
                    EncodeValue(item, builder);
                }
                builder.Append(']');
            }
            else if (value is float || value is double || value is decimal)
            {
                double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                // NaN and infinities have no JSON form.
                if (double.IsNaN(number) || double.IsInfinity(number)) text = "null";
                else if (text.IndexOfAny(new char[] { '.', 'E' }) < 0) text += ".0";
                builder.Append(text);
            }
            else if (value is Enum)
            {
                builder.Append(Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture));
            }
            else if (value is IConvertible)
            {
                builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            else
            {
                EncodeString(value.ToString(), builder);
            }
        }

        private static void EncodeString(string text, StringBuilder builder)
        {
            builder.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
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

        #endregion
    }
}
