/*
 * Converts between JSON text and plain .NET values: objects become Dictionary<string, object>,
 * arrays become List<object>, and numbers the narrowest of int, long or double. Parse is a
 * recursive-descent reader that threads one index by ref through Value and Text and rejects
 * trailing text. Write walks the same shapes back out. Str, Num and Bool read one typed key and
 * fall back to a default when the object is null, the key is absent or its type differs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace IxdeVio
{
    // 极简 JSON: 对象 = Dictionary<string, object>, 数组 = List<object>,
    // 其余为 string / int / long / double / bool / null.
    public static class JsonMini
    {
        public static string Write(object v)
        {
            var sb = new StringBuilder();
            Put(sb, v);
            return sb.ToString();
        }

        static void Put(StringBuilder sb, object v)
        {
            // Checks run in order. Any type not listed, such as float or decimal, falls through to
            // a quoted string of its ToString.
            if (v == null) sb.Append("null");
            else if (v is bool) sb.Append((bool)v ? "true" : "false");
            else if (v is double) sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture));
            else if (v is int || v is long) sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
            else if (v is Dictionary<string, object>)
            {
                sb.Append('{');
                bool first = true;
                // Keys are written in the dictionary's enumeration order.
                foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    PutStr(sb, kv.Key);
                    sb.Append(':');
                    Put(sb, kv.Value);
                }
                sb.Append('}');
            }
            else if (v is List<object>)
            {
                sb.Append('[');
                List<object> a = (List<object>)v;
                for (int i = 0; i < a.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Put(sb, a[i]);
                }
                sb.Append(']');
            }
            else PutStr(sb, v.ToString());
        }

        // 非 ASCII 一律 \uXXXX, 控制台编码不对也不会乱码
        static void PutStr(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 0x20 || c > 0x7e) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        public static object Parse(string s)
        {
            int i = 0;
            object v = Value(s, ref i);
            Ws(s, ref i);
            // Only whitespace may follow the value. Example: "[1] x" stops after the array at
            // index 3, skips the space, and fails at index 4.
            if (i < s.Length) throw Bad(s, i);
            return v;
        }

        static Exception Bad(string s, int i)
        {
            // The message holds the index and the offending character, or "(end)" past the last
            // one.
            return new FormatException("bad JSON at " + i + (i < s.Length ? " ('" + s[i] + "')" : " (end)"));
        }

        static void Ws(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            // Empty or all-whitespace input fails here.
            if (i >= s.Length) throw Bad(s, i);
            char c = s[i];
            if (c == '{')
            {
                var o = new Dictionary<string, object>();
                i++;
                Ws(s, ref i);
                // Shortcut for an empty object. Otherwise a quoted key must come next, so a
                // trailing comma as in {"a":1,} fails when '}' is found where the key should be.
                if (i < s.Length && s[i] == '}') { i++; return o; }
                while (true)
                {
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw Bad(s, i);
                    string k = Text(s, ref i);
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw Bad(s, i);
                    i++;
                    // A duplicate key overwrites the earlier value.
                    o[k] = Value(s, ref i);
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return o; }
                    throw Bad(s, i);
                }
            }
            if (c == '[')
            {
                var a = new List<object>();
                i++;
                Ws(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return a; }
                while (true)
                {
                    a.Add(Value(s, ref i));
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return a; }
                    throw Bad(s, i);
                }
            }
            if (c == '"') return Text(s, ref i);
            // Literals are matched by exact ordinal comparison of their letters.
            if (string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            string num = s.Substring(st, i - st);
            int n32;
            long n64;
            double d;
            // Tried as int, then long, then double: 7 gives int, 3000000000 gives long, 1.5 gives
            // double. This is why Num accepts all three boxed types.
            if (int.TryParse(num, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n32)) return n32;
            if (long.TryParse(num, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n64)) return n64;
            if (double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            // A run none of them accept, or an empty run caused by an unexpected character, fails
            // at its start.
            throw Bad(s, st);
        }

        static string Text(string s, ref int i)
        {
            var sb = new StringBuilder();
            // Skips the opening quote, which the caller has already checked.
            i++;
            while (true)
            {
                if (i >= s.Length) throw Bad(s, i);
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw Bad(s, i);
                char e = s[i++];
                if (e == 'n') sb.Append('\n');
                else if (e == 'r') sb.Append('\r');
                else if (e == 't') sb.Append('\t');
                else if (e == 'b') sb.Append('\b');
                else if (e == 'f') sb.Append('\f');
                else if (e == 'u' && i + 4 <= s.Length)
                {
                    // Exactly four hex digits become one UTF-16 unit. With fewer than four left,
                    // the branch is skipped and the error branch below throws.
                    sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    i += 4;
                }
                else if (e == '"' || e == '\\' || e == '/') sb.Append(e);
                else throw Bad(s, i - 1);
            }
        }

        public static Dictionary<string, object> AsObj(object v)
        {
            // Returns null for null or non-object input instead of throwing.
            return v as Dictionary<string, object>;
        }

        public static string Str(Dictionary<string, object> o, string key, string def)
        {
            object v;
            return o != null && o.TryGetValue(key, out v) && v is string ? (string)v : def;
        }

        public static long Num(Dictionary<string, object> o, string key, long def)
        {
            object v;
            return o != null && o.TryGetValue(key, out v) && (v is int || v is long || v is double)
                ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : def;
        }

        public static bool Bool(Dictionary<string, object> o, string key, bool def)
        {
            object v;
            return o != null && o.TryGetValue(key, out v) && v is bool ? (bool)v : def;
        }
    }
}
