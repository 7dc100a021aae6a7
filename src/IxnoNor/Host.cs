/*
 * Reads JSON settings into a dictionary-backed accessor whose typed getters fall back to a default
 * on missing, null or unusable values. It locates a data block appended to an executable by
 * checking a 24-byte trailer at the end of the file, then either streams that block into a
 * temporary ZIP or copies only the bytes before it. Path helpers replace braced
 * environment-variable names and pick folder locations that can be overridden. Shortcuts are
 * created through late-bound COM calls on the Windows Script Host shell object. The static
 * override fields in Wege are shared state that folder lookups read, so they must be set before
 * paths are resolved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace IxnoNor {
    /// <summary>
    /// Wraps only a top-level JSON object; a JSON array, a scalar or a parse failure becomes an
    /// empty set, so every getter then returns its default.
    /// </summary>
    internal sealed class Konfig {
        private readonly Dictionary<string, object> _d;
        public Konfig() { _d = new Dictionary<string, object>(); }
        /// <summary>
        /// A null dictionary is replaced so that _d is never null.
        /// </summary>
        public Konfig(Dictionary<string, object> d) { _d = d ?? new Dictionary<string, object>(); }

        public static Konfig AusText(string json) {
            if (string.IsNullOrWhiteSpace(json)) return new Konfig();
            try {
                // Nesting deeper than 200 levels throws, which the catch turns into an empty
                // configuration.
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 200 };
                var d = ser.DeserializeObject(json) as Dictionary<string, object>;
                return new Konfig(d);
            } catch { return new Konfig(); }
        }

        public static Konfig AusDatei(string pfad) {
            // A missing or unreadable file yields an empty configuration instead of an exception.
            try { return AusText(File.ReadAllText(pfad, System.Text.Encoding.UTF8)); }
            catch { return new Konfig(); }
        }

        /// <summary>
        /// A key that is present with a null value counts as absent, matching how the getters treat
        /// null.
        /// </summary>
        public bool Hat(string k) { return _d.ContainsKey(k) && _d[k] != null; }

        public string Text(string k, string standard = "") {
            object v;
            if (!_d.TryGetValue(k, out v) || v == null) return standard;
            // Invariant culture keeps a JSON number such as 1.5 as "1.5" regardless of the
            // machine's locale.
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        public int Zahl(string k, int standard) {
            object v;
            if (!_d.TryGetValue(k, out v) || v == null) return standard;
            // Convert.ToInt32 accepts numbers and numeric strings, rounding a decimal 2.5 to 2;
            // values out of range or non-numeric fall through to TryParse and then to the default.
            try { return Convert.ToInt32(v); } catch { }
            int x;
            return int.TryParse(Convert.ToString(v), out x) ? x : standard;
        }
        public bool Bool(string k, bool standard) {
            object v;
            if (!_d.TryGetValue(k, out v) || v == null) return standard;
            // JSON true and false arrive as bool; strings such as "TRUE" are matched
            // case-insensitively, and anything else, such as 1, returns the default.
            if (v is bool) return (bool)v;
            var t = Convert.ToString(v);
            if (string.Equals(t, "true", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(t, "false", StringComparison.OrdinalIgnoreCase)) return false;
            return standard;
        }
        public List<string> Texte(string k) {
            var r = new List<string>();
            object v; if (!_d.TryGetValue(k, out v) || v == null) return r;
            // A string value is also enumerable, so "ab" would become the two entries "a" and "b".
            var seq = v as System.Collections.IEnumerable; if (seq == null) return r;
            foreach (var x in seq) if (x != null) r.Add(Convert.ToString(x));
            return r;
        }
        public List<Konfig> Objekte(string k) {
            var r = new List<Konfig>();
            object v; if (!_d.TryGetValue(k, out v) || v == null) return r;
            var seq = v as System.Collections.IEnumerable; if (seq == null) return r;
            // Elements that are not JSON objects are skipped without error.
            foreach (var x in seq) { var d = x as Dictionary<string, object>; if (d != null) r.Add(new Konfig(d)); }
            return r;
        }
        /// <summary>
        /// Reads the fixed key "args"; an object array is returned as is, and other sequences are
        /// copied into a new array.
        /// </summary>
        public object[] Argumente() {
            object v; if (!_d.TryGetValue("args", out v) || v == null) return new object[0];
            var arr = v as object[]; if (arr != null) return arr;
            var seq = v as System.Collections.IEnumerable;
            if (seq != null) return seq.Cast<object>().ToArray();
            return new object[0];
        }
        public string AlsJson() {
            // Serialization failure yields "{}" rather than throwing.
            try { var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; return ser.Serialize(_d); }
            catch { return "{}"; }
        }
    }

    /// <summary>
    /// Source executable path, start position and byte length of the appended block.
    /// </summary>
    internal sealed class AnhangInfo {
        public string Exe;
        public long Offset;
        public long Laenge;
    }

    internal static class Anhang {
        private const string Magie = "GLXPAY01";
        /// <summary>
        /// Trailer layout: bytes 0–7 hold the offset, bytes 8–15 the length, both Int64 in machine
        /// byte order, and bytes 16–23 the ASCII marker.
        /// </summary>
        private const int FussLaenge = 24;

        public static AnhangInfo Lesen(string exe) {
            try {
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return null;
                using (var f = File.OpenRead(exe)) {
                    if (f.Length < FussLaenge) return null;
                    f.Seek(-FussLaenge, SeekOrigin.End);
                    var b = new byte[FussLaenge];
                    if (f.Read(b, 0, FussLaenge) != FussLaenge) return null;
                    if (System.Text.Encoding.ASCII.GetString(b, 16, 8) != Magie) return null;
                    long off = BitConverter.ToInt64(b, 0), len = BitConverter.ToInt64(b, 8);
                    // The block must end exactly where the trailer begins; for example, a
                    // 1,000,024-byte file with offset 600,000 and length 400,000 passes, since
                    // 600,000 + 400,000 + 24 = 1,000,024.
                    if (len <= 0 || off <= 0 || off + len + FussLaenge != f.Length) return null;
                    return new AnhangInfo { Exe = exe, Offset = off, Laenge = len };
                }
            } catch { return null; }
        }

        // Anhang aus der EXE in eine temporaere ZIP-Datei kopieren
        public static string Herausschneiden(AnhangInfo info, Action<int> melden) {
            // The process id keeps names from colliding between concurrent runs; File.Create
            // overwrites a leftover file of the same name.
            string zip = Path.Combine(Path.GetTempPath(), "lanvedor-payload-" + Process.GetCurrentProcess().Id + ".zip");
            using (var eingabe = File.OpenRead(info.Exe))
            using (var ausgabe = File.Create(zip)) {
                eingabe.Seek(info.Offset, SeekOrigin.Begin);
                var puffer = new byte[1024 * 1024];
                long rest = info.Laenge, gesamt = 0;
                int zuletzt = -1;
                while (rest > 0) {
                    // Reads at most the smaller of the buffer size and the remaining bytes, so the
                    // int cast cannot overflow.
                    int n = eingabe.Read(puffer, 0, (int)Math.Min(puffer.Length, rest));
                    // If the source ends early, the loop stops and the ZIP is left shorter than
                    // Laenge.
                    if (n <= 0) break;
                    ausgabe.Write(puffer, 0, n);
                    rest -= n; gesamt += n;
                    if (melden != null) {
                        // For example, 300,000 of 400,000 bytes gives 75; the callback fires only
                        // when the whole-number percentage changes, so at most 101 times.
                        int prozent = (int)(gesamt * 100 / info.Laenge);
                        if (prozent != zuletzt) { zuletzt = prozent; melden(prozent); }
                    }
                }
            }
            return zip;
        }

        /// <summary>
        /// Copies the first bis bytes; passing the block's Offset yields the executable without the
        /// appended data and trailer.
        /// </summary>
        public static void StubKopieren(string quelle, string ziel, long bis) {
            using (var eingabe = File.OpenRead(quelle))
            using (var ausgabe = File.Create(ziel)) {
                var puffer = new byte[4 * 1024 * 1024];
                long rest = bis;
                while (rest > 0) {
                    int n = eingabe.Read(puffer, 0, (int)Math.Min(puffer.Length, rest));
                    if (n <= 0) break;
                    ausgabe.Write(puffer, 0, n);
                    rest -= n;
                }
            }
        }
    }

    internal static class Wege {
        /// <summary>
        /// When null or empty, each lookup uses the system folder instead.
        /// </summary>
        public static string DesktopVorgabe, StartmenuVorgabe, DokumenteVorgabe;

        public static string Aufloesen(string p) {
            if (string.IsNullOrEmpty(p)) return "";
            var sb = new System.Text.StringBuilder(p);
            // Only these seven names written in braces are replaced, then %VAR% forms are
            // expanded; a brace name whose variable is unset stays in the text unchanged.
            foreach (var v in new[] { "LOCALAPPDATA", "APPDATA", "PROGRAMFILES", "PROGRAMDATA", "USERPROFILE", "SYSTEMROOT", "TEMP" }) {
                var x = Environment.GetEnvironmentVariable(v);
                if (!string.IsNullOrEmpty(x)) sb.Replace("{" + v + "}", x);
            }
            return Environment.ExpandEnvironmentVariables(sb.ToString());
        }

        public static string RegId(Konfig cfg) {
            var p = cfg.Text("produkt", "Programm");
            var s = new System.Text.StringBuilder();
            // Keeps only letters and digits, including non-ASCII letters, so "My App 2!" becomes
            // "MyApp2"; if nothing remains, "Programm" is returned.
            foreach (var c in p) if (char.IsLetterOrDigit(c)) s.Append(c);
            return s.Length > 0 ? s.ToString() : "Programm";
        }

        public static string Dokumente() {
            if (!string.IsNullOrEmpty(DokumenteVorgabe)) return DokumenteVorgabe;
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }
        public static string StartmenuWurzel() {
            if (!string.IsNullOrEmpty(StartmenuVorgabe)) return StartmenuVorgabe;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");
        }
        public static string StartmenuOrdner(Konfig cfg) {
            // Uses the first non-blank of the three keys, then "Programm".
            var name = Erst(cfg.Text("startmenuName", ""), cfg.Text("verknuepfung", ""), cfg.Text("produkt", ""), "Programm");
            return Path.Combine(StartmenuWurzel(), name);
        }
        public static string Desktop() {
            if (!string.IsNullOrEmpty(DesktopVorgabe)) return DesktopVorgabe;
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }
        public static string Erst(params string[] werte) {
            // Whitespace-only values count as blank; if all are blank, the result is "".
            foreach (var w in werte) if (!string.IsNullOrWhiteSpace(w)) return w;
            return "";
        }
    }

    internal static class Verknuepfungen {
        /// <summary>
        /// Late binding needs no interop reference; if the ProgID is not registered, the method
        /// returns without creating anything. Other failures are rethrown with the shortcut's file
        /// name, and both COM objects are released in every case.
        /// </summary>
        public static void Anlegen(string lnk, string arbeitsordner, string ziel, string iconPfad, string beschreibung, string argumente = null) {
            object shell = null, sc = null;
            try {
                var tShell = Type.GetTypeFromProgID("WScript.Shell");
                if (tShell == null) return;
                shell = Activator.CreateInstance(tShell);
                sc = tShell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                var tSc = sc.GetType();
                Setze(tSc, sc, "TargetPath", ziel);
                Setze(tSc, sc, "WorkingDirectory", arbeitsordner);
                // A missing icon file falls back to the target, and ",0" selects the first icon in
                // that file.
                var icon = (!string.IsNullOrEmpty(iconPfad) && File.Exists(iconPfad)) ? iconPfad : ziel;
                Setze(tSc, sc, "IconLocation", icon + ",0");
                if (!string.IsNullOrEmpty(argumente)) Setze(tSc, sc, "Arguments", argumente);
                if (!string.IsNullOrEmpty(beschreibung)) Setze(tSc, sc, "Description", beschreibung);
                // Nothing is written to disk until Save runs.
                tSc.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            } catch (Exception ex) {
                throw new InvalidOperationException("Verknüpfung fehlgeschlagen: " + Path.GetFileName(lnk) + " – " + ex.Message, ex);
            } finally { Frei(sc); Frei(shell); }
        }
        /// <summary>
        /// The shortcut opens the folder in Explorer, with the path quoted so that spaces survive,
        /// and takes its icon from shell32.dll.
        /// </summary>
        public static void OrdnerAnlegen(string lnk, string zielOrdner) {
            var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            Anlegen(lnk, zielOrdner,
                Path.Combine(windir, "explorer.exe"),
                Path.Combine(windir, "System32", "shell32.dll"),
                "Installationsordner öffnen", "\"" + zielOrdner + "\"");
        }
        private static void Setze(Type t, object o, string name, string wert) { t.InvokeMember(name, BindingFlags.SetProperty, null, o, new object[] { wert }); }
        /// <summary>
        /// Release errors are swallowed so that the finally block cannot hide the original
        /// exception.
        /// </summary>
        private static void Frei(object o) { if (o != null) { try { Marshal.ReleaseComObject(o); } catch { } } }
    }
}
