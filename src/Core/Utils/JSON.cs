/*
 * Decoding parses with System.Text.Json and walks the element tree recursively, building a fresh
 * Hashtable, ArrayList or scalar at each level. Encoding walks the object graph recursively and
 * appends to one StringBuilder, choosing the form by type tests whose order matters.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Json;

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
            // Anything but one whole value (bad syntax, trailing text) decodes as null.
            try
            {
                // A null input parses as the literal null and yields null instead of throwing; the
                // document is disposed after Decode has copied every value out.
                using (JsonDocument document = JsonDocument.Parse(json ?? "null"))
                {
                    return Decode(document.RootElement);
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static string JsonEncode(object value)
        {
            StringBuilder builder = new StringBuilder();
            EncodeValue(value, builder);
            return builder.ToString();
        }

        #region Decode

        private static object Decode(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    Hashtable table = new Hashtable();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        // Assigning by index means a key repeated in one object keeps its last
                        // value rather than throwing.
                        table[property.Name] = Decode(property.Value);
                    }
                    return table;
                case JsonValueKind.Array:
                    ArrayList list = new ArrayList();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        list.Add(Decode(item));
                    }
                    return list;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    int intValue;
                    long longValue;
                    // The first type that fits wins: 5 gives int 5, 3000000000 gives long, and 2.0
                    // or 2.5 give float because the integer readers reject a decimal point.
                    if (element.TryGetInt32(out intValue)) return intValue;
                    if (element.TryGetInt64(out longValue)) return longValue;
                    return element.GetSingle();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                // Null and any other kind decode as null.
                default:
                    return null;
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
                // A char is written as a one-character string.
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
                // Example: 3f prints as "3" and gains ".0", giving 3.0; 1E+20 already has an E and
                // is kept.
                double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                // NaN and infinities have no JSON form.
                if (double.IsNaN(number) || double.IsInfinity(number)) text = "null";
                else if (text.IndexOfAny(new char[] { '.', 'E' }) < 0) text += ".0";
                builder.Append(text);
            }
            else if (value is Enum)
            {
                // An enum is written as its number, not its name.
                builder.Append(Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture));
            }
            else if (value is IConvertible)
            {
                // Integers and other convertible values print in invariant culture without quotes,
                // e.g. 42 as 42.
                builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            else
            {
                // Anything else is written as the quoted text of its ToString.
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
