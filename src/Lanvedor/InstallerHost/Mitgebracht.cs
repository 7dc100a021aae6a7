/*
 * Serves dependencies that travel as embedded manifest resources of this assembly. Einhaengen
 * registers an AssemblyResolve handler that loads requested managed assemblies from the resources
 * into memory; it only affects resolutions that happen after it is registered. NativeLaden writes
 * the native WebView2 loader into a temp folder named after a hash of its bytes, checks the
 * content and loads it into the process with LoadLibrary. Bereitlegen and NativeLaden both use
 * GleicherInhalt's byte-for-byte comparison, so an identical file already on disk is reused rather
 * than rewritten.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Lanvedor.InstallerHost
{
    // Die mitgebrachten Dateien: die eingebetteten Bibliotheken und der
    // Ladehelfer des WebView2, die als Ressourcen im Programm liegen.
    static class Mitgebracht
    {
        /// <summary>
        /// Resource names are this prefix followed by the file name, e.g. "lanvedor.X.dll".
        /// </summary>
        private const string Vorsatz = "lanvedor.";

        // ---- WebView2Loader.dll ---------------------------------------
        // Als Ressource im Programm mitgeliefert; für LoadLibrary einmal an
        // eine stabile Stelle im Systemtemp-Ordner legen.

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string pfad);

        /// <summary>
        /// Each call adds one more handler because of +=, so it should be called only once.
        /// </summary>
        public static void Einhaengen()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
            {
                // A requested assembly "X" is looked up as resource "lanvedor.X.dll"; a null
                // return lets normal resolution fail.
                string datei = new AssemblyName(e.Name).Name + ".dll";
                var quelle = typeof(Mitgebracht).Assembly
                    .GetManifestResourceStream(Vorsatz + datei);
                if (quelle == null) return null;
                using (quelle)
                {
                    var bytes = new byte[quelle.Length];
                    int n = 0;
                    while (n < bytes.Length)
                    {
                        // Read may return fewer bytes than requested, hence the loop until the
                        // buffer is full or the stream ends.
                        int stueck = quelle.Read(bytes, n, bytes.Length - n);
                        if (stueck <= 0) break;
                        n += stueck;
                    }
                    // The assembly is loaded from the byte array, so no file is written to disk.
                    return Assembly.Load(bytes);
                }
            };
        }

        // Null bei Erfolg, sonst die Meldung des Versuchs.
        public static string NativeLaden()
        {
            try
            {
                var quelle = typeof(Mitgebracht).Assembly
                    .GetManifestResourceStream("lanvedor.WebView2Loader.dll");
                if (quelle == null) return "WebView2Loader.dll fehlt im Programm.";
                byte[] bytes;
                using (quelle)
                using (var ms = new MemoryStream())
                {
                    quelle.CopyTo(ms);
                    bytes = ms.ToArray();
                }
                // The first 12 hex digits of the hash name the folder, so a different loader build
                // gets a different folder and the same build reuses its folder across runs.
                string kurz;
                using (var md5 = MD5.Create())
                    kurz = BitConverter.ToString(md5.ComputeHash(bytes))
                        .Replace("-", "").Substring(0, 12);
                string ordner = Path.Combine(Path.GetTempPath(), "lanvedor-webview2-" + kurz);
                string zielDatei = Path.Combine(ordner, "WebView2Loader.dll");
                // If the stable folder cannot be filled, for example because its file is in use
                // with other content, one retry goes to a folder with 8 random hex digits
                // appended; the outcome of that retry is judged by the File.Exists check below.
                if (!Bereitlegen(ordner, zielDatei, bytes))
                {
                    ordner = ordner + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    zielDatei = Path.Combine(ordner, "WebView2Loader.dll");
                    Bereitlegen(ordner, zielDatei, bytes);
                }
                if (!File.Exists(zielDatei)) return "WebView2Loader.dll ließ sich nicht ablegen.";
                // Die Datei bleibt bis nach dem Laden gegen Schreiben und Löschen gesperrt.
                using (var sperre = new FileStream(zielDatei, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The content is checked again after the lock is taken, because the file could
                    // have changed between Bereitlegen and this open; FileShare.Read still lets
                    // LoadLibrary open it.
                    if (!GleicherInhalt(sperre, bytes)) return "WebView2Loader.dll ließ sich nicht ablegen.";
                    IntPtr modul = LoadLibrary(zielDatei);
                    // GetLastWin32Error gives LoadLibrary's error code because the import sets
                    // SetLastError = true.
                    if (modul == IntPtr.Zero) return "WebView2Loader.dll ließ sich nicht laden (Fehler " +
                        Marshal.GetLastWin32Error() + ").";
                }
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        // Legt die Bytes unter zielDatei ab, falls dort nicht schon genau dieser Inhalt liegt.
        private static bool Bereitlegen(string ordner, string zielDatei, byte[] bytes)
        {
            try
            {
                // When the file already holds exactly these bytes, nothing is written.
                if (File.Exists(zielDatei))
                {
                    using (var vorhanden = File.OpenRead(zielDatei))
                        if (GleicherInhalt(vorhanden, bytes)) return true;
                }
                Directory.CreateDirectory(ordner);
                // The bytes are first written under a random temporary name and then moved, so
                // zielDatei only ever receives a completely written file.
                string tmp = zielDatei + "." + Guid.NewGuid().ToString("N").Substring(0, 8);
                File.WriteAllBytes(tmp, bytes);
                try
                {
                    // File.Move does not overwrite, so the old file is deleted first; if deleting
                    // or moving fails, the temporary file is removed and the checks below decide.
                    if (File.Exists(zielDatei)) File.Delete(zielDatei);
                    File.Move(tmp, zielDatei);
                }
                catch { try { File.Delete(tmp); } catch { } }
                // The result depends on what ends up at zielDatei, not on whether this call's move
                // succeeded.
                if (!File.Exists(zielDatei)) return false;
                using (var neu = File.OpenRead(zielDatei))
                    return GleicherInhalt(neu, bytes);
            }
            catch { return false; }
        }

        private static bool GleicherInhalt(Stream s, byte[] bytes)
        {
            // Both callers pass a freshly opened stream, so reading starts at offset 0.
            if (s.Length != bytes.Length) return false;
            var puffer = new byte[bytes.Length];
            int n = 0;
            while (n < puffer.Length)
            {
                int stueck = s.Read(puffer, n, puffer.Length - n);
                // If the stream ends early, the contents count as different.
                if (stueck <= 0) return false;
                n += stueck;
            }
            for (int i = 0; i < bytes.Length; i++)
                if (puffer[i] != bytes[i]) return false;
            return true;
        }
    }
}
