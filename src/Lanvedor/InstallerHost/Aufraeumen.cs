using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Lanvedor.InstallerHost
{
    /// <summary>
    /// Raeumt nach sich auf. Hilfsprogramm, Arbeitsordner und Kopie loeschen sich aber
    /// selbst nicht: die Datei, die gerade laeuft, gibt der Prozess nicht frei. Deshalb
    /// startet der Prozess zum Ende einen einzigen versteckten Befehl, der wartet, bis
    /// die Ziele geloescht werden koennen, und dann loescht.
    /// </summary>
    internal static class Aufraeumen
    {
        private static string Temp { get { return Path.GetTempPath(); } }

        /// <summary>Gesetzt, sobald das Update hinter der Datei wirklich eingespielt ist.</summary>
        internal static bool Gelungen;

        // %TEMP%-Eintraege der LANVEDOR-Hilfsprogramme tragen die Nummer ihres Prozesses
        private static readonly Regex MitNummer = new Regex(
            @"^lanvedor-(?:(?:admin|still|installer)-(\d{1,7})-\d+(?:-starter)?|setup-(\d{1,7})|webview2-(\d{1,7})|payload-(\d{1,7})\.zip)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex NurAlter = new Regex(
            @"^(?:lanvedor-cfg-\d+|lanvedor-ver-\d+|lanvedor-rep-\d+\.json|lanvedor-opt-[0-9a-f]{10}\.json(?:\.fortschritt)?|lanvedor_uninst_[\w-]+\.(?:cmd|vbs))$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex Starter = new Regex(
            @"^lanvedor-installer-\d+-\d+-starter$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Laufzeit-Ordner aus der Zeit vor der richtigen Namensgebung
        private static readonly Regex Laufzeit = new Regex(
            @"^lanvedor-webview2-[0-9a-f]{12}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Protokolle der Fenster-Seite und die Fensterdaten
        private static readonly string[] Fensterprotokolle = { "lanvedor-seite.log", "lanvedor-nachziehen.log", "lanvedor-fenster.json" };

        // Updateprogramm und Produkt, wie beim Start uebergeben
        private static string _version = "";
        private static string _setupName = "";
        private static string _produkt = "";
        private static string _kennung = "";
        private static string _updateOrdner = "";
        private static readonly string[] DownloadEndungen = { ".exe", ".tmp", ".part", ".partial", ".download", ".crdownload" };
        // Der Name des Updateprogramms: Produktname, ein Strich, dann die Zahl der Fassung
        private static readonly Regex UpdateName = new Regex(
            @"^(.+)-(\d+(?:\.\d+)+)\.exe$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Raeumt beim Start auf, was ein frueherer Lauf hinterlassen hat: alles, dessen
        /// Nummer keinen laufenden Prozess mehr bezeichnet und das mindestens eine Minute
        /// alt ist, sowie Eintraege ohne Nummer, die aelter als eine Stunde sind.
        /// </summary>
        internal static void BeimStart(string version, string setupName, string produkt, string kennung, string updateOrdner)
        {
            _version = version ?? "";
            _setupName = setupName ?? "";
            _produkt = produkt ?? "";
            _kennung = kennung ?? "";
            _updateOrdner = updateOrdner ?? "";
            try
            {
                var jetzt = DateTime.Now;
                foreach (var pfad in Directory.GetFileSystemEntries(Temp, "lanvedor*"))
                {
                    try
                    {
                        var name = Path.GetFileName(pfad);
                        // The last write time of a directory changes only when its direct contents
                        // change. The age therefore reflects the last change in the folder itself.
                        var alterMin = (jetzt - File.GetLastWriteTime(pfad)).TotalMinutes;
                        var traeger = MitNummer.Match(name);
                        if (traeger.Success)
                        {
                            // Exactly one of the four number groups matches. This picks the first
                            // successful group after group 0 and reads it as the process number, 1
                            // to 7 digits, so it cannot overflow int.
                            int nr = int.Parse(
                                traeger.Groups.Cast<Group>().Skip(1).First(g => g.Success).Value,
                                CultureInfo.InvariantCulture);
                            // Noch laufende Nachbarn und das eigene Hilfsprogramm bleiben stehen;
                            // ein frisches fremdes Hilfsprogramm auch, es kann gerade anfangen.
                            if (nr == Anwendung.EigeneNummer || alterMin < 1 || Laeuft(nr)) continue;
                        }
                        else if (NurAlter.IsMatch(name) && alterMin > 60)
                        {
                            // ohne Nummer: nur alte Eintraege
                            Weg(pfad);
                            continue;
                        }
                        else continue;
                        // Reached only for numbered entries whose process has ended. Unmatched
                        // names were skipped by the continue above.
                        Weg(pfad);
                    }
                    catch { /* besser vergessen als aufschieben */ }
                }
                ProduktUpdates();
            }
            catch { }
        }

        /// <summary>
        /// Turns runs of non-alphanumerics into one dash and trims dashes at both ends, for example
        /// "My App 2" gives "my-app-2".
        /// </summary>
        private static string Slug(string t)
        {
            return Regex.Replace((t ?? "").ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
        }

        private static string Norm(string t)
        {
            return Regex.Replace((t ?? "").ToLowerInvariant(), @"[^a-z0-9]", "");
        }

        /// <summary>
        /// Die Ordner unter %TEMP%, in denen das Produkt seine Updates ablegt: die
        /// uebergebenen Update-Ordner, sonst Slug-update nach Produktname und Kennung.
        /// </summary>
        private static IEnumerable<string> ProduktOrdner()
        {
            var namen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string> dazu = n =>
            {
                n = (n ?? "").Trim();
                // Only plain names containing "update" are accepted. This keeps separators and
                // ".." out of the path later combined with %TEMP%.
                if (Regex.IsMatch(n, @"^[\w .-]+$") && n.IndexOf("update", StringComparison.OrdinalIgnoreCase) >= 0 && n.Trim('.') != "")
                    namen.Add(n);
            };
            foreach (var f in _updateOrdner.Split(','))
                dazu(f);
            // Slug-update nach dem Produktnamen, auch ohne Client/Server am Ende
            foreach (var basis in new[] { _produkt, Regex.Replace(_produkt, @"\s+(client|server)$", "", RegexOptions.IgnoreCase) })
                if (Slug(basis) != "") dazu(Slug(basis) + "-update");
            var kennung = Slug(_kennung);
            if (kennung != "")
            {
                dazu(kennung + "-update");
                // This avoids a doubled prefix such as "lanvedor-lanvedor-...-update".
                if (!kennung.StartsWith("lanvedor-", StringComparison.Ordinal)) dazu("lanvedor-" + kennung + "-update");
            }
            return namen;
        }

        private static string VersionImNamen(string name)
        {
            var m = Regex.Matches(name, @"\d+(?:\.\d+)+");
            // The last dotted number in the name counts, so "a-1.2-b-3.4.exe" gives "3.4".
            return m.Count > 0 ? m[m.Count - 1].Value : "";
        }

        /// <summary>
        /// Raeumt die Updateprogramme des Produkts auf: in den Update-Ordnern des Produkts
        /// unter %TEMP% alle heruntergeladenen Dateien ohne neuere Fassung, in
        /// %TEMP%\lanvedor-update alle passenden Updateprogramme, die nicht neuer sind. Die
        /// eigene Datei bleibt jeweils stehen.
        /// </summary>
        private static void ProduktUpdates()
        {
            // Without the running version, nothing can be judged older, so no update files are
            // touched.
            if (_version == "") return;
            var eigene = Anwendung.PaketPfad;
            foreach (var ordnerName in ProduktOrdner())
            {
                var tmp = Path.Combine(Temp, ordnerName);
                if (!Directory.Exists(tmp)) continue;
                foreach (var datei in Directory.GetFiles(tmp))
                {
                    // Heruntergeladene Dateien ohne Fassung im Namen oder mit keiner neueren
                    // Fassung als der laufenden werden weggeraeumt, die eigene nicht.
                    var name = Path.GetFileName(datei);
                    var nr = VersionImNamen(name);
                    // Only download-like extensions are removed. A file whose name has no version
                    // counts as not newer and is removed. The file that is currently running
                    // always stays.
                    bool wegraeumen = Enumerable.Contains(DownloadEndungen, Path.GetExtension(name), StringComparer.OrdinalIgnoreCase)
                        && !string.Equals(datei, eigene, StringComparison.OrdinalIgnoreCase)
                        && !(nr != "" && Vergleich(nr, _version) > 0);
                    if (wegraeumen) { Weg(datei); continue; }
                }
                // The folder is removed only if the loop emptied it completely.
                LeerWeg(tmp);
            }
            var passend = new List<string>();
            var eigenerName = UpdateName.Match(Path.GetFileName(eigene));
            // The running file's own product prefix counts as matching. Names are normalised to
            // lowercase letters and digits only.
            if (eigenerName.Success) passend.Add(Norm(eigenerName.Groups[1].Value));
            if (_setupName != "") passend.Add(Norm(Path.GetFileNameWithoutExtension(_setupName)));
            if (Norm(_produkt) != "")
            {
                passend.Add(Norm(_produkt));
                passend.Add(Norm(_produkt) + "setup");
            }
            var eigenerOrdner = Path.Combine(Temp, "lanvedor-update");
            if (!Directory.Exists(eigenerOrdner)) return;
            foreach (var datei in Directory.GetFiles(eigenerOrdner, "*.exe"))
            {
                var m = UpdateName.Match(Path.GetFileName(datei));
                if (!m.Success || !passend.Contains(Norm(m.Groups[1].Value))) continue;
                // Das eigene, gerade laufende Updateprogramm bleibt stehen.
                if (string.Equals(datei, eigene, StringComparison.OrdinalIgnoreCase)) continue;
                // Updates newer than the running version stay.
                if (Vergleich(m.Groups[2].Value, _version) > 0) continue;
                Weg(datei);
            }
            LeerWeg(eigenerOrdner);
        }

        private static void LeerWeg(string ordner)
        {
            try { if (!Directory.EnumerateFileSystemEntries(ordner).Any()) Directory.Delete(ordner); } catch { }
        }

        /// <summary>Die ausgeführte Datei liegt in einem Update-Ordner direkt unter %TEMP%.</summary>
        internal static bool IstGeladenesUpdate(string pfad)
        {
            try
            {
                var ordner = new DirectoryInfo(Path.GetDirectoryName(pfad) ?? "");
                // True only when the file's folder contains "update" and sits directly under the
                // temp folder, compared by full path.
                if (ordner.Parent == null || ordner.Name.IndexOf("update", StringComparison.OrdinalIgnoreCase) < 0) return false;
                return string.Equals(ordner.Parent.FullName.TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(Temp).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>Nach dem Ende des eigenen Prozesses die uebergebenen Ordner und, wenn er von der Umleitung kommt, den Starter loeschen, dazu das Updateprogramm, sobald es als geladenes Update lief.</summary>
        internal static void NachEnde(params string[] ordner)
        {
            try
            {
                // Nach einem gelungenen Lauf werden die Updates noch einmal aufgeraeumt.
                if (Gelungen) { try { ProduktUpdates(); } catch { } }
                var ziele = new List<string>();
                foreach (var o in ordner)
                    if (!string.IsNullOrEmpty(o) && Directory.Exists(o)) ziele.Add("\"" + o + "\"");
                string arbeit = Path.GetDirectoryName(Anwendung.EigenerPfad) ?? "";
                // The work folder is deleted only if it is a starter folder. Otherwise the program
                // folder itself would be removed.
                if (Starter.IsMatch(Path.GetFileName(arbeit))) ziele.Add("\"" + arbeit + "\"");
                // Ein geladenes Updateprogramm liegt in einem eigenen Ordner, den die Ziele nicht erfassen
                string geladenesUpdate = Gelungen && IstGeladenesUpdate(Anwendung.PaketPfad) ? Anwendung.PaketPfad : "";
                var verzeichnisse = new StringBuilder();
                foreach (string ziel in ziele) verzeichnisse.Append("rd /s /q ").Append(ziel).Append(" 2>nul & ");
                // The relaunched update file goes first, then its own folder with a plain rd. That
                // rd only succeeds once the folder is empty, so other files in it stay.
                if (geladenesUpdate != "") verzeichnisse.Append("del /f /q \"").Append(geladenesUpdate).Append("\" 2>nul & rd \"").Append(Path.GetDirectoryName(geladenesUpdate)).Append("\" 2>nul & ");
                var verstreut = new StringBuilder();
                foreach (string ord in Directory.GetDirectories(Temp, "lanvedor-webview2-*"))
                    if (Laufzeit.IsMatch(Path.GetFileName(ord))) verstreut.Append("rd /s /q \"").Append(ord).Append("\" 2>nul & ");
                foreach (string name in Fensterprotokolle)
                {
                    string datei = Path.Combine(Temp, name);
                    if (File.Exists(datei)) verstreut.Append("del /f /q \"").Append(datei).Append("\" 2>nul & ");
                }
                // If there is nothing to delete, no command is started.
                if (ziele.Count == 0 && geladenesUpdate == "" && verstreut.Length == 0) return;
                // Builds a chain like: if not exist "A" if not exist "B" exit. The exit runs only
                // when every target is already gone.
                string ende = string.Concat(ziele.Select(p => "if not exist " + p + " ")) + (geladenesUpdate != "" ? "if not exist \"" + geladenesUpdate + "\" " : "") + "exit";
                // The hidden command retries up to 60 times, about one second apart (ping -n 2
                // waits roughly a second). Each round reissues every delete and exits early only
                // once all folders and the relaunched file are gone. Scattered runtime folders and
                // window logs are retried but never hold the loop open.
                Process.Start(new ProcessStartInfo("cmd.exe",
                    "/d /c \"for /l %i in (1,1,60) do @(ping -n 2 127.0.0.1 >nul & " + verzeichnisse + verstreut + ende + ")\"")
                { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Environment.SystemDirectory });
            }
            catch { }
        }

        private static bool Laeuft(int nummer)
        {
            // GetProcessById throws ArgumentException when no process has that id. Any other
            // exception propagates to the caller's catch, which skips the entry.
            try { Process.GetProcessById(nummer).Dispose(); return true; }
            catch (ArgumentException) { return false; }
        }

        private static void Weg(string pfad)
        {
            try
            {
                if (Directory.Exists(pfad)) Directory.Delete(pfad, true);
                else if (File.Exists(pfad)) File.Delete(pfad);
            }
            catch { }
        }

        internal static int Vergleich(string a, string b)
        {
            var teileA = a.Split('.'); var teileB = b.Split('.');
            for (int i = 0; i < Math.Max(teileA.Length, teileB.Length); i++)
            {
                int n = i < teileA.Length && int.TryParse(teileA[i], out var t) ? t : 0;
                int m = i < teileB.Length && int.TryParse(teileB[i], out var u) ? u : 0;
                // Missing or non-numeric parts count as 0, so "1.2" equals "1.2.0". A return of 1
                // means a is newer.
                if (n != m) return n >= m ? 1 : -1;
            }
            return 0;
        }
    }
}
