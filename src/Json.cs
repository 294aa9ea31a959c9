/*
 * Reads JSON replies into dictionaries through JavaScriptSerializer. Every accessor takes a
 * possibly null object and returns null (or false) when the key is missing or of another type,
 * so callers can chain lookups without checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Timeroverlay
{
    static class Json
    {
        /// <summary>The top-level JSON object, or null for anything else or invalid text.</summary>
        public static Dictionary<string, object> Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            try
            {
                return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text) as Dictionary<string, object>;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Same as Parse; reads a reply body.</summary>
        public static Dictionary<string, object> Obj(string body) { return Parse(body); }

        public static Dictionary<string, object> Obj(Dictionary<string, object> o, string key)
        {
            return Value(o, key) as Dictionary<string, object>;
        }

        public static string Str(Dictionary<string, object> o, string key)
        {
            return Value(o, key) as string;
        }

        public static double? Num(Dictionary<string, object> o, string key)
        {
            object v = Value(o, key);
            if (v == null || v is string || v is bool) return null;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return null; }
        }

        public static bool Bool(Dictionary<string, object> o, string key)
        {
            return Value(o, key) as bool? ?? false;
        }

        public static object[] Arr(Dictionary<string, object> o, string key)
        {
            return Value(o, key) as object[];
        }

        private static object Value(Dictionary<string, object> o, string key)
        {
            object v;
            return o != null && key != null && o.TryGetValue(key, out v) ? v : null;
        }
    }
}
