using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Lanvedor.InstallerHost;

internal static class Program
{
    internal static System.Threading.Tasks.Task<string>? NutzlastAufgabe;

    internal static  volatile int NutzlastProzent;
    internal static  long NutzlastDauerMs;

    internal static bool ReparaturModus;

    /// <summary>
    /// Wraps the text in double quotes without escaping anything, so it is only suitable for values
    /// that contain no quote character. Use Argument for general command-line values.
    /// </summary>
    internal static string Q(string n)
    {
        return "\"" + n + "\"";
    }

    /// <summary>Ein Argument für die Befehlszeile in Anführungszeichen setzen, mit Maskierung von Anführungszeichen und Backslashes davor.</summary>
    private static string Argument(string s)
    {
        s ??= "";
        var sb = new StringBuilder("\"");
        int bs = 0;
        foreach (var ch in s)
        {
            if (ch == '\\') { bs++; continue; }
            // A run of n backslashes before a quote becomes 2n+1 backslashes followed by the
            // quote. For example, a\"b becomes "a\\\"b".
            if (ch == '"') sb.Append('\\', bs * 2 + 1).Append('"');
            else sb.Append('\\', bs).Append(ch);
            bs = 0;
        }
        // Trailing backslashes are doubled so that the closing quote is not escaped. For example,
        // C:\dir\ becomes "C:\dir\\".
        sb.Append('\\', bs * 2).Append('"');
        return sb.ToString();
    }

