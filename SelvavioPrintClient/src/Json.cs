/*
 * Lenient readers over JavaScriptSerializer's untyped output, where objects arrive as
 * Dictionary<string, object>, arrays as enumerables, and scalars as boxed values. Each helper
 * returns an empty value or a fallback instead of throwing on missing or malformed input. Object
 * also parses JSON text, so a field sent as a nested object or as a JSON string reads the same.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Selvavio.PrintClient
{
    public static class Json
    {
        /// <summary>
        /// Shared serializer with a 64 MiB cap on JSON length, used both for the config file and
        /// for server data.
        /// </summary>
        public static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        public static Dictionary<string, object> Object(object value)
        {
            var direct = value as Dictionary<string, object>;
            if (direct != null) return direct;
            var text = value as string;
            if (!String.IsNullOrWhiteSpace(text))
            {
                // Invalid JSON (ArgumentException) and JSON that is an array or a scalar both
                // yield an empty dictionary.
                try { return Serializer.DeserializeObject(text) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
                catch (ArgumentException) { }
            }
            return new Dictionary<string, object>();
        }

        public static object Get(Dictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) ? value : null;
        }

        public static string Text(object value)
        {
            // Invariant culture keeps number formatting independent of the Windows locale.
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int Number(object value, int fallback)
        {
            int parsed;
            // "12" gives 12; "1.5", "", or a value beyond Int32 give the fallback.
            return Int32.TryParse(Text(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        public static IEnumerable<object> Items(object value)
        {
            var enumerable = value as IEnumerable;
            // Strings and dictionaries are enumerable but are excluded, so a string is not split
            // into characters and an object is not split into key-value pairs.
            if (enumerable == null || value is string || value is Dictionary<string, object>) yield break;
            foreach (var item in enumerable) yield return item;
        }

        public static string Encode(object value)
        {
            return Serializer.Serialize(value);
        }
    }
}
