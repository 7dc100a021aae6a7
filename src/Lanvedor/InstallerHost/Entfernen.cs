/*
 * Undoes an installation for the current user: open-with and file-association registry entries,
 * the uninstall listing, the autostart value, desktop and start menu shortcuts, and folders in
 * Documents, AppData and Temp. Alles works through these in a fixed order and wraps most steps in
 * Ruhig, which swallows exceptions, so a failing step does not stop the ones after it. Most steps
 * are skipped when their parameter is an empty string. Names taken from parameters pass through
 * Darunter, which only yields paths one level below a given root. The program folder itself is
 * removed separately, by OrdnerNachDemEnde through a background cmd process, by OrdnerWeg through
 * repeated deletion passes, or by BeimNeustartWeg through deletion scheduled for the next restart.
 */
using System;

using System.Collections.Generic;

using System.Diagnostics;

using System.IO;

using System.Linq;

using System.Runtime.InteropServices;

using System.Text;

using System.Threading;

using Microsoft.Win32;



namespace Lanvedor.InstallerHost

{

    /// <summary>

    /// Entfernt wieder, was die Installation angelegt hat.

    /// </summary>

    internal static class Entfernen

    {

        /// <summary>
        /// The steps run in this order: open-with registration, shortcuts, uninstall and autostart
        /// entries, file associations, the Documents folder, AppData folders, Temp entries and one
        /// extra registry key. An empty string switches the matching step off, and
        /// verknuepfungenWeg=false keeps the shortcuts.
        /// </summary>
        public static void Alles(string ziel,

            string verknuepfung,

            string startmenuName,

            string desktopName,

            string regId,

            string dateiEndung,

            string dateiProgId,

            string dokumenteOrdner,

            string appDatenOrdner = "",

            string tempKennung = "",

            string registrySchluessel = "",

            bool verknuepfungenWeg = true,

            string oeffnenMit = "",

            string oeffnenMitExe = "",

            string oeffnenMitProgId = "", string dateiVerknListe = "")

        {

            // ============================================================

            // "Öffnen mit" entfernen

            // ============================================================

            if (oeffnenMitProgId != "" && regId != "")

            {

                // Each comma-separated entry is trimmed and loses its leading dots, so ".txt, md"
                // yields "txt" and "md". Only this ProgID's value in each extension's
                // OpenWithProgids is removed; other programs' entries stay.
                foreach (var e in oeffnenMit.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))

                {

                    var endung = e.Trim().TrimStart('.');

                    if (endung == "") continue;

                    Ruhig(() =>

                    {

                        using var owp = Registry.CurrentUser.OpenSubKey(@"Software\Classes\." + endung + @"\OpenWithProgids", true);

                        owp?.DeleteValue(oeffnenMitProgId, false);

                    });

                }

                // Deletes the ProgID's class tree and the Applications entry named after the
                // executable's file name, so C:\Prog\app.exe gives Applications\app.exe. An empty
                // exe path gives an empty name, and that delete is skipped.
                Ruhig(() =>

                {

                    using var cls = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);

                    cls?.DeleteSubKeyTree(oeffnenMitProgId, false);

                    var appName = System.IO.Path.GetFileName(oeffnenMitExe ?? "");

                    if (appName != "")

                        cls?.DeleteSubKeyTree(@"Applications\" + appName, false);

                });

                // Removes Capabilities, then removes the regId key itself only when nothing else
                // is left in it. The check opens the key and disposes it before the delete.
                Ruhig(() => { using var reg = Registry.CurrentUser.OpenSubKey(@"Software", true); reg?.DeleteSubKeyTree(regId + @"\Capabilities", false); using var eintrag = reg?.OpenSubKey(regId); var leer = eintrag != null && eintrag.SubKeyCount == 0 && eintrag.ValueCount == 0; eintrag?.Dispose(); if (leer) reg!.DeleteSubKey(regId, false); });

                // Only the value named regId is removed from RegisteredApplications; other
                // registered applications stay.
                Ruhig(() => { using var ra = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true); ra?.DeleteValue(regId, false); });

                // Called once after all open-with deletions in this block, not once per extension.
                Verknuepfen.ZuordnungenGeaendert();

            }



            // The start menu root is looked up once for ziel and shared by the folder step and the
            // direct-shortcut step below.
            var progRoot = ProbeOrte.Startmenue(ziel);