    /// <summary>Schon mit erhobenen Rechten gestartet?</summary>
    public static bool SchonAdmin()
    {
        // Any failure to determine the identity counts as not elevated.
        try { using var id = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }

    /// <summary>Liest config.json aus dem angehängten Paket und prüft, ob die Installation Administratorrechte braucht. Ohne Paket oder bei Fehlern: nein.</summary>
    private static bool AdminNoetigLautPaket()
    {
        var arbeit = "";
        try
        {
            if (!Paket.Finden(out var datei, out var start, out var laenge))
                return false;
            // The temporary folder is unique per call; the finally block removes it whatever the
            // outcome.
            arbeit = Path.Combine(Path.GetTempPath(), "lanvedor-cfg-" + DateTime.Now.Ticks);
            // Only entries ending in config.json are unpacked, which keeps this check cheap before
            // elevation.
            Paket.Auspacken(datei, start, laenge, arbeit, null, (n) => n.EndsWith("config.json", StringComparison.OrdinalIgnoreCase));
            var cfg = Path.Combine(arbeit, "config.json");
            if (!File.Exists(cfg))
            {
                // Falls back to the first config.json found in any subfolder if none is at the top
                // level.
                var treffer = Directory.GetFiles(arbeit, "config.json", SearchOption.AllDirectories);
                if (treffer.Length == 0) return false;
                cfg = treffer[0];
            }
            return AdminNoetig(JWert.Lesen(File.ReadAllText(cfg)));
        }
        catch { return false; }
        finally
        {
            try { if (arbeit != "" && Directory.Exists(arbeit)) Directory.Delete(arbeit, true); } catch { }
        }
    }

    /// <summary>Ob die Installation Erhebung braucht - aus der Angabe „adminrechte“ oder, ersatzweise, daraus, ob sie für alle Benutzer ist.</summary>
    internal static bool AdminNoetig(JWert d)
    {
        // The "no" check runs first so that an explicit "no" wins before AlsSchalter interprets
        // the value with its default of true.
        if (d.Hat("adminrechte") && d["adminrechte"].IstNein) return false;
        if (d.Hat("adminrechte")) return d["adminrechte"].AlsSchalter(true);
        // Without an "adminrechte" entry, only the reach "all" (for all users) requires elevation.
        return d["reichweite"].AlsText("") == "all";
    }

    // Zeiten überprüfen
    internal static readonly Stopwatch Uhr = Stopwatch.StartNew();
    internal static readonly List<string> Marken = new List<string>();
    /// <summary>
    /// Errors while recording are swallowed, so timing marks can never break the start.
    /// </summary>
    internal static void Marke(string was) { try { Marken.Add(was + "=" + Uhr.ElapsedMilliseconds); } catch { } }

    internal static volatile string NutzlastDatei = "";

    /// <summary>Setzt eine Marke und hängt sie sofort an die Datei aus LANVEDOR_STARTMARKEN an.</summary>
    internal static void MarkeSofort(string was) { Marke(was); try { var z = Environment.GetEnvironmentVariable("LANVEDOR_STARTMARKEN"); if (!string.IsNullOrEmpty(z)) File.AppendAllText(z + ".laufend", was + "\r\n"); } catch { } }

    /// <summary>Die Startdatei und die Zusatzargumente für den erhobenen Lauf. Bei einer großen Datei ohne Deinstallationsbericht wird ein eigener Starter in den Temp-Ordner geschrieben, der das Paket als Argument erhält.</summary>
    internal static (string datei, string argumente) RechteStarter()
    {
        var eigener = Anwendung.EigenerPfad;
        try
        {
            if (Anwendung.FremdesPaket) return (eigener, Paket.ArgumentPaket(Anwendung.PaketPfad));
            var fi = new FileInfo(eigener);
            var altBericht = Path.Combine(fi.DirectoryName ?? "", ".lanvedor-uninstall.json");
            // Below 32 MiB, or when an uninstall report sits beside the program, the program
            // starts itself directly without extra arguments.
            if (fi.Length < 33554432L || File.Exists(altBericht)) return (eigener, "");
            var starter = Path.Combine(Path.Combine(Path.GetTempPath(), "lanvedor-installer-" + Anwendung.EigeneNummer + "-" + DateTime.Now.Ticks + "-starter"), fi.Name);
            // The copy written to temp receives the package path as an argument instead of
            // carrying the package itself.
            Paket.WirtSchreiben(eigener, starter);
            return (starter, Paket.ArgumentPaket(eigener));
        }
        catch
        {
            // On any failure, the program falls back to starting itself directly.
            return (eigener, "");
        }
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // Pfad einer ggf. nachgeladenen Paketdatei
        var paketIndex = Array.IndexOf(args, "--paket");
        if (paketIndex >= 0 && paketIndex + 1 < args.Length && File.Exists(args[paketIndex + 1])) Anwendung.PaketPfad = args[paketIndex + 1];
        ReparaturModus = Array.IndexOf(args, "--reparieren") >= 0;
        // Bereits ausgepackter Arbeitsordner - das Entpacken entfällt dann.
        int arbeitIndex = Array.IndexOf(args, "--arbeit"); if (arbeitIndex >= 0 && arbeitIndex + 1 < args.Length) _fertigAusgepackt = args[arbeitIndex + 1];
        // Fester Nebenlauf: eine Instanz installiert im Stillen und meldet den Stand in eine Datei.
        if (args.Length >= 3 && args[0] == "--nur-installieren") { Environment.Exit(StillInstallieren(args[1], args[2])); return; }

        if (Array.IndexOf(args, "--reparieren") >= 0 && Array.IndexOf(args, "--still") >= 0) { _stillerLauf = true; Environment.Exit(ReparaturOhneFenster()); return; }
        if (Array.IndexOf(args, "--deinstallieren") >= 0 && Array.IndexOf(args, "--still") >= 0)
        {
            _stillerLauf = true; Environment.Exit(DeinstallationOhneFenster()); return;
        }

        // --still: Installation ohne Fenster, der Erfolg als Exit-Code.
        if (StillesSetup.Gewuenscht(args)) { _stillerLauf = true; Environment.Exit(StillesSetup.Ausfuehren(args)); return; }

        // --fenster-messen: Messmodus.
        if (Array.IndexOf(args, "--fenster-messen") >= 0) _messen = true;

        // The measuring mode ignores the version guard so that measurements always open a window.
        if (!_messen && Versionswache.FensterlaufBeenden(args)) return;

        // Braucht die Installation laut Paket Administratorrechte und fehlen sie, erhoben neu starten.
        if (!_stillerLauf && !_messen && Versionswache.HinweisArt == "" && AdminNoetigLautPaket() && !SchonAdmin())
        {
            try
            {
                var (starter, zusatz) = RechteStarter();
                var argsMitPfad = new List<string>();
                for (int i = 0; i < args.Length; i++)
                {
                    // The index is advanced past the path value as well; the package path reaches
                    // the new process only through zusatz.
                    if (args[i] == "--paket") { i++; continue; } // der Paketpfad kommt über zusatz
                    argsMitPfad.Add(Argument(args[i]));
                }
                // The program asks for elevation through the shell verb "runas". If the user
                // declines, the exception leads to a start without elevation.
                var p = Process.Start(new ProcessStartInfo(starter) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Normal, Arguments = string.Join(" ", argsMitPfad) + zusatz });
                // The non-elevated process waits for the elevated one and then exits, so two
                // windows never run side by side.
                NachEndeOeffnen.Warten(p);
                Environment.Exit(0);
            }
            catch { /* fällt auf den Start ohne Erhebung zurück */ }
        }

        // The bundled assemblies are hooked in before any form is created.
        Mitgebracht.Einhaengen();
        var teil = Mitgebracht.NativeLaden();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            // A non-null value names a native part that failed to load; the program shows the
            // message and ends without a window.
            if (teil != null)
            {
                MessageBox.Show(Rueckfall.Meldung("mbTeilFehlt") + Environment.NewLine + Environment.NewLine + teil
                                + Environment.NewLine + Environment.NewLine + Rueckfall.Meldung("mbNeuLaden"), "LANVEDOR Installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Starten(args);
        }
        catch (Exception e)
        {
            MessageBox.Show(Rueckfall.Meldung("mbNichtGestartet") + "\n\n" + e.Message, "LANVEDOR Installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // Oberfläche erst hier (und nicht eingebettet in Main), damit der WebView2-Programmsatz nicht schon beim Start von Main
    // geladen wird - sonst käme statt der verständlichen Meldung ein Ladefehler.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Starten(string[] args)
    {
        // Blocks until the window is closed.
        Application.Run(new Fenster(args));
    }

    /// <summary>Deinstallation ohne Fenster: entfernt alles, was in .lanvedor-uninstall.json vermerkt ist, und danach den Programmordner.</summary>
    internal static int DeinstallationOhneFenster()
    {
        var ordner = System.IO.Path.GetDirectoryName(Anwendung.EigenerPfad) ?? "";
        try
        {
            var altPfad = System.IO.Path.Combine(ordner, ".lanvedor-uninstall.json");
            JWert alt = System.IO.File.Exists(altPfad) ? JWert.Lesen(System.IO.File.ReadAllText(altPfad)) : JWert.Nichts;
            string T(string name) => alt[name].AlsText("");
            // Each removal step swallows its own errors so that one failing step does not stop the
            // next.
            try { WeitereProgramme.Entfernen(System.IO.Path.GetDirectoryName(Anwendung.EigenerPfad) ?? ""); } catch { }
            try { Zusatz.Beenden(System.IO.Path.GetDirectoryName(Anwendung.EigenerPfad) ?? ""); Zusatz.Entfernen(System.IO.Path.GetDirectoryName(Anwendung.EigenerPfad) ?? ""); } catch { }
            Entfernen.Alles(ordner, T("verknuepfung"), T("startmenuName"), T("desktopName"), T("regId"), T("dateiEndung"), T("dateiProgId"), "", "", "", "", true, T("oeffnenMit"), T("oeffnenMitExe"), T("oeffnenMitProgId"), T("dateiVerknListe"));
            // The program folder is removed only after this process has ended, because the running
            // executable lives in it.
            Entfernen.OrdnerNachDemEnde(ordner);
            return 0;
        }
        catch
        {
            // Any failure in reading the report or in the removal is reported as exit code 1.
            return 1;
        }
    }

    /// <summary>Reparatur ohne eigenes Fenster: installiert nach der lanvedor-wartung.json im Programmordner neu - in den dort
    /// unter „ziel“ angegebenen Ordner, sonst in den Programmordner. Ist das Ziel nicht beschreibbar, läuft die
    /// Installation in einem erhobenen Nebenlauf.</summary>
    internal static int ReparaturOhneFenster()
    {
        var ordner = System.IO.Path.GetDirectoryName(Anwendung.EigenerPfad) ?? "";
        var pfad = System.IO.Path.Combine(ordner, "lanvedor-wartung.json");
        string ziel = ordner;
        string optionen = "{}";
        if (System.IO.File.Exists(pfad))
        {
            try
            {
                var rohe = System.IO.File.ReadAllText(pfad);
                var w = JWert.Lesen(rohe);
                var wohin = w["ziel"].AlsText("");
                // An empty "ziel" keeps the program folder as the target.
                if (wohin != "") ziel = wohin;
                // The whole raw file is passed on as the options, not only "ziel".
                optionen = rohe;
            }
            catch { /* fällt auf die Vorgaben zurück */ }
        }
        if (!Bruecke.Beschreibbar(ziel))
        {
            try
            {
                // Ziel nicht beschreibbar: erhoben im Nebenlauf installieren.
                var optionenDatei = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lanvedor-rep-" + DateTime.Now.Ticks + ".json");
                System.IO.File.WriteAllText(optionenDatei, MitReparatur(optionen));
                var psi = new ProcessStartInfo(Anwendung.EigenerPfad) { UseShellExecute = true, Verb = "runas", Arguments = "--nur-installieren " + Argument(ziel) + " " + Argument(optionenDatei) };
                var p = Process.Start(psi);
                // The program waits so that the temporary options file is deleted only after the
                // helper has read it.
                p.WaitForExit();
                try { System.IO.File.Delete(optionenDatei); } catch { }
                Fertigmeldung(p.ExitCode == 0);
                return p.ExitCode;
            }
            catch
            {
                if (!_stillerLauf) MessageBox.Show(Rueckfall.Meldung("mbAdminReparatur"), "LANVEDOR Installer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
        }
        {
            var datei = WartungAlsDatei(MitReparatur(optionen));
            var code = StillInstallieren(ziel, datei);
            try { System.IO.File.Delete(datei); } catch { }
            Fertigmeldung(code == 0);
            return code;
        }
    }

    /// <summary>
    /// Forces "reparatur":true into a flat JSON object by text editing rather than by parsing. Any
    /// existing "reparatur" entry is removed first so the key never appears twice.
    /// </summary>
    internal static string MitReparatur(string json)
    {
        json = string.IsNullOrWhiteSpace(json) ? "{}" : json.Trim();
        // Removes the entry together with its trailing comma. A comma left dangling before the
        // closing brace is trimmed below.
        json = Regex.Replace(json, "\"reparatur\"\\s*:\\s*(true|false)\\s*,?", "");
        var letzter = json.LastIndexOf('}');
        // Input with no closing brace is discarded and replaced by an object that holds only the
        // flag.
        if (letzter < 0) return "{\"reparatur\":true}";
        var vorn = json.Substring(0, letzter).TrimEnd().TrimEnd(',');
        // {} becomes {"reparatur":true}, and {"ziel":"x"} becomes {"ziel":"x","reparatur":true}.
        // No comma is added directly after the opening brace.
        return vorn + (vorn.EndsWith("{") ? "" : ",") + "\"reparatur\":true}";
    }

    private static string WartungAlsDatei(string json)
    {
        var pfad = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lanvedor-rep-" + DateTime.Now.Ticks + ".json");
        try { System.IO.File.WriteAllText(pfad, json); } catch { }
        return pfad;
    }

    private static void Fertigmeldung(bool gut)
    {
        // In silent runs the result is reported only through the exit code, never through a
        // message box.
        if (_stillerLauf) return;
        Application.EnableVisualStyles();
        MessageBox.Show(gut ? Rueckfall.Meldung("mbRepariert") : Rueckfall.Meldung("mbRepSchief"), "LANVEDOR Installer", MessageBoxButtons.OK, gut ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>Schreibt den Fortschritt als „Prozent|Bytes|Gesamt|Text“ über eine Zwischendatei in die Meldedatei.</summary>
    private static void FortschrittMelden(string datei, int proz, string text)
    {
        try
        {
            // Writes to a side file and then moves it into place, so a reader polling the progress
            // file never sees a half-written line.
            var tmp = datei + ".neu";
            System.IO.File.WriteAllText(tmp, proz + "|" + Paket.Menge.Bytes + "|" + Paket.Menge.Gesamt + "|" + text, System.Text.Encoding.UTF8);
            if (System.IO.File.Exists(datei)) System.IO.File.Delete(datei);
            System.IO.File.Move(tmp, datei);
        }
        catch { }
    }

    /// <summary>Stiller Nebenlauf: entpackt das mitgelieferte Paket (sofern nicht schon ausgepackt), installiert nach ziel
    /// mit den Optionen aus optionenDatei und meldet den Fortschritt nach optionenDatei+".fortschritt".
    /// Rückgabe 0 bei Erfolg, 1 wenn etwas scheitert oder das Protokoll einen Fehler enthält.</summary>
    private static int StillInstallieren(string ziel, string optionenDatei)
    {
        // Bereits ausgepackter Arbeitsordner des erhobenen Zweitlaufs?
        var fertig = _fertigAusgepackt != "" && Directory.Exists(Path.Combine(_fertigAusgepackt, "payload")) && File.Exists(Path.Combine(_fertigAusgepackt, "config.json"));
        // The folder name is made unique by the process number and the time ticks, so concurrent
        // or repeated runs do not share a folder.
        string ordner = fertig ? _fertigAusgepackt : Path.Combine(Path.GetTempPath(), "lanvedor-admin-" + Anwendung.EigeneNummer + "-" + DateTime.Now.Ticks);
        var meldeDatei = optionenDatei + ".fortschritt";
        try
        {
            if (!fertig)
            {
                // 1) aus dem eigenen Paket alles außer dem Programminhalt auspacken
                if (!Paket.Finden(out var datei, out var start, out var laenge))
                    return 1;
                Paket.Auspacken(datei, start, laenge, ordner, null, n => !Paket.IstProgrammInhalt(n));
                // 2) den Programminhalt aus der Nutzlast dazu
                if (!Paket.NutzlastFinden(out var nd, out var ns, out var nl))
                    return 1;
                // Unpacking fills only 0-40 % of the progress range; the installation reports the
                // rest. For example, 50 % unpacked is reported as 20.
                Paket.Auspacken(nd, ns, nl, ordner, (p, d) => FortschrittMelden(meldeDatei, p * Installation.AnteilAuspacken / 100, "Entpacke: " + Paket.OhneNutzlastOrdner(d)), Paket.IstProgrammInhalt);
            }
            // 3) Konfiguration und Optionen lesen
            var cfg = "{}";
            var cfgPfad = Path.Combine(ordner, "config.json");
            if (File.Exists(cfgPfad))
                try { cfg = File.ReadAllText(cfgPfad); } catch { }
            var opt = "{}";
            try { opt = File.ReadAllText(optionenDatei); } catch { }
            // Länge des bisherigen Protokolls, damit nur die Zeilen dieses Laufs geprüft werden
            long logVorher = 0;
            try
            {
                var altLog = Path.Combine(Environment.ExpandEnvironmentVariables(ziel), "lanvedor-install.log");
                if (File.Exists(altLog)) logVorher = new FileInfo(altLog).Length;
            }
            catch { logVorher = 0; }
            new Installation(ordner, JWert.Lesen(cfg)).Ausfuehren(Environment.ExpandEnvironmentVariables(ziel), Optionen.Lesen(opt),
                (p, t) => FortschrittMelden(meldeDatei, p, t));
            var logPfad = Path.Combine(Environment.ExpandEnvironmentVariables(ziel), "lanvedor-install.log");
            var abtastung = "";
            try
            {
                if (File.Exists(logPfad))
                {
                    using var fs = new FileStream(logPfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // If the log has become shorter than before (rewritten), the seek is skipped
                    // and the whole file is scanned.
                    if (logVorher > 0 && logVorher <= fs.Length) fs.Seek(logVorher, SeekOrigin.Begin);
                    using var sr = new StreamReader(fs);
                    abtastung = sr.ReadToEnd();
                }
            }
            catch { abtastung = ""; }
            // Any occurrence of FEHLER in this run's part of the log, in any letter case, turns
            // the result into 1, even if Ausfuehren returned normally.
            if (abtastung.IndexOf("FEHLER", StringComparison.OrdinalIgnoreCase) >= 0)
                return 1;
            return 0;
        }
        catch
        {
            return 1;
        }
        finally
        {
            // A folder handed over with --arbeit belongs to the caller and is never deleted here;
            // only a folder unpacked by this run is removed.
            if (!fertig) { try { if (Directory.Exists(ordner)) Directory.Delete(ordner, true); } catch { } }
        }
    }

    internal static bool _messen = false;
    private static string _fertigAusgepackt = "";
    private static bool _stillerLauf = false;
}
