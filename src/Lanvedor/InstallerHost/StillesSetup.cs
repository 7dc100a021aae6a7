// StillesSetup - installiert oder deinstalliert ohne Installer-Fenster.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Lanvedor.InstallerHost
{
    /// <summary>
    /// Static entry point for installing or uninstalling without a window. It chooses a branch,
    /// runs it and logs each step to a log in the temp folder. It returns an integer exit code,
    /// normally one of the constants below.
    /// </summary>
    internal static class StillesSetup
    {
        // Rueckgabecodes wie InnoSetup, soweit passend.
        internal const int Erfolg = 0;
        /// <summary>
        /// Used as the fallback when an exception escapes Ausfuehren and when the windowless
        /// uninstall reports a nonzero result. Bedeutung also maps any unlisted code to the same
        /// text.
        /// </summary>
        internal const int Fehler = 1;
        internal const int KeineRechte = 2;
        internal const int ProgrammLaeuft = 3;
        internal const int Schreibfehler = 4;
        internal const int KeinPlatz = 5;
        internal const int WebView2Fehlt = 6;
        internal const int PaketKaputt = 7;
        /// <summary>
        /// Returned when the installer ran but Installation listed failures, none of which starts
        /// with "Programmdateien".
        /// </summary>
        internal const int Teilweise = 8;
        /// <summary>
        /// Both describe runs that changed nothing. Installieren gets these codes from
        /// Versionswache.Rueckgabe rather than naming the constants itself.
        /// </summary>
        internal const int BereitsInstalliert = 9;
        internal const int NeuereInstalliert = 10;

        /// <summary>
        /// Arguments are trimmed and lower-cased before the comparison, so "/S" or " -VerySilent "
        /// also match.
        /// </summary>
        private static readonly string[] Schalter = new[] { "/s", "-s", "/silent", "-silent", "/verysilent", "-verysilent" };
        /// <summary>
        /// Marker appended to the arguments of the elevated child. If it arrives again without
        /// admin rights, the elevation did not help, and the run stops instead of asking again in a
        /// loop.
        /// </summary>
        private const string Erhoeht = "--lanvedor-still-erhoeht";

        // Kennung der WebView2-Laufzeit.
        private const string WebView2Kennung = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        // Hat das Programm einen Schalter fuer den stillen Lauf bekommen?
        public static bool Gewuenscht(string[] args)
        {
            // These modes belong to the windowed program and override any silent switch, so
            // "--reparieren /s" returns false.
            if (args.Any(a => a == "--reparieren" || a == "--nur-installieren" || a == "--fenster-messen"))
            {
                return false; // eigene Wege des Fensterprogramms
            }
            // A null argument is treated as empty text, so Trim cannot throw.
            return args.Any(a => Schalter.Contains((a ?? "").Trim().ToLowerInvariant()));
        }

        // ----------------------------------------------------------------
        // Einstieg
        // ----------------------------------------------------------------
        public static int Ausfuehren(string[] args)
        {
            int code;
            try
            {
                // Runs inside the try, so a failure here is logged and ends as Fehler.
                Mitgebracht.Einhaengen();
                // The log is appended to across runs, so a line of 64 dashes marks where this run
                // starts.
                Protokoll(new string('-', 64));
                Protokoll("Stilles Setup, Aufruf: " + Environment.CommandLine);
                Protokoll("Adminrechte: " + (Program.SchonAdmin() ? "ja" : "nein"));

                // Liegt ein Deinstallationsauftrag neben der eigenen Datei, wird deinstalliert.
                var dein = Path.Combine(Path.GetDirectoryName(Anwendung.EigenerPfad) ?? "", ".lanvedor-uninstall.json");
                // The order file next to the running executable is enough to choose uninstall,
                // even without --uninstall.
                if (args.Contains("--uninstall") || File.Exists(dein))
                    code = Deinstallieren(args);
                else
                    code = Installieren(args);
            }
            catch (Exception ex)
            {
                // Any exception from either branch is logged with its full text and becomes Fehler
                // instead of propagating.
                Protokoll("FEHLER  " + ex);
                code = Fehler;
            }
            // Logged on every path, including the exception path, before the code is returned.
            Protokoll("Ende, Rückgabewert " + code + " (" + Bedeutung(code) + ")");
            return code;
        }

        /// <summary>
        /// Passes version, setup name, product, update id and update folder to
        /// Aufraeumen.BeimStart, with an empty string for each missing key. A missing or unreadable
        /// config is ignored here because Installieren checks the file right afterwards and reports
        /// PaketKaputt.
        /// </summary>
        private static void AufraeumenBeimStart(string cfgPfad)
        {
            try
            {
                var cfg = JWert.Lesen(File.ReadAllText(cfgPfad));
                Aufraeumen.BeimStart(cfg["version"].AlsText(""), cfg["setupName"].AlsText(""),
                    cfg["produkt"].AlsText(""), cfg["updateKennung"].AlsText(""),
                    cfg["updateOrdner"].AlsText(""));
            }
            catch { /* config.json faellt gleich geordnet aus */ }
        }

        /// <summary>
        /// The steps are ordered so that the version, target path, rights, running processes,
        /// program data and free space are all checked before Installation writes to the target.
        /// The temp work folder is removed in the finally on every return.
        /// </summary>
        private static int Installieren(string[] args)
        {
            // The process id plus the current tick count make the work folder unique across
            // parallel and repeated runs.
            var arbeitSeparat = Path.Combine(Path.GetTempPath(), "lanvedor-still-" + Anwendung.EigeneNummer + "-" + DateTime.Now.Ticks);
            try
            {
                // 1) das eingehaengte Paket finden
                long pOff, pLen, nOff, nLen; string pPfad, nPfad;
                // Gives the file path, offset and length of the embedded package, which the next
                // step unpacks with a filter that excludes program content.
                if (!Paket.Finden(out pPfad, out pOff, out pLen))
                { Protokoll("FEHLER  Kein Paket in " + Anwendung.PaketPfad); return PaketKaputt; }

                // 2) nur die Einstellungen auspacken - die Programmdaten kommen
                //    erst, wenn der Zielordner steht.
                try { Paket.Auspacken(pPfad, pOff, pLen, arbeitSeparat, null, n => !Paket.IstProgrammInhalt(n)); }
                catch (Exception ex) { Protokoll("FEHLER  Einstellungen auspacken: " + ex.Message); return PlatzOder(Path.GetTempPath(), PaketKaputt); }
                var cfgPfad = Path.Combine(arbeitSeparat, "config.json");
                // Cleanup runs before the existence check, using whatever config the first unpack
                // produced.
                AufraeumenBeimStart(cfgPfad);
                if (!File.Exists(cfgPfad))
                { Protokoll("FEHLER  config.json fehlt im Paket."); return PaketKaputt; }
                // A parse error here is not caught locally; it reaches Ausfuehren and becomes
                // Fehler.
                var cfg = JWert.Lesen(File.ReadAllText(cfgPfad));

                Protokoll("Produkt: " + cfg["produkt"].AlsText("") + " " + cfg["version"].AlsText(""));

                // Gleiche oder neuere Version installiert: nichts aendern.
                string installiert;
                // Only Frei lets the install continue. Gleich is logged as the same version, and
                // every other result is logged as a newer version. Versionswache.Rueckgabe
                // supplies the exit code in both cases.
                var versionswache = Versionswache.Pruefen(cfg, out installiert);
                if (versionswache == Versionswache.Ergebnis.Gleich)
                    { Protokoll("Diese Version ist bereits installiert: " + installiert + " - es wird nichts geändert."); return Versionswache.Rueckgabe(versionswache); }
                if (versionswache != Versionswache.Ergebnis.Frei)
                    { Protokoll("Eine neuere Version ist installiert: " + installiert + " - es wird nichts geändert."); return Versionswache.Rueckgabe(versionswache); }

                // 3) Zielordner: /D= schlaegt config.startpfad.
                string ziel = ZielAusBefehlszeile();
                // Example of the order: "/D=E:\Tools" yields E:\Tools even if config has a
                // startpfad. Without /D=, StandardZiel decides.
                if (ziel == "") ziel = StandardZiel(cfg);
                // Placeholders are resolved first, then the path is made absolute. An invalid path
                // throws and is reported as Schreibfehler.
                try { ziel = Path.GetFullPath(PfadAufloesen(ziel)); }
                catch (Exception ex) { Protokoll("FEHLER  Ungültiger Zielordner '" + ziel + "': " + ex.Message); return Schreibfehler; }
                Protokoll("Zielordner: " + ziel);

                // 3b) Rechte klaeren, je nachdem, was dieses Paket verlangt
                if (!Program.SchonAdmin() && (Program.AdminNoetig(cfg) || !Bruecke.Beschreibbar(ziel)))
                {
                    // The marker shows this process is already the elevated child, so a further
                    // prompt would loop.
                    if (args.Contains(Erhoeht)) { Protokoll("FEHLER  Auch nach der Admin-Abfrage keine Adminrechte."); return KeineRechte; }
                    // RechteStarter gives an executable and extra arguments. If that executable is
                    // not this program's own file, its folder is deleted once the child has ended.
                    var (exe, zusatz) = Program.RechteStarter();
                    // The child gets the original arguments up to /D=, then the marker, the extra
                    // arguments and the resolved target as /D=. Its exit code becomes the result
                    // of this run.
                    try { return ErhoehtNeuStarten(exe, Weitergabe(args) + zusatz + " /D=" + ziel); }
                    finally { if (!string.Equals(exe, Anwendung.EigenerPfad, StringComparison.OrdinalIgnoreCase)) { try { Directory.Delete(Path.GetDirectoryName(exe), true); } catch { } } }
                }
                // Checked again for processes that already have admin rights, because the target
                // can still be unwritable for them.
                if (!Bruecke.Beschreibbar(ziel))
                { Protokoll("FEHLER  In den Zielordner lässt sich nicht schreiben."); return Schreibfehler; }

                // 4) laufendes Programm im Ziel beenden, sonst blockieren die Exes
                StillBeenden(ziel);
                // Rescan after StillBeenden. Anything still running from the target aborts the run
                // with ProgrammLaeuft.
                var running = LaufendeProgramme(ziel);
                if (running.Count > 0)
                { Protokoll("FEHLER  Programm läuft noch: " + string.Join(", ", running)); return ProgrammLaeuft; }

                // 5) Programmdaten auspacken
                if (!Paket.NutzlastFinden(out nPfad, out nOff, out nLen))
                { Protokoll("FEHLER  Programmdaten nicht gefunden."); return PaketKaputt; }
                // The filter here is the complement of the one used in step 2, and both unpack
                // into the same work folder.
                try { Paket.Auspacken(nPfad, nOff, nLen, arbeitSeparat, null, Paket.IstProgrammInhalt); }
                catch (Exception ex) { Protokoll("FEHLER  Programmdaten auspacken: " + ex.Message); return PlatzOder(Path.GetTempPath(), PaketKaputt); }

                // 6) Platz im Ziel: Programmdaten + Behaelter abzueglich dessen,
                //    was vom Vorgaenger schon dort liegt
                var bedarf = Groesse(Path.Combine(arbeitSeparat, "payload")) + nLen - Groesse(ziel);
                // The requirement is the unpacked payload plus the container length minus the
                // files already in the target. Example: 300 MB + 120 MB − 250 MB = 170 MB.
                var frei = FreierPlatz(ziel);
                // A free value of -1 means unknown and skips the check. If the old installation is
                // larger than the new data, the requirement is negative and the check passes.
                if (frei >= 0 && frei < bedarf)
                { Protokoll("FEHLER  Zu wenig Platz: frei " + (frei / 1048576) + " MB, nötig " + (bedarf / 1048576) + " MB."); return KeinPlatz; }

                // 7) WebView2
                if (!WebView2Da())
                {
                    // Returns Erfolg only if the runtime is detected after its installer has run.
                    // Any other code ends the install before Installation writes anything to the
                    // target.
                    var wv = WebView2Nachinstallieren(arbeitSeparat);
                    if (wv != Erfolg) return wv;
                }

                // 8) Optionen: die Vorgaben des Projekts
                var optionen = StandardOptionen(cfg, Sprache(args, cfg));
                Protokoll("Optionen: " + optionen);

                // 9) installieren
                var inst = new Installation(arbeitSeparat, cfg);
                // Starting at -100 makes sure the first callback, even at 0 %, is logged.
                int letzteProzent = -100;
                inst.Ausfuehren(ziel, Optionen.Lesen(optionen), (prz, text) =>
                {
                    // Logs only after progress rises at least 10 points past the last logged
                    // value. Trace: 0 is logged, 5 is skipped, 12 is logged, 19 is skipped (below
                    // 22), 25 is logged.
                    if (prz >= letzteProzent + 10) { letzteProzent = prz; Protokoll("  " + prz + " %  " + text); }
                });

                foreach (var f in inst.Fehlschlaege) Protokoll("FEHLER  " + f);

                // Failures in the program files count as a write error, or as KeinPlatz when the
                // target drive has less than 16 MB free.
                if (inst.Fehlschlaege.Any(f => f.StartsWith("Programmdateien", StringComparison.Ordinal)))
                    return PlatzOder(ziel, Schreibfehler);
                if (inst.Fehlschlaege.Count > 0) return Teilweise;

                Protokoll("Installiert nach " + ziel);
                // Set only here, on full success, before the finally hands the work folder to
                // Aufraeumen.NachEnde.
                Aufraeumen.Gelungen = true;
                return Erfolg;
            }
            finally
            {
                // A failed delete is ignored, and NachEnde still receives the path.
                try { if (Directory.Exists(arbeitSeparat)) Directory.Delete(arbeitSeparat, true); } catch { }
                Aufraeumen.NachEnde(arbeitSeparat);
            }
        }

        // ----------------------------------------------------------------
        // Deinstallation: eigenen Ordner wegraeumen
        // ----------------------------------------------------------------
        private static int Deinstallieren(string[] args)
        {
            // Uninstall works on the folder of the running executable; a /D= argument plays no
            // part.
            var ziel = Path.GetDirectoryName(Anwendung.EigenerPfad) ?? "";
            Protokoll("Deinstallation in " + ziel);
            // Unlike install, only whether this folder can be written to decides on elevation. The
            // child is the same executable with the forwarded arguments and the marker.
            if (!Program.SchonAdmin() && !Bruecke.Beschreibbar(ziel))
            {
                if (args.Contains(Erhoeht)) { Protokoll("FEHLER  Auch nach der Admin-Abfrage keine Adminrechte."); return KeineRechte; }
                return ErhoehtNeuStarten(Anwendung.EigenerPfad, Weitergabe(args));
            }
            StillBeenden(ziel);
            // Same check as in install: after the polite close and kill, any remaining process
            // inside the folder stops the uninstall with ProgrammLaeuft.
            var running = LaufendeProgramme(ziel);
            if (running.Count > 0)
            { Protokoll("FEHLER  Programm läuft noch: " + string.Join(", ", running)); return ProgrammLaeuft; }

            // Dasselbe Werk wie das Fenster - nur ohne das Fenster.
            return Program.DeinstallationOhneFenster() == 0 ? Erfolg : Fehler;
        }

        /// <summary>
        /// Shell execute with the "runas" verb brings up the Windows elevation prompt. This waits
        /// for the child and returns its exit code unchanged, so the code may lie outside the
        /// constants above.
        /// </summary>
        private static int ErhoehtNeuStarten(string exe, string argumente)
        {
            Protokoll("Neustart mit Admin-Abfrage: " + exe + " " + argumente);
            try
            {
                var psi = new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden, Arguments = argumente };
                using (var p = Process.Start(psi))
                {
                    // With shell execute, Process.Start can return null when no new process was
                    // started.
                    if (p == null) return KeineRechte;
                    p.WaitForExit();
                    Protokoll("Lauf mit Adminrechten endete mit " + p.ExitCode);
                    return p.ExitCode;
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            { Protokoll("FEHLER  Admin-Abfrage: " + ex.Message + " (" + ex.NativeErrorCode + ")"); return KeineRechte; }
        }

        /// <summary>
        /// Example: {"/s", "--paket", "x.bin", "/D=C:\Ziel"} gives "/s --lanvedor-still-erhoeht".
        /// "/s" is kept and passed through Program.Q, "--paket" and its value are skipped, and
        /// "/D=" ends the loop. Everything from the first /D= on is dropped, because the caller
        /// appends the target.
        /// </summary>
        private static string Weitergabe(string[] args)
        {
            var argumente = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                // The value after --paket is skipped together with the switch.
                if (args[i] == "--paket") { i++; continue; }
                if (args[i].StartsWith("/D=", StringComparison.OrdinalIgnoreCase)) break; // haengt separat wieder an
                // An existing marker is removed, so it is appended exactly once below.
                if (args[i] == Erhoeht) continue;
                argumente.Add(Program.Q(args[i]));
            }
            argumente.Add(Erhoeht);
            return string.Join(" ", argumente);
        }

        // ----------------------------------------------------------------
        // Hilfen
        // ----------------------------------------------------------------

        // /D= von der Befehlszeile, auch der in " um den Wert (Inno schreibt /D="E:\..." so).
        private static string ZielAusBefehlszeile()
        {
            // Captures everything after /D= up to the end of the raw command line. A path with
            // spaces therefore needs no quotes, but /D= has to come last. Example: `/s
            // /D="E:\Meine Apps"` captures `"E:\Meine Apps"`, which the trims reduce to E:\Meine
            // Apps.
            var m = System.Text.RegularExpressions.Regex.Match(Environment.CommandLine, "(?:^|\\s)\"?/D=(.*)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            if (!m.Success) return "";
            return m.Groups[1].Value.Trim().Trim('"').Trim();
        }

        // Standardzielordner, wenn config.startpfad keine feste Stelle vorgibt.
        private static string StandardZiel(JWert cfg)
        {
            // Order: startpfad, then startpfadAufgeloest, then a folder under C:\Program Files
            // named after the product, or "Programm" if there is no product name. Example: produkt
            // "Demo" gives C:\Program Files\Demo.
            var s = cfg["startpfad"].AlsText("").Trim();
            if (s == "") s = cfg["startpfadAufgeloest"].AlsText("").Trim();
            if (s == "")
            {
                var produkt = cfg["produkt"].AlsText("").Trim();
                s = "C:\\Program Files\\" + (produkt == "" ? "Programm" : produkt);
            }
            return s;
        }

        // Platzhalter {NAME} aus Umgebungsvariablen, danach %...%-Variablen.
        private static string PfadAufloesen(string p)
        {
            // Only names of upper-case letters in braces are replaced, for example {LOCALAPPDATA}.
            // An unknown name keeps its braces, and %...% variables are expanded afterwards.
            var s = System.Text.RegularExpressions.Regex.Replace(
                p ?? "",
                "\\{([A-Z]+)\\}",
                m => Environment.GetEnvironmentVariable(m.Groups[1].Value) ?? m.Value);
            return System.Environment.ExpandEnvironmentVariables(s);
        }

        // Sprache: /LANG= -> Sprachenliste des Projekts -> config.sprache1Code -> "de".
        private static string Sprache(string[] args, JWert cfg)
        {
            // Fallback used for no /LANG= and for unknown codes.
            var fest = cfg["sprache1Code"].AlsText("").Trim(); if (fest == "") fest = "de";
            // The last /LANG= or -LANG= wins. Substring(6) removes the six-character prefix, and
            // the value is lower-cased, so "/LANG=EN" gives "en".
            var lang = args.Select(a => a ?? "").Where(a => a.StartsWith("/LANG=", StringComparison.OrdinalIgnoreCase) || a.StartsWith("-LANG=", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(6).Trim().ToLowerInvariant()).LastOrDefault();
            if (string.IsNullOrEmpty(lang)) return fest;
            // Checks slots sprache1Code to sprache12Code. Slots 1 and 2 default to "de" and "en",
            // so those codes are accepted even when config lists no languages. The config's own
            // spelling of the code is returned.
            for (int n = 1; n <= 12; n++)
            {
                var code = cfg["sprache" + n + "Code"].AlsText(n == 1 ? "de" : n == 2 ? "en" : "").Trim();
                if (string.Equals(code, lang, StringComparison.OrdinalIgnoreCase)) return code;
            }
            Protokoll("Sprache '" + lang + "' kennt das Projekt nicht - nehme " + fest + ".");
            return fest;
        }

        // Optionen fuer den stillen Aufruf: die Checkboxen des Projekts mit ihren Vorgaben.
        private static string StandardOptionen(JWert cfg, string sprache)
        {
            // Any enabled component whose name in any stored language contains "desktop", "verkn"
            // or "shortcut" turns the global desktop shortcut on.
            var desktopName = new System.Text.RegularExpressions.Regex("desktop|verkn|shortcut", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            bool desktopIcon = false;
            var komponenten = cfg["komponenten"].Liste.ToList();
            // The German component list is used only when the general list is empty.
            if (komponenten.Count == 0) komponenten = cfg["komponenten_de"].Liste.ToList();
            foreach (var c in komponenten)
            {
                if (c["an"].AlsSchalter(false))
                {
                    var namen = new List<string> { c["name"].AlsText(""), c["name_de"].AlsText(""), c["name_en"].AlsText(""), c["name_l3"].AlsText(""), c["name_3"].AlsText("") };
                    // Values stored under "name" itself, such as per-language entries, are checked
                    // as well.
                    namen.AddRange(c["name"].Werte.Select(w => w.AlsText("")));
                    if (namen.Any(n => n != "" && desktopName.IsMatch(n))) desktopIcon = true;
                }
            }
            var checkboxen = new List<string>();
            foreach (var element in cfg["elemente"].Werte)
            {
                foreach (var k in element.Liste)
                {
                    var typ = k["typ"].AlsText("");
                    if (typ == "checkbox")
                    {
                        var fall = k["funktion"].AlsText("");
                        if (fall == "") fall = "keine";
                        // A checkbox counts as checked unless anGesetzt reads as no.
                        var an = !k["anGesetzt"].IstNein;
                        checkboxen.Add(Json.Objekt(new[] { "funktion", Json.Text(fall), "an", Json.Schalter(an) }));
                        // A checked checkbox with this function also sets the global desktop flag.
                        if (an && fall == "desktopVerknuepfung") desktopIcon = true;
                    }
                    else if (typ == "kompbox")
                    {
                        foreach (var e in k["eintraege"].Liste)
                        {
                            var fall = e["funktion"].AlsText("");
                            if (fall == "") fall = "keine";
                            // Mandatory entries count as checked whatever their own "an" value
                            // says.
                            var an = e["pflicht"].AlsSchalter(false) || e["an"].AlsSchalter(false);
                            var programm = e["programm"].AlsText("");
                            checkboxen.Add(programm == ""
                                ? Json.Objekt(new[] { "funktion", Json.Text(fall), "an", Json.Schalter(an) })
                                : Json.Objekt(new[] { "funktion", Json.Text(fall), "an", Json.Schalter(an), "programm", Json.Text(programm) }));
                            // Only entries without a program set the global flag; entries with a
                            // program carry the choice in their own record.
                            if (an && fall == "desktopVerknuepfung" && programm == "") desktopIcon = true;
                        }
                    }
                }
            }
            // Gives an object with desktopVerknuepfung, sprache and the checkbox records.
            // Optionen.Lesen parses it for Installation.
            return Json.Objekt(new[] { "desktopVerknuepfung", Json.Schalter(desktopIcon), "sprache", Json.Text(sprache), "checkboxen", Json.Feld(checkboxen) });
        }

        // ----------------------------------------------------------------
        // Prozesse im Zielordner
        // ----------------------------------------------------------------
        private static void StillBeenden(string ordner)
        {
            // Best effort: any error ends the method silently, and LaufendeProgramme afterwards
            // decides whether to abort.
            try
            {
                if (string.IsNullOrEmpty(ordner) || !Directory.Exists(ordner)) return;
                // The trailing backslash keeps C:\App from matching C:\App2\tool.exe.
                var ziel = ordner.TrimEnd('\\') + "\\";
                var eigene = Anwendung.EigeneNummer;
                var liste = new List<Process>();
                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        // The own process is skipped, so a setup started from the target does not
                        // end itself.
                        if (p.Id == eigene) continue;
                        var pfad = Bruecke.ProzessPfad(p);
                        // Matched processes stay in the list undisposed until the end; all others
                        // are disposed in the finally.
                        if (pfad != null && pfad.StartsWith(ziel, StringComparison.OrdinalIgnoreCase)) liste.Add(p);
                    }
                    catch { }
                    finally { if (!liste.Contains(p)) p.Dispose(); }
                }
                if (liste.Count == 0) return;
                Protokoll("Programm läuft noch - wird beendet: " + liste.Count + " Prozess(e)");
                // Close requests first. The loop then polls every 200 ms for up to 5 seconds, and
                // anything still alive is killed with a wait of up to 3 seconds.
                foreach (var p in liste) { try { p.CloseMainWindow(); } catch { } }
                var bis = DateTime.Now.AddSeconds(5);
                while (DateTime.Now < bis && liste.Exists(p => { try { return !p.HasExited; } catch { return false; } })) Thread.Sleep(200);
                // A process whose state can no longer be read is treated as ended and left alone.
                foreach (var p in liste) { try { if (!p.HasExited) { p.Kill(); p.WaitForExit(3000); } } catch { } }
                foreach (var p in liste) p.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Lists "file.exe (pid)" for each process started from inside the folder, except this one,
        /// and disposes every process. A missing folder gives an empty list.
        /// </summary>
        private static List<string> LaufendeProgramme(string ordner)
        {
            var liste = new List<string>();
            if (string.IsNullOrEmpty(ordner) || !Directory.Exists(ordner)) return liste;
            var ziel = ordner.TrimEnd('\\') + "\\";
            var eigene = Anwendung.EigeneNummer;
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id == eigene) continue;
                    var pfad = Bruecke.ProzessPfad(p);
                    if (pfad != null && pfad.StartsWith(ziel, StringComparison.OrdinalIgnoreCase))
                        liste.Add(Path.GetFileName(pfad) + " (" + p.Id + ")");
                }
                catch { }
                finally { p.Dispose(); }
            }
            return liste;
        }

        // ----------------------------------------------------------------
        // WebView2
        // ----------------------------------------------------------------
        internal static bool WebView2Da()
        {
            var orte = new[]
            {
                new { Nest = Microsoft.Win32.RegistryHive.LocalMachine, Pfad = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\" + WebView2Kennung },
                new { Nest = Microsoft.Win32.RegistryHive.LocalMachine, Pfad = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + WebView2Kennung },
                new { Nest = Microsoft.Win32.RegistryHive.CurrentUser,  Pfad = @"Software\Microsoft\EdgeUpdate\Clients\" + WebView2Kennung }
            };
            foreach (var o in orte)
            {
                try
                {
                    // The 64-bit view makes the WOW6432Node path reach the 32-bit key directly. A
                    // missing key leaves k null, so v becomes null.
                    using (var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(o.Nest, Microsoft.Win32.RegistryView.Registry64))
                    using (var k = hive.OpenSubKey(o.Pfad))
                    {
                        var v = k?.GetValue("pv") as string;
                        if (!string.IsNullOrWhiteSpace(v) && v != "0.0.0.0")
                        { Protokoll("WebView2-Laufzeit: " + v); return true; }
                    }
                }
                catch { }
            }
            return false;
        }

        // Fehlt: einen beigelegten WebView2-Installer suchen und still ausfuehren.
        // Suchorte: Arbeitsordner, dessen extras und payload, der Ordner der Setup-Datei.
        private static int WebView2Nachinstallieren(string arbeit)
        {
            Protokoll("WebView2-Laufzeit fehlt - suche einen beigelegten Installer.");
            // Search order: the work folder, its extras and payload subfolders, then the folder of
            // the package file. The first folder with a match wins.
            var orte = new[] { arbeit, Path.Combine(arbeit, "extras"), Path.Combine(arbeit, "payload"), Path.GetDirectoryName(Anwendung.PaketPfad) ?? "" };
            string setup = null;
            foreach (var o in orte.Where(Directory.Exists))
            {
                // Within a folder, the bootstrapper file name is preferred over the standalone
                // installer pattern.
                setup = Directory.GetFiles(o, "MicrosoftEdgeWebview2Setup.exe").FirstOrDefault()
                     ?? Directory.GetFiles(o, "MicrosoftEdgeWebView2RuntimeInstaller*.exe").FirstOrDefault();
                if (setup != null) break;
            }
            if (setup == null)
            {
                Protokoll("FEHLER  Kein WebView2-Installer beigelegt (MicrosoftEdgeWebview2Setup.exe).");
                return WebView2Fehlt;
            }
            try
            {
                Protokoll("Starte " + setup + " /silent /install");
                var psi = new ProcessStartInfo(setup, "/silent /install") { UseShellExecute = false, CreateNoWindow = true };
                using (var p = Process.Start(psi))
                {
                    // Waits up to 900000 ms, which is 15 minutes. A timeout or no process counts
                    // as WebView2Fehlt.
                    if (p == null || !p.WaitForExit(900000)) { Protokoll("FEHLER  WebView2-Installer kam nicht zum Ende."); return WebView2Fehlt; }
                    // The installer's exit code is only logged; the result depends on the registry
                    // check that follows.
                    Protokoll("WebView2-Installer endete mit " + p.ExitCode);
                }
            }
            catch (Exception ex) { Protokoll("FEHLER  WebView2-Installer: " + ex.Message); return WebView2Fehlt; }
            return WebView2Da() ? Erfolg : WebView2Fehlt;
        }

        // ----------------------------------------------------------------
        // Platz, Paket, Groesse
        // ----------------------------------------------------------------
        private static long Groesse(string ordner)
        {
            // Sums every file below the folder. Any error, such as an unreadable subfolder, gives
            // 0. For the target that means nothing is subtracted from the requirement.
            try
            {
                if (!Directory.Exists(ordner)) return 0;
                return Directory.GetFiles(ordner, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
            }
            catch { return 0; }
        }

        // Freier Platz auf dem Laufwerk des Ordners, -1 wenn unbekannt.
        private static long FreierPlatz(string ordner)
        {
            try
            {
                // AvailableFreeSpace is the space available to the current user. Errors, such as a
                // root DriveInfo rejects, give -1.
                return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(ordner))).AvailableFreeSpace;
            }
            catch { return -1; }
        }

        // Unter 16 MB frei gilt ein Fehler als Platzmangel.
        private static int PlatzOder(string ordner, int sonst)
        {
            long frei = FreierPlatz(ordner);
            // 0x1000000 bytes is 16 MB. Example: 10 MB free gives KeinPlatz, and 20 MB free or
            // unknown space keeps the given code.
            if (frei < 0 || frei >= 0x1000000) return sonst;
            return KeinPlatz;
        }

        // ----------------------------------------------------------------
        // Protokoll, Rueckgabecodes
        // ----------------------------------------------------------------
        private static void Protokoll(string zeile)
        {
            // Each line carries a timestamp and the process id, so lines from the parent and from
            // the elevated child can be told apart. Write failures are ignored.
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "LANVEDOR-Setup.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + Anwendung.EigeneNummer + "] " + zeile + "\r\n", Encoding.UTF8); }
            catch { }
        }

        private static string Bedeutung(int code)
        {
            // Fehler and any unlisted code, such as an exit code passed through from the elevated
            // child, are shown as "Fehler".
            switch (code)
            {
                case Erfolg: return "Erfolg";
                case KeineRechte: return "keine Adminrechte / Abfrage abgelehnt";
                case ProgrammLaeuft: return "Programm läuft noch";
                case Schreibfehler: return "Schreibfehler";
                case KeinPlatz: return "zu wenig Platz";
                case WebView2Fehlt: return "WebView2 fehlt";
                case PaketKaputt: return "Setup-Datei beschädigt";
                case Teilweise: return "installiert, Nebenschritt fehlgeschlagen";
                case BereitsInstalliert: return "diese Version ist bereits installiert, nichts getan";
                case NeuereInstalliert: return "neuere Version installiert, nichts getan";
                default: return "Fehler";
            }
        }
    }
}
