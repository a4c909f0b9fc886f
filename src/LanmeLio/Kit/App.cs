using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    internal static class KitProgram
    {
        static readonly object logLock = new object();

        /// <summary>Appends the time, type, message and stack to errors.log in the app's data folder. Never throws.</summary>
        public static void LogError(Exception ex)
        {
            try
            {
                string dir = LanmeLio.BtBattery.Paths.Dir;
                string entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + AppInfo.Banner + Environment.NewLine
                    + (ex == null ? "(no exception)" : ex.GetType().FullName + ": " + ex.Message
                       + (string.IsNullOrEmpty(ex.StackTrace) ? string.Empty : Environment.NewLine + ex.StackTrace))
                    + Environment.NewLine + Environment.NewLine;
                lock (logLock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "errors.log"), entry);
                }
            }
            catch (Exception) { }
        }
    }

    internal static class AppInfo
    {
        public const string ProductName = "Bluetooth Battery Level";
        const string Site = "https://lanmelio.com";

        /// <summary>Name and version, e.g. "Bluetooth Battery Level 1.0.0": the first line of reports and logs.</summary>
        public static readonly string Banner = ProductName + " " + typeof(AppInfo).Assembly.GetName().Version.ToString(3);

        public static string SiteUrl(string path)
        {
            return Site + (path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path);
        }
    }

    internal static class SiteLinks
    {
        /// <summary>A page on the site with the query parameters made by P.</summary>
        public static string Go(string page, params string[] query)
        {
            string url = AppInfo.SiteUrl(page);
            return query == null || query.Length == 0 ? url : url + "?" + string.Join("&", query);
        }

        public static string P(string name, string value)
        {
            return Uri.EscapeDataString(name ?? string.Empty) + "=" + Uri.EscapeDataString(value ?? string.Empty);
        }
    }

    internal static class Links
    {
        /// <summary>Opens the address through the shell; when nothing can open it, tells the user the address.</summary>
        public static void Open(IWin32Window owner, string url)
        {
            try
            {
                using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { }
                return;
            }
            catch (Win32Exception) { }
            catch (InvalidOperationException) { }
            catch (FileNotFoundException) { }
            MessageBox.Show(owner, "Couldn't open your web browser. To see this page, open this address:\n\n" + url,
                AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    internal static class Fmt
    {
        /// <summary>The text cut to at most max characters, ending in "…" when cut; null gives "".</summary>
        public static string Short(string s, int max)
        {
            if (s == null || max <= 0) return string.Empty;
            if (s.Length <= max) return s;
            int cut = max - 1;
            if (cut > 0 && char.IsHighSurrogate(s[cut - 1])) cut--;
            return s.Substring(0, cut) + "…";
        }

        /// <summary>"1 Bluetooth device", "3 Bluetooth devices".</summary>
        public static string Plural(int n, string one, string many)
        {
            return n.ToString(CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many);
        }
    }

    /// <summary>An object whose keys keep the order they were added in.</summary>
    internal sealed class JsonObject
    {
        internal readonly List<KeyValuePair<string, object>> Pairs = new List<KeyValuePair<string, object>>();

        public void Add(string key, object value) { Pairs.Add(new KeyValuePair<string, object>(key, value)); }
    }

    /// <summary>
    /// Strict JSON. Parse gives IDictionary&lt;string, object&gt;, List&lt;object&gt;, string, double,
    /// bool and null, and throws FormatException on any malformed text.
    /// </summary>
    internal static class Json
    {
        public static string Serialize(object value, bool indented)
        {
            var sb = new System.Text.StringBuilder();
            Write(sb, value, indented, 0);
            return sb.ToString();
        }

        static void Write(System.Text.StringBuilder sb, object v, bool ind, int depth)
        {
            var obj = v as JsonObject;
            if (v == null) sb.Append("null");
            else if (v is string) Quote(sb, (string)v);
            else if (v is bool) sb.Append((bool)v ? "true" : "false");
            else if (v is int) sb.Append(((int)v).ToString(CultureInfo.InvariantCulture));
            else if (obj != null)
            {
                sb.Append('{');
                for (int i = 0; i < obj.Pairs.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    if (ind) sb.Append('\n').Append(' ', (depth + 1) * 2);
                    Quote(sb, obj.Pairs[i].Key);
                    sb.Append(ind ? ": " : ":");
                    Write(sb, obj.Pairs[i].Value, ind, depth + 1);
                }
                if (ind && obj.Pairs.Count > 0) sb.Append('\n').Append(' ', depth * 2);
                sb.Append('}');
            }
            else throw new ArgumentException("Json can't write a " + v.GetType().Name + ".");
        }

        static void Quote(System.Text.StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        public static object Parse(string text)
        {
            if (text == null) throw new FormatException("No JSON text.");
            var p = new Parser { s = text };
            object v = p.Value();
            p.Space();
            if (p.i < text.Length) throw p.Fail("Unexpected text after the value");
            return v;
        }

        sealed class Parser
        {
            public string s;
            public int i;

            public FormatException Fail(string what) { return new FormatException(what + " at character " + i.ToString(CultureInfo.InvariantCulture) + "."); }
            public void Space() { while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++; }
            char Peek() { Space(); if (i >= s.Length) throw Fail("Unexpected end"); return s[i]; }
            void Expect(char c) { if (Peek() != c) throw Fail("Expected '" + c + "'"); i++; }

            public object Value()
            {
                char c = Peek();
                if (c == '{')
                {
                    i++;
                    var d = new Dictionary<string, object>(StringComparer.Ordinal);
                    if (Peek() == '}') { i++; return d; }
                    while (true)
                    {
                        if (Peek() != '"') throw Fail("Expected a key");
                        string k = Str();
                        Expect(':');
                        d[k] = Value();
                        if (Peek() == ',') { i++; continue; }
                        Expect('}');
                        return d;
                    }
                }
                if (c == '[')
                {
                    i++;
                    var l = new List<object>();
                    if (Peek() == ']') { i++; return l; }
                    while (true)
                    {
                        l.Add(Value());
                        if (Peek() == ',') { i++; continue; }
                        Expect(']');
                        return l;
                    }
                }
                if (c == '"') return Str();
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                if (c != '-' && (c < '0' || c > '9')) throw Fail("Unexpected character");
                int start = i;
                if (i < s.Length && s[i] == '-') i++;
                if (i < s.Length && s[i] == '0') i++;
                else Digits();
                if (i < s.Length && s[i] == '.') { i++; Digits(); }
                if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
                {
                    i++;
                    if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                    Digits();
                }
                double n;
                if (!double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out n)
                    || double.IsInfinity(n)) { i = start; throw Fail("Invalid number"); }
                return n;
            }

            void Digits()
            {
                int start = i;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
                if (i == start) throw Fail("Expected a digit");
            }

            bool Word(string w)
            {
                if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
                i += w.Length;
                return true;
            }

            string Str()
            {
                i++; // the opening quote
                var sb = new System.Text.StringBuilder();
                while (true)
                {
                    if (i >= s.Length) throw Fail("Unterminated string");
                    char c = s[i++];
                    if (c == '"') return sb.ToString();
                    if (c < 0x20) throw Fail("Control character in a string");
                    if (c != '\\') { sb.Append(c); continue; }
                    if (i >= s.Length) throw Fail("Unterminated string");
                    char e = s[i++];
                    switch (e)
                    {
                        case '"': case '\\': case '/': sb.Append(e); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int u;
                            if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out u))
                                throw Fail("Invalid \\u escape");
                            sb.Append((char)u);
                            i += 4;
                            break;
                        default: i--; throw Fail("Invalid escape");
                    }
                }
            }
        }

        // One key of a parsed object; false or null when the key is absent or of another type.
        static object Get(object o, string key)
        {
            var d = o as IDictionary<string, object>;
            object v;
            return d != null && key != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static bool Bool(object o, string key) { object v = Get(o, key); return v is bool && (bool)v; }
        public static string Str(object o, string key) { return Get(o, key) as string; }
        public static IDictionary<string, object> Obj(object o, string key) { return Get(o, key) as IDictionary<string, object>; }

        public static double? Num(object o, string key)
        {
            object v = Get(o, key);
            return v is double ? (double)v : (double?)null;
        }
    }
}
