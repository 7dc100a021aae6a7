using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Lanvedor.InstallerHost
{
    /// <summary>
    /// Installierte VORGÄNGER-Versionen von LANVEDOR-Anwendungen abräumen, wenn man einen NEUEN Installer
    /// für dieselbe Anwendung startet (Ordner, Start-/Desktop-Verknüpfung, Dateizuordnung,
    /// Apps-&amp;-Features-Eintrag). Je altem Namen werden die Einträge unter …\Uninstall\LANVEDOR-&lt;Name&gt;
    /// gelesen; zeigt einer auf einen Ordner MIT LANVEDOR-Markierung (.lanvedor-uninstall.json), kommt der Ordner
    /// samt Verknüpfungen mit. Ordner ohne Markierung und der neue Zielordner bleiben unangetastet.
    /// </summary>
    static class Vorgaenger
    {
        const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>Aus einem (alten) Namen die Registrierungs-Kennung (LANVEDOR-&lt;nur Buchstaben und Ziffern&gt;) – immer neu ableitbar.</summary>
        public static string RegIdFuer(string name)
        {
            string bereinigt = new string((name ?? "").Where(char.IsLetterOrDigit).ToArray());
            // A name with no letters or digits yields "", and callers treat that as no id rather
            // than as a bare "LANVEDOR-".
            return bereinigt == "" ? "" : "LANVEDOR-" + bereinigt;
        }

        static string Voll(string p)
        {
            // Variables are expanded, quotes and blanks stripped, and a trailing backslash
            // dropped, so different spellings of one folder compare as equal; invalid paths become
            // "".
            try { return Path.GetFullPath(Environment.ExpandEnvironmentVariables(p ?? "").Trim().Trim('"')).TrimEnd('\\'); }
            catch { return ""; }
        }
        static bool Gleich(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        static bool Darin(string pfad, string ordner)
        {
            // Appending a backslash means "C:\App2" does not count as inside "C:\App".
            return pfad != "" && ordner != "" && (Gleich(pfad, ordner) || pfad.StartsWith(ordner + @"\", StringComparison.OrdinalIgnoreCase));
        }
        static void Ruhig(Action a) { try { a(); } catch { } }

        /// <summary>Nach dem Vorgänger-Abräumen wiederherzustellende Taskleisten-Pins (unsere exe rutscht
        /// beim Wechsel vom alten zum neuen Ordner aus der Taskleiste – den Platz hält der .lnk-Pin fest).</summary>
        internal static readonly List<string> Pins = new List<string>();

        /// <summary>Taskleisten-Ordner: gibt es zum Ziel eine Wurzel, deren Unterordner „Taskleiste“,
        /// sonst der Pin-Ordner des Explorers unter AppData.</summary>
        internal static string TaskleistenOrdner(string ziel)
        {
            string wurzel = ProbeOrte.Wurzel(ziel);
            if (wurzel == "")
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");
            return Path.Combine(wurzel, "Taskleiste");
        }

        static void PinsMerken(string ordner, string ziel, List<string> log)
        {
            try
            {
                string taskleiste = TaskleistenOrdner(ziel);
                if (!Directory.Exists(taskleiste)) return;
                foreach (var lnk in Directory.GetFiles(taskleiste, "*.lnk"))
                {
                    string z = Verknuepfen.ZielLesen(lnk);
                    if (z == "" || !Darin(Voll(z), ordner)) continue;     // nur unsere Pins, fremde liegen lassen
                    Pins.Add(lnk);
                    log.Add("        Taskleisten-Pin gemerkt: " + Path.GetFileName(lnk));
                }
            }
            catch { }
        }

        /// <summary>LANVEDOR-Markierung gesehen: was im alten Ordner REINGEHÖRT (Extras, eigene
        /// Verknüpfungen, weitere Programme) mit aufräumen. Laufen Programme aus dem Ordner noch,
        /// werden sie beendet, sonst lässt der Ordner sich nicht löschen (Datei-Sperre).</summary>
        static void OrdnerAbraeumen(string ordner, string marker, List<string> log, string ziel = "")
        {
            // Pins are recorded before any process is stopped or file deleted, because once the
            // old exe is gone its pin can no longer be matched to this folder.
            PinsMerken(ordner, ziel, log);
            JWert m;
            try { m = JWert.Lesen(File.ReadAllText(marker)); } catch { m = JWert.Nichts; }
            // Our own process is skipped by this id, so the installer never ends itself even when
            // it runs from inside the old folder.
            int meinerPid = System.Diagnostics.Process.GetCurrentProcess().Id;
            foreach (var p in System.Diagnostics.Process.GetProcesses())
            {
                try
                {
                    if (p.Id == meinerPid) continue;                          // nicht sich selbst
                    string exe = p.MainModule?.FileName ?? "";
                    if (exe == "" || !Darin(Voll(exe), ordner)) continue;
                    log.Add("        läuft noch: " + p.ProcessName + " (" + p.Id + ") – wird beendet");
                    try { p.CloseMainWindow(); } catch { }
                    // Each program first gets 2.5 seconds to close its main window on its own;
                    // only then is it killed, and the kill waits at most 3 more seconds.
                    if (!p.WaitForExit(2500)) { try { p.Kill(); p.WaitForExit(3000); } catch { } }
                }
                catch { }
                finally { p.Dispose(); }
            }
            Ruhig(() => WeitereProgramme.Entfernen(ordner));
            Ruhig(() => Zusatz.Entfernen(ordner));
            Ruhig(() => Lanvedor.InstallerHost.Entfernen.Alles(ordner,
                m["verknuepfung"].AlsText(""), m["startmenuName"].AlsText(""), m["desktopName"].AlsText(""),
                m["regId"].AlsText(""), m["dateiEndung"].AlsText(""), m["dateiProgId"].AlsText(""),
                "", "", "", "", true, m["oeffnenMit"].AlsText(""), m["oeffnenMitExe"].AlsText(""),
                m["oeffnenMitProgId"].AlsText(""), m["dateiVerknListe"].AlsText("")));
            // Apps-&-Features-Eintrag des VORGÄNGERS (Marker-Reg-ID) mit weg
            string rid = m["regId"].AlsText("");
            // Only ids with the LANVEDOR- prefix are deleted, so a marker holding some other regId
            // can never remove a foreign Apps & Features entry.
            if (rid.StartsWith("LANVEDOR-", StringComparison.OrdinalIgnoreCase))
                foreach (var (w, ansicht) in Wurzeln())
                    Ruhig(() =>
                    {
                        using (var b = RegistryKey.OpenBaseKey(w, ansicht))
                        using (var u = b.OpenSubKey(Uninstall.TrimEnd('\\'), true))
                            u?.DeleteSubKeyTree(rid, false);
                    });
            Lanvedor.InstallerHost.Entfernen.OrdnerWeg(ordner);
            log.Add(Directory.Exists(ordner)
                ? "        alter Ordner teilweise gesperrt – Rest wird beim nächsten Neustart entfernt: " + ordner
                : "        alter Ordner entfernt: " + ordner);
            // Whatever stays locked after the delete attempt is queued for removal at the next
            // restart instead of failing the install.
            if (Directory.Exists(ordner)) Lanvedor.InstallerHost.Entfernen.BeimNeustartWeg(ordner);
        }

        /// <summary>Liste der alten Namen: je Name Vorgänger aus der Registrierung (Benutzer, Computer 64/32)
        /// abbauen – nur Ordner mit LANVEDOR-Markierung, nie den neuen Zielordner. Liefert die Kurzberichte.</summary>
        public static List<string> Entfernen(IEnumerable<string> alteNamen, string ziel, string eigeneRegId)
        {
            var log = new List<string>();
            string eigenerPfad = Voll(ziel);
            foreach (var roh in alteNamen)
            {
                string name = (roh ?? "").Trim();
                if (name == "") continue;
                string alteId = RegIdFuer(name);
                if (alteId == "" || string.Equals(alteId, eigeneRegId, StringComparison.OrdinalIgnoreCase))
                {
                    log.Add("        „" + name + "“ ist dieses Programm selbst – übersprungen.");
                    continue;
                }
                var eintraege = EintraegeLesen(alteId);
                // Ordner-Kandidaten: aus den Registrierungs-Einträgen ODER der alte Ordner daneben
                var kandidaten = new List<string>();
                foreach (var e in eintraege) if (e.Ort != "") kandidaten.Add(e.Ort);
                try
                {
                    // Besides the registry, a folder named after the old name next to the new
                    // target is also tried.
                    string eltern = Path.GetDirectoryName(eigenerPfad);
                    if (!string.IsNullOrEmpty(eltern)) kandidaten.Add(Path.Combine(eltern, name));
                }
                catch { }
                kandidaten = kandidaten.Select(Voll).Where(o => o != "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                bool ordnerAbgeraeumt = false;
                foreach (var o in kandidaten)
                {
                    if (!Directory.Exists(o)) continue;
                    // The check runs in both directions: the old folder may not equal, contain or
                    // lie inside the new target, or the new install would be deleted.
                    if (Gleich(o, eigenerPfad) || Darin(eigenerPfad, o) || Darin(o, eigenerPfad))
                    {
                        log.Add("        „" + name + "“: " + o + " ist der neue Zielordner – bleibt.");
                        continue;
                    }
                    string marker = Path.Combine(o, ".lanvedor-uninstall.json");
                    // Without the marker file a folder is left alone, even if the registry entry
                    // points to it.
                    if (!File.Exists(marker))
                    {
                        log.Add("        „" + name + "“: " + o + " stammt nicht von einem LANVEDOR-Setup (keine Markierung) – bleibt.");
                        continue;
                    }
                    ordnerAbgeraeumt = true;
                    log.Add("        Alte Installation „" + name + "“ gefunden: " + o);
                    OrdnerAbraeumen(o, marker, log, eigenerPfad);
                }
                // Apps-&-Features-Eintrag weg (er zeigt sonst ins Leere) – nie einer auf den neuen Zielordner
                foreach (var e in EintraegeLesen(alteId))
                {
                    // An entry whose folder still has a marker was either cleared above or
                    // deliberately kept (for instance as the target), so its registry key is not
                    // touched here.
                    bool geschuetzt = e.Ort != "" && Directory.Exists(e.Ort)
                        && File.Exists(Path.Combine(e.Ort, ".lanvedor-uninstall.json"));
                    // An entry that points at the new target or above it is skipped entirely, not
                    // even its shortcuts are removed.
                    if (e.Ort != "" && (Gleich(Voll(e.Ort), eigenerPfad) || Darin(eigenerPfad, Voll(e.Ort))))
                        continue;
                    if (!geschuetzt)
                    {
                        // With no marker to read, the old name stands in for the shortcut, start
                        // menu and desktop names when removing leftovers.
                        Ruhig(() => Lanvedor.InstallerHost.Entfernen.Alles(e.Ort == "" ? "" : Voll(e.Ort), name, name, name, alteId,
                            "", "", "", "", "", "", true, "", "", "", ""));
                        Ruhig(() =>
                        {
                            // The parent key is taken from the stored path, so the delete happens
                            // in the same hive and view the entry was found in.
                            using (var u = e.Wurzel.OpenSubKey(e.Pfad.Substring(0, e.Pfad.LastIndexOf('\\')), true))
                                u?.DeleteSubKeyTree(alteId, false);
                        });
                        if (!ordnerAbgeraeumt)
                            log.Add("        Rest von „" + name + "“ aus Apps & Features entfernt (Ordner gab es nicht mehr).");
                    }
                }
                // eintraege holds the first read; the second read above sees the registry after
                // the folders were cleared.
                if (!ordnerAbgeraeumt && !eintraege.Any())
                    log.Add("        „" + name + "“: nichts installiert – nichts zu tun.");
            }
            return log;
        }

        sealed class Eintrag { public RegistryKey Wurzel; public string Pfad = ""; public string Ort = ""; }

        /// <summary>Drei Registry-Ansichten: Benutzer, Computer 64 Bit und Computer 32 Bit (WOW6432Node).</summary>
        static IEnumerable<(RegistryHive, RegistryView)> Wurzeln()
        {
            yield return (RegistryHive.CurrentUser,  RegistryView.Default);
            yield return (RegistryHive.LocalMachine, RegistryView.Registry64);
            yield return (RegistryHive.LocalMachine, RegistryView.Registry32);
        }

        static List<Eintrag> EintraegeLesen(string regId)
        {
            var liste = new List<Eintrag>();
            foreach (var (w, ansicht) in Wurzeln())
                try
                {
                    // The base key is not disposed here because the entry keeps it for the later
                    // delete.
                    var basis = RegistryKey.OpenBaseKey(w, ansicht);
                    using (var k = basis.OpenSubKey(Uninstall + regId))
                        if (k != null) liste.Add(new Eintrag { Wurzel = basis, Pfad = Uninstall + regId,
                            Ort = (k.GetValue("InstallLocation") as string ?? "").Trim().Trim('"') });
                }
                catch { }
            return liste;
        }
    }
}