            // Verknüpfungen: Desktop und Startmenü

            if (verknuepfungenWeg)

            {

                Ruhig(() =>

                {

                    // The desktop shortcut name prefers desktopName and falls back to
                    // verknuepfung. Darunter returns null for a name that is blank after cleaning,
                    // and then nothing is deleted.
                    var datei = Darunter(ProbeOrte.Desktop(ziel), Erster(desktopName, verknuepfung), ".lnk");

                    if (datei != null && File.Exists(datei)) File.Delete(datei);

                });

                Ruhig(() =>

                {

                    // Deletes the whole start menu folder with its contents. Here startmenuName
                    // takes precedence over verknuepfung.
                    var ordner = Darunter(progRoot, Erster(startmenuName, verknuepfung), "");

                    if (ordner != null && Directory.Exists(ordner)) Directory.Delete(ordner, recursive: true);

                });

                // Verknüpfung direkt im Startmenü

                Ruhig(() =>

                {

                    // A shortcut lying directly in the start menu root uses the reverse
                    // precedence, verknuepfung first, so both layouts are covered.
                    var direkt = Darunter(progRoot, Erster(verknuepfung, startmenuName), ".lnk");

                    if (direkt != null && File.Exists(direkt)) File.Delete(direkt);

                });

            }



            // ============================================================

            // Registry: Anmeldung beim System + Autostart

            // ============================================================



            // Anmeldung beim System

            if (regId != "")

