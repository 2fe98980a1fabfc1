using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DefinitelyNotCheats.Core
{
    /// <summary>key=value;key=value, with ';', '=' and '\' escaped by a backslash.</summary>
    public static class Args
    {
        /// <summary>
        /// Keys are sorted ordinally, so equal dictionaries always encode to the same string, which
        /// History relies on to spot repeats. A null value becomes "", and a null or empty
        /// dictionary becomes "".
        /// </summary>
        public static string Encode(Dictionary<string, string> d)
        {
            if (d == null || d.Count == 0) return "";
            var sb = new StringBuilder();
            var keys = new List<string>(d.Keys);
            keys.Sort(StringComparer.Ordinal);
            foreach (var k in keys)
            {
                if (sb.Length > 0) sb.Append(';');
                Esc(sb, k); sb.Append('='); Esc(sb, d[k] ?? "");
            }
            return sb.ToString();
        }

        /// <summary>
        /// After the first '=', any further '=' belongs to the value. A duplicate key keeps its
        /// last value. A trailing lone backslash is kept as a literal. For example, "a=1;b" gives
        /// a="1" and b="".
        /// </summary>
        public static Dictionary<string, string> Decode(string s)
        {
            var d = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(s)) return d;
            var key = new StringBuilder(); var val = new StringBuilder();
            bool inVal = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    (inVal ? val : key).Append(s[++i]);
                    continue;
                }
                if (c == '=' && !inVal) { inVal = true; continue; }
                if (c == ';')
                {
                    d[key.ToString()] = val.ToString();
                    key.Clear(); val.Clear(); inVal = false;
                    continue;
                }
                (inVal ? val : key).Append(c);
            }
            // Stores the final pair when it has no trailing ';'. A lone trailing ';' adds no empty
            // entry.
            if (key.Length > 0 || inVal) d[key.ToString()] = val.ToString();
            return d;
        }

        private static void Esc(StringBuilder sb, string s)
        {
            foreach (char c in s)
            {
                if (c == ';' || c == '=' || c == '\\') sb.Append('\\');
                sb.Append(c);
            }
        }

        public static string Get(this Dictionary<string, string> d, string k, string def = null)
            => d != null && d.TryGetValue(k, out var v) ? v : def;

        /// <summary>
        /// int parsing follows the current culture, while floats use the invariant culture so that
        /// "1.5" parses anywhere.
        /// </summary>
        public static int GetInt(this Dictionary<string, string> d, string k, int def = 0)
            => int.TryParse(Get(d, k), out var v) ? v : def;

        public static float GetFloat(this Dictionary<string, string> d, string k, float def = 0f)
            => float.TryParse(Get(d, k), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def;
    }
}
