/*
 * Turns JSON text into plain dictionaries and lists and back, then reads typed values out of those
 * dictionaries leniently. Deserialize passes the serializer's output through Normalize, so each
 * object becomes an ordinal-keyed Dictionary and each array a List<object>, which is what Object
 * and Array cast to. The typed readers all go through Value, so a null dictionary, a null key or a
 * missing key reads as null, "", false or 0 instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace GridTycoonLegacy.Core {
    /// <summary>
    /// JSON through the framework's JavaScriptSerializer: objects read as Dictionary, arrays as
    /// List, whole numbers as int or long and other numbers as decimal.
    /// </summary>
    public static class Json {
        /// <summary>
        /// A fresh serializer per call; the raised MaxJsonLength lets large documents through
        /// instead of stopping at the default length limit.
        /// </summary>
        private static JavaScriptSerializer Serializer() {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        public static object Deserialize(string json) {
            return Normalize(Serializer().DeserializeObject(json));
        }

        public static string Serialize(object value) {
            return Serializer().Serialize(value);
        }

        /// <summary>
        /// Dictionaries are tested first so they are not flattened as sequences of pairs, and
        /// strings before IEnumerable because a string is itself enumerable and would otherwise
        /// become a list of chars.
        /// </summary>
        private static object Normalize(object value) {
            var source = value as IDictionary<string, object>;
            if (source != null) {
                // Ordinal keys, so lookups are case-sensitive.
                var result = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var pair in source) result[pair.Key] = Normalize(pair.Value);
                return result;
            }
            if (value is string) return value;
            var items = value as IEnumerable;
            if (items == null) return value;
            var list = new List<object>();
            foreach (object item in items) list.Add(Normalize(item));
            return list;
        }

        public static Dictionary<string, object> Object(object value) {
            return value as Dictionary<string, object>;
        }

        public static List<object> Array(object value) {
            // A non-list, null included, gives an empty list, so callers can loop over the result
            // without a null check.
            return value as List<object> ?? new List<object>();
        }

        public static object Value(IDictionary<string, object> source, string key) {
            object value;
            return source != null && key != null && source.TryGetValue(key, out value) ? value : null;
        }

        public static string String(IDictionary<string, object> source, string key) {
            return Convert.ToString(Value(source, key), CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Only a real true or a string that bool.TryParse reads as true, such as "true" or "True",
        /// gives true; a number such as 1 reads as false.
        /// </summary>
        public static bool Bool(IDictionary<string, object> source, string key) {
            object value = Value(source, key);
            bool result;
            if (value is bool) return (bool)value;
            return value is string && bool.TryParse((string)value, out result) && result;
        }

        public static int Int(IDictionary<string, object> source, string key) {
            long value = Long(source, key);
            // A value outside the int range gives 0 and not a wrapped number, so 3000000000 reads
            // as 0.
            return value > int.MaxValue || value < int.MinValue ? 0 : (int)value;
        }

        public static long Long(IDictionary<string, object> source, string key) {
            decimal value;
            // Parsing goes through decimal, so fractions are accepted and truncated toward zero:
            // 2.7 reads as 2, "1,000" as 1000; text that does not parse, or lies outside the long
            // range, gives 0.
            return decimal.TryParse(NumberText(source, key), NumberStyles.Number, CultureInfo.InvariantCulture, out value) && value >= long.MinValue && value <= long.MaxValue ? (long)value : 0L;
        }

        /// <summary>
        /// The invariant text of a number, or of a string that holds one; anything else gives "".
        /// </summary>
        public static string NumberText(IDictionary<string, object> source, string key) {
            object value = Value(source, key);
            decimal number;
            // Numeric types are formatted with the invariant culture, so a decimal 1.5 gives "1.5"
            // under any current culture; a bool or nested object falls through to "".
            if (value is int || value is long || value is decimal || value is double) return Convert.ToString(value, CultureInfo.InvariantCulture);
            string text = value as string;
            // A string is returned trimmed, and only when it parses as a number: " 42 " gives "42"
            // and "abc" gives "".
            return text != null && decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out number) ? text.Trim() : string.Empty;
        }
    }
}