            {

                Ruhig(() =>

                {

                    using var reg = Registry.CurrentUser.OpenSubKey(

                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall", true);

                    // Removes the uninstall entry under HKCU together with all its subkeys.
                    // Passing false means a missing key is not an error.
                    reg?.DeleteSubKeyTree(regId, false);

                });



                // Autostart

                Ruhig(() =>

                {

                    using var run = Registry.CurrentUser.OpenSubKey(

                        @"Software\Microsoft\Windows\CurrentVersion\Run", true);

                    // Only the Run value named regId is removed; other autostart entries stay.
                    run?.DeleteValue(regId, false);

                });



                Ruhig(() => Zusatz.RunAufraeumen(ziel, regId, ""));

            }



            // Einzelne Dateizuordnung: Standard nur löschen, wenn er noch auf unsere ProgID zeigt

            if (dateiEndung != "" && dateiProgId != "")

            {

                // When ProbeOrte reports a root for ziel, associations live in a separate class
                // branch under HKCU\Software instead of Software\Classes, so the cleanup has to
                // look there.
                string klassen = ProbeOrte.Wurzel(ziel) != "" ? @"Software\LANVEDOR-Probe\Classes" : @"Software\Classes";

                Ruhig(() =>

                {

                    using var st = Registry.CurrentUser.OpenSubKey(klassen + @"\." + dateiEndung, true);

                    // The default is removed only when it still equals dateiProgId exactly, with
                    // case counting. A default that another program has set since then is left
                    // alone.
                    if (st != null && st.GetValue("") as string == dateiProgId)

                        st.DeleteValue("", false);

                });

                Ruhig(() =>

                {

                    using var cls = Registry.CurrentUser.OpenSubKey(klassen, true);

                    // The ProgID class tree is removed whatever the extension's default now holds.
                    cls?.DeleteSubKeyTree(dateiProgId, false);

                });

            }



            // ============================================================

            // Vom Installer gesetzte Dateizuordnungen (Endung=ProgID):

            //   Standard nur zurücksetzen, wenn er noch auf unsere ProgID zeigt;

            //   dann den vorherigen Standard wiederherstellen oder den Eintrag löschen.

            // ============================================================

            if (dateiVerknListe != "")

            {
                string klassen = ProbeOrte.Wurzel(ziel) != "" ? @"Software\LANVEDOR-Probe\Classes" : @"Software\Classes";
                // Uses the same branch choice as klassen, plus the matching Software root that
                // holds the regId key with VorherStandard.
                string software = ProbeOrte.Wurzel(ziel) != "" ? @"Software\LANVEDOR-Probe" : @"Software";



                // The format is "ext=ProgID;ext=ProgID". Pairs with a side that is empty after trimming
                // are skipped. The comparison with the current default ignores case.
                foreach (var paar in dateiVerknListe.Split(new[] { ';' }))
                {

                    // With "txt=App.Doc=X" the third part is ignored and App.Doc is used. A pair
                    // without '=' yields one part and is skipped.
                    string[] teile = paar.Split(new[] { '=' });

                    if (teile.Length < 2 || teile[0].Trim() == "" || teile[1].Trim() == "") continue;

                    string end = teile[0].Trim();

                    string pid = teile[1].Trim();
                    Ruhig(() =>

                    {

                        string vorher = "";

                        // The earlier default comes from VorherStandard. It has to be read before the
                        // step below deletes that key.
                        try { using (var key = Registry.CurrentUser.OpenSubKey(software + @"\" + regId + @"\VorherStandard", false)) vorher = key?.GetValue(end) as string ?? ""; } catch { }

                        using var st = Registry.CurrentUser.OpenSubKey(klassen + @"\." + end, true);

                        if (st != null && string.Equals(st.GetValue("") as string, pid, StringComparison.OrdinalIgnoreCase))

                        {

                            // If VorherStandard recorded an earlier default for this extension, it
                            // is written back. Otherwise the default value is removed, and the
                            // extension is left without one.
                            if (vorher != "") st.SetValue("", vorher);

                            else st.DeleteValue("", false);

                        }

                    });

                    Ruhig(() =>

                    {

                        using var owp = Registry.CurrentUser.OpenSubKey(klassen + @"\." + end + @"\OpenWithProgids", true);

                        // Removes this ProgID from the extension's open-with list even when the
                        // default pointed elsewhere.
                        owp?.DeleteValue(pid, false);

                    });

                    Ruhig(() =>

                    {

                        using var cls = Registry.CurrentUser.OpenSubKey(klassen, true);

                        cls?.DeleteSubKeyTree(pid, false);

                    });

                }

                if (regId != "")

                {

                    // Capabilities and VorherStandard are deleted first, so that the emptiness
                    // check in the next step can find the regId key empty and delete it.
                    Ruhig(() => { using var reg = Registry.CurrentUser.OpenSubKey(software + @"\" + regId, true); reg?.DeleteSubKeyTree("Capabilities", false); if (reg != null) reg.DeleteSubKeyTree("VorherStandard", false); });

                    // The key is opened read-only just to count its subkeys and values. The delete
                    // itself goes through a writable handle on the parent.
                    Ruhig(() => { using var reg = Registry.CurrentUser.OpenSubKey(software + @"\" + regId, false); bool leer = reg != null && reg.SubKeyCount == 0 && reg.ValueCount == 0; if (leer) { using var pf = Registry.CurrentUser.OpenSubKey(software, true); pf?.DeleteSubKey(regId, false); } });
                    Ruhig(() => { using var ra = Registry.CurrentUser.OpenSubKey(software + @"\RegisteredApplications", true); ra?.DeleteValue(regId, false); });

                }

                Ruhig(() => Verknuepfen.ZuordnungenGeaendert());

            }



            // Dokumente

            if (dokumenteOrdner != "")

                Ruhig(() =>

                {

                    // The Documents folder name must resolve directly under the user's Personal
                    // folder. OrdnerGruendlichWeg then clears attributes and retries, unlike the
                    // plain recursive delete used for AppData.
                    string dok = Darunter(Environment.GetFolderPath(Environment.SpecialFolder.Personal), dokumenteOrdner, "");

                    if (dok != null && Directory.Exists(dok)) OrdnerGruendlichWeg(dok);

                });



            {
                if (appDatenOrdner != "")
                {
                    // Tries the name as given and also its Kurzname form, so "Mein Tool" is also
                    // tried as "mein-tool". Both are tried under roaming and local AppData, so up
                    // to four folders are deleted.
                    var namen = new List<string> { appDatenOrdner };
                    var kurz = Kurzname(appDatenOrdner);
                    if (kurz != "" && kurz != appDatenOrdner) namen.Add(kurz);
                    foreach (var wurzel in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
                        foreach (var name in namen)
                            Ruhig(() => { var ordner = Darunter(wurzel, name, ""); if (ordner != null && Directory.Exists(ordner)) Directory.Delete(ordner, recursive: true); });
                }
                if (tempKennung != "")

                    Ruhig(() =>

                    {

                        var temp = Path.GetTempPath();

                        if (!Directory.Exists(temp)) return;

                        // The pattern tempKennung* matches only top-level names in Temp that start
                        // with the identifier. Each folder and file is deleted in its own Ruhig,
                        // so one locked entry does not stop the rest.
                        foreach (var ordner in Directory.GetDirectories(temp, tempKennung + "*"))

                            Ruhig(() => Directory.Delete(ordner, recursive: true));



                        // Auch passende Dateien.

                        foreach (var datei in Directory.GetFiles(temp, tempKennung + "*"))

                            Ruhig(() => File.Delete(datei));

                    });



                if (registrySchluessel != "")

                    Ruhig(() =>

                    {

                        const char sep = '\\';

                        // Slashes become backslashes and outer separators are dropped, so
                        // "/Software/Foo/Bar/" turns into "Software\Foo\Bar".
                        var schluessel = registrySchluessel.Replace('/', sep).Trim(sep);

                        // Nur Schlüssel unter HKCU\Software, ohne "..":

                        if (schluessel == "" || schluessel.Contains("..")) return;

                        // "Software" alone, or any path outside it, stops here. For
                        // "Software\Foo\Bar", rest becomes "Foo\Bar", which is deleted with all
                        // its subkeys below HKCU\Software.
                        if (!schluessel.StartsWith(@"Software" + sep, StringComparison.OrdinalIgnoreCase)) return;

                        var rest = schluessel.Substring(("Software" + sep).Length).Trim(sep);

                        if (rest == "") return;

                        using var reg = Registry.CurrentUser.OpenSubKey("Software", true);

                        reg?.DeleteSubKeyTree(rest, false);

                    });

            }

        }



        /// <summary>

        /// Lässt den Programmordner nach dem Beenden der Probe verschwinden

        /// (per cmd /c im Hintergrund).

        /// </summary>

        public static void OrdnerNachDemEnde(string ordner)

        {

            // Nothing is scheduled for an empty or already missing folder.
            if (string.IsNullOrEmpty(ordner) || !Directory.Exists(ordner)) return;

            // A quote would end the quoted path inside the command line early, and a percent sign
            // would be expanded by cmd, so such paths are not handled here.
            if (ordner.IndexOfAny(new[] { '"', '%' }) >= 0) return;

            Ruhig(() =>

            {

                // cmd first changes to the Windows folder so that its own working directory is not
                // inside the target. It then runs up to five rounds: wait one second, remove the
                // tree quietly, and exit as soon as the folder is gone.
                var arg = "/c cd /d \"%SystemRoot%\" & for /l %i in (1,1,5) do (timeout /t 1 /nobreak >nul & rd /s /q \""

                          + ordner + "\" 2>nul & if not exist \"" + ordner + "\" exit)";

                // The process is started and not waited for. This call returns at once, and cmd
                // can keep retrying after the current process has exited.
                Process.Start(new ProcessStartInfo("cmd.exe", arg)

                {

                    CreateNoWindow = true,

                    UseShellExecute = false,

                    WindowStyle = ProcessWindowStyle.Hidden,

                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows),

                });

            });

        }



        /// <summary>

        /// Einen Namen in einen Ordnernamen verwandeln

        /// (Kleinschreibung, nur Buchstaben/Ziffern, "-" als Trennung).

        /// </summary>

        private static string Kurzname(string name)

        {

            if (string.IsNullOrWhiteSpace(name))

                return "";

            var sb = new StringBuilder(name.Trim().ToLowerInvariant().Length);

            foreach (char c in name.Trim().ToLowerInvariant())

            {

                // Letters and digits are kept, while space, underscore and hyphen become '-';
                // every other character is dropped. For example, "Mein Programm_2.0" gives
                // "mein-programm-20".
                if (char.IsLetterOrDigit(c)) sb.Append(c);

                else if (c == ' ' || c == '_' || c == '-') sb.Append('-');

            }

            var kurz = sb.ToString();

            while (kurz.Contains("--")) kurz = kurz.Replace("--", "-");

            return kurz.Trim('-');

        }



        /// <summary>
        /// Returns primär unless it is null, empty or whitespace. In that case it returns fallback,
        /// or an empty string when fallback is null.
        /// </summary>
        private static string Erster(string primär, string? fallback) => string.IsNullOrWhiteSpace(primär) ? fallback ?? "" : primär;



        /// <summary>Pfad direkt unter der Wurzel, sonst null.</summary>

        private static string? Darunter(string wurzel, string name, string endung)

        {

            if (string.IsNullOrWhiteSpace(wurzel) || string.IsNullOrWhiteSpace(name)) return null;

            var raus = Path.GetInvalidFileNameChars();

            // Invalid file-name characters, path separators among them, are stripped, so
            // "Ordner\Sub" becomes "OrdnerSub". A name made only of dots, such as "..", is
            // rejected in the next step.
            var gesaeubert = new string(name.Where(c => !raus.Contains(c)).ToArray()).Trim();

            if (gesaeubert == "" || gesaeubert.Trim('.') == "") return null;

            string wurzelvoll = Path.GetFullPath(wurzel).TrimEnd('\\');

            string ziel = Path.GetFullPath(Path.Combine(wurzelvoll, gesaeubert + endung));

            // The combined full path must have the root as its direct parent, compared ignoring
            // case; otherwise the result is null. Any returned path is therefore exactly one level
            // below wurzel.
            return string.Equals(Path.GetDirectoryName(ziel), wurzelvoll, StringComparison.OrdinalIgnoreCase) ? ziel : null;

        }



        // --------------------------------------------------------------------

        // Ganz zum Schluss: der Programmordner

        // --------------------------------------------------------------------

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]

        private static extern bool MoveFileEx(string von, string? nach, int art);



        /// <summary>
        /// Only a folder that exists is handed to OrdnerGruendlichWeg.
        /// </summary>
        internal static void OrdnerWeg(string wurzel)

        {

            if (Directory.Exists(wurzel)) OrdnerGruendlichWeg(wurzel);

        }



        /// <summary>

        /// Löschen erst beim nächsten Systemstart (MOVEFILE_DELAY_UNTIL_REBOOT):

        /// erst jede Datei, dann die Unterordner (längste zuerst), zuletzt der Ordner selbst.

        /// </summary>

        internal static void BeimNeustartWeg(string wurzel)

        {

            Ruhig(() =>

            {

                // Each call only registers the path, with a null target, for deletion at restart,
                // and return values are ignored. A missing folder makes GetFiles throw, and Ruhig
                // swallows that.
                foreach (var f in Directory.GetFiles(wurzel, "*", SearchOption.AllDirectories))

                    MoveFileEx(f, null, 4);

                // Sorting by longer path first puts each subfolder ahead of its parent, and the
                // root is registered last.
                foreach (var d in Directory.GetDirectories(wurzel, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length))

                    MoveFileEx(d, null, 4);

                MoveFileEx(wurzel, null, 4);

            });

        }



        // Erst alles auf Normal stellen und löschen, dann Ordner für Ordner (längster zuerst, sonst

        // sind die inneren noch nicht leer), zuletzt der Ordner selbst.

        // Besteht der Ordner danach noch, kurz warten und es nochmals versuchen.

        private static void OrdnerGruendlichWeg(string wurzel)

        {

            // At most three passes, ending early once the folder is gone. Each pass that leaves
            // the folder behind sleeps 300 ms, so a stubborn folder costs up to about 900 ms.
            for (int durchgang = 0; durchgang < 3 && Directory.Exists(wurzel); durchgang++)

            {

                foreach (var datei in Directory.GetFiles(wurzel, "*", SearchOption.AllDirectories))

                {

                    try

                    {

                        // Setting Normal clears read-only, which would otherwise make File.Delete
                        // fail.
                        File.SetAttributes(datei, FileAttributes.Normal);

                        File.Delete(datei);

                    }

                    catch {} // pro Datei

                }

                foreach (var ord in Directory.GetDirectories(wurzel, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length))

                {

                    try

                    {

                        File.SetAttributes(ord, FileAttributes.Normal);

                        // This delete is not recursive: a folder still holding a locked file
                        // throws, the exception is caught, and the next pass tries again.
                        Directory.Delete(ord, false);

                    }

                    catch {} // pro Unterordner

                }

                try

                {

                    File.SetAttributes(wurzel, FileAttributes.Normal);

                    Directory.Delete(wurzel, false);

                }

                catch {} // der Ordner selbst

                if (Directory.Exists(wurzel)) Thread.Sleep(300);

            }

        }



        /// <summary>
        /// Runs the action at once on the calling thread and discards any exception, so each
        /// cleanup step can fail on its own without aborting the caller.
        /// </summary>
        private static void Ruhig(Action tun)

        {

            try { tun(); }

            catch

            {

            }

        }

    }

}
