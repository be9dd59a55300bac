// Stand-in for Unity's PlayerPrefs: int/float/string values kept in playerprefs.json in Application.persistentDataPath
// (read when HostLoop.SetPaths is called, written after every change and on Save).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class PlayerPrefsException : Exception { public PlayerPrefsException(string error) : base(error) { } }

    public class PlayerPrefs
    {
        static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();
        public const string FileName = "playerprefs.json";
        internal static string FilePath => Application.s_PersistentDataPath == null ? null : Path.Combine(Application.s_PersistentDataPath, FileName);

        /// <summary>
        /// The Set methods in this stub never throw PlayerPrefsException, unlike Unity, which
        /// throws it when a web build runs out of storage space for PlayerPrefs.
        /// </summary>
        public static void SetInt(string key, int value) { s_Values[key] = value; Write(); }
        public static void SetFloat(string key, float value) { s_Values[key] = value; Write(); }
        public static void SetString(string key, string value) { s_Values[key] = value ?? ""; Write(); }
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => s_Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => s_Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => s_Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => s_Values.ContainsKey(key);
        public static void DeleteKey(string key) { if (s_Values.Remove(key)) Write(); }
        public static void DeleteAll() { s_Values.Clear(); Write(); }
        public static void Save() => Write();

        // Host/test view of the stored keys.
        public static IEnumerable<string> Keys => s_Values.Keys;

        internal static void Load()
        {
            s_Values.Clear();
            var path = FilePath;
            if (path == null || !File.Exists(path)) return;
            try { Parse(File.ReadAllText(path)); }
            catch (Exception e) { Console.Error.WriteLine("PlayerPrefs: could not read " + path + ": " + e.Message); }
        }

        static void Write()
        {
            var path = FilePath;
            if (path == null) return;
            var sb = new StringBuilder("{\n");
            bool first = true;
            foreach (var kv in s_Values)
            {
                if (!first) sb.Append(",\n");
                first = false;
                sb.Append("  ").Append(Quote(kv.Key)).Append(": ");
                switch (kv.Value)
                {
                    case int i: sb.Append(i.ToString(CultureInfo.InvariantCulture)); break;
                    case float f:
                        var t = f.ToString("R", CultureInfo.InvariantCulture);
                        if (float.IsNaN(f) || float.IsInfinity(f)) t = "\"" + t + "f\"";
                        else if (t.IndexOfAny(new[] { '.', 'E', 'e' }) < 0) t += ".0";
                        sb.Append(t); break;
                    default: sb.Append(Quote((string)kv.Value)); break;
                }
            }
            sb.Append("\n}\n");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }

        static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
                }
            }
            return sb.Append('"').ToString();
        }

        // Reads the flat object Write produces: numbers without '.'/exponent are ints, others floats.
        static void Parse(string json)
        {
            int i = 0;
            void Ws() { while (i < json.Length && char.IsWhiteSpace(json[i])) i++; }
            string Str()
            {
                var sb = new StringBuilder(); i++;
                while (json[i] != '"')
                {
                    if (json[i] == '\\')
                    {
                        i++;
                        switch (json[i])
                        {
                            case 'n': sb.Append('\n'); break;
                            case 'r': sb.Append('\r'); break;
                            case 't': sb.Append('\t'); break;
                            case 'b': sb.Append('\b'); break;
                            case 'f': sb.Append('\f'); break;
                            case 'u': sb.Append((char)Convert.ToInt32(json.Substring(i + 1, 4), 16)); i += 4; break;
                            default: sb.Append(json[i]); break;
                        }
                    }
                    else sb.Append(json[i]);
                    i++;
                }
                i++;
                return sb.ToString();
            }
            Ws(); if (json[i] != '{') throw new FormatException("expected {"); i++;
            while (true)
            {
                Ws();
                if (json[i] == '}') break;
                if (json[i] == ',') { i++; continue; }
                var key = Str(); Ws(); i++; Ws();
                if (json[i] == '"')
                {
                    var s = Str();
                    if (s == "NaNf" || s == "Infinityf" || s == "-Infinityf") s_Values[key] = float.Parse(s.Substring(0, s.Length - 1), CultureInfo.InvariantCulture);
                    else s_Values[key] = s;
                }
                else
                {
                    int start = i;
                    while (i < json.Length && "+-0123456789.eE".IndexOf(json[i]) >= 0) i++;
                    var num = json.Substring(start, i - start);
                    if (num.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0) s_Values[key] = float.Parse(num, CultureInfo.InvariantCulture);
                    else s_Values[key] = int.Parse(num, CultureInfo.InvariantCulture);
                }
            }
        }
    }
}
