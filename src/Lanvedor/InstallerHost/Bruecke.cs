using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace Lanvedor.InstallerHost;

/// <summary>
/// Die Brücke zwischen der Seite und dem Setup: das Host-Objekt „lanvedor“, aus dem das Skript in
/// Fenster.cs window.api baut. Jede Methode reicht an den Teil weiter, der die Arbeit schon kann;
/// Objekte gehen als JSON-Text zurück.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public sealed class Bruecke
{
    /// <summary>Stand der laufenden Arbeit: "", "laeuft", "ok" oder "fehler", dazu das Ziel.</summary>
    internal static volatile string ArbeitStand = "";
    internal static volatile string ArbeitZiel = "";
    private static volatile string _arbeitFehler = "";

    private readonly Fenster _fenster;
    // Held as Control: the static members are used by the runs without a window, which do not hook
    // in the bundled WebView2 assemblies, and loading this class must not need them.
    private readonly Control _web;
    private readonly string _arbeitsOrdner;
    private readonly Umgebung _umgebung;
    private ServerUpdate.Plan? _plan;
    private string _geladen = "";

    internal Bruecke(Fenster fenster, WebView2 web, string arbeitsOrdner, Umgebung umgebung)
    {
        _fenster = fenster; _web = web; _arbeitsOrdner = arbeitsOrdner; _umgebung = umgebung;
    }

    // ------------------------------------------------------------------
    // Für die anderen Teile
    // ------------------------------------------------------------------

    /// <summary>Pfad der EXE eines Prozesses, null wenn er sich nicht lesen lässt.</summary>
    internal static string? ProzessPfad(Process p)
    {
        try { return p.MainModule?.FileName; } catch { return null; }
    }

    /// <summary>Unter mehreren EXEs die des Produkts: gleicher Name, sonst ein Name, der ihn enthält, sonst die erste.</summary>
    internal static string ProgrammWaehlen(string[] kandidaten, string produkt)
    {
        string Kern(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        var p = Kern(produkt ?? "");
        var sortiert = kandidaten.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        return sortiert.FirstOrDefault(k => Kern(Path.GetFileNameWithoutExtension(k)) == p)
            ?? sortiert.FirstOrDefault(k => p != "" && Kern(Path.GetFileNameWithoutExtension(k)).Contains(p))
            ?? sortiert[0];
    }

    /// <summary>Lässt sich in den Ordner (oder, solange er fehlt, in den nächsten vorhandenen darüber) schreiben?</summary>
    internal static bool Beschreibbar(string ordner)
    {
        try
        {
            var d = new DirectoryInfo(Path.GetFullPath(Environment.ExpandEnvironmentVariables(ordner)));
            while (!d.Exists && d.Parent != null) d = d.Parent;
            var probe = Path.Combine(d.FullName, ".lanvedor-probe-" + Anwendung.EigeneNummer);
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    // ------------------------------------------------------------------
    // Einstellungen, Readme, Ordner
    // ------------------------------------------------------------------

    public string Config() => _umgebung.ConfigRoh;

    private string ReadmeDatei(string ziel, string sprache)
    {
        var rel = _umgebung.Config["readmeDateien"][(sprache ?? "").Trim().ToLowerInvariant()].AlsText("").Trim();
        if (rel == "") rel = _umgebung.Text("readmeDatei", "").Trim();
        if (rel == "") return "";
        foreach (var basis in new[] { ziel, Path.Combine(_arbeitsOrdner, "payload") })
            if (basis != "" && File.Exists(Path.Combine(basis, rel))) return Path.Combine(basis, rel);
        return "";
    }

    public string ReadmeText(string ziel, string sprache)
    {
        var datei = ReadmeDatei(ziel, sprache);
        if (datei == "") return Json.Objekt("ok", "false");
        return Json.Objekt("ok", "true", "datei", Json.Text(datei), "text", Json.Text(File.ReadAllText(datei)));
    }

    public bool ReadmeOeffnen(string ziel, string sprache)
    {
        var datei = ReadmeDatei(ziel, sprache);
        return datei != "" && Oeffnen(datei, "datei");
    }

    public string OrdnerWaehlen(string start)
    {
        return (string)_fenster.Invoke((Func<string>)(() =>
        {
            using var dlg = new FolderBrowserDialog { SelectedPath = start ?? "" };
            return dlg.ShowDialog(_fenster) == DialogResult.OK ? dlg.SelectedPath : "";
        }));
    }

    /// <summary>Die Unterordner als [{name, pfad}]; ohne Pfad die Laufwerke.</summary>
    public string OrdnerListe(string pfad)
    {
        try
        {
            var ordner = string.IsNullOrEmpty(pfad) ? Directory.GetLogicalDrives()
                : Directory.GetDirectories(pfad).OrderBy(o => o, StringComparer.OrdinalIgnoreCase).ToArray();
            return Json.Feld(ordner.Select(o => Json.Objekt("name", Json.Text(string.IsNullOrEmpty(pfad) ? o : Path.GetFileName(o)), "pfad", Json.Text(o))));
        }
        catch { return "[]"; }
    }

    public string OrdnerAnlegen(string basis, string name)
    {
        try { return Directory.CreateDirectory(Path.Combine(basis, name)).FullName; }
        catch { return ""; }
    }

    // ------------------------------------------------------------------
    // Installieren
    // ------------------------------------------------------------------

    private void Melden(string json)
    {
        try { _fenster.BeginInvoke((Action)(() => { try { ((WebView2)_web).CoreWebView2.PostWebMessageAsJson(json); } catch { } })); }
        catch { }
    }

    private void Fortschritt(int proz, string datei) =>
        Melden(Json.Objekt("art", Json.Text("fortschritt"), "proz", Json.Zahl(proz), "datei", Json.Text(datei ?? ""),
                           "bytes", Json.Zahl(Paket.Menge.Bytes), "gesamt", Json.Zahl(Paket.Menge.Gesamt)));

    /// <summary>Arbeit im Hintergrund; der Stand steht in ArbeitStand.</summary>
    private bool Arbeiten(string ziel, Action tun)
    {
        if (ArbeitStand == "laeuft") return false;
        ArbeitZiel = ziel; _arbeitFehler = ""; ArbeitStand = "laeuft";
        Task.Run(() =>
        {
            try { tun(); ArbeitStand = "ok"; }
            catch (Exception ex) { _arbeitFehler = ex.Message; ArbeitStand = "fehler"; }
        });
        return true;
    }

    public bool Installieren(string ziel, string optionenJson)
    {
        return Arbeiten(ziel, () =>
        {
            if (!Program.SchonAdmin() && ziel.Trim() != "" && !Beschreibbar(ziel))
            {
                ErhobenInstallieren(ziel, optionenJson);
                return;
            }
            new Installation(_arbeitsOrdner, _umgebung.Config).Ausfuehren(ziel, Optionen.Lesen(optionenJson), Fortschritt);
            Aufraeumen.Gelungen = true;
        });
    }

    /// <summary>Ziel nicht beschreibbar: ein erhobener Nebenlauf (--nur-installieren) im schon ausgepackten
    /// Arbeitsordner; sein Stand kommt aus der Fortschrittsdatei „Prozent|Bytes|Gesamt|Text“.</summary>
    private void ErhobenInstallieren(string ziel, string optionenJson)
    {
        var fehler = Program.NutzlastAufgabe?.GetAwaiter().GetResult();
        if (fehler != null) throw new IOException(fehler);
        var datei = Path.Combine(Path.GetTempPath(), "lanvedor-opt-" + DateTime.Now.Ticks + ".json");
        File.WriteAllText(datei, optionenJson);
        try
        {
            var argumente = "--nur-installieren \"" + ziel + "\" \"" + datei + "\" --arbeit \"" + _arbeitsOrdner + "\"";
            using var p = Process.Start(new ProcessStartInfo(Anwendung.EigenerPfad, argumente) { UseShellExecute = true, Verb = "runas" })
                ?? throw new InvalidOperationException("Der erhobene Lauf startete nicht.");
            while (!p.WaitForExit(250))
            {
                try
                {
                    var teile = File.ReadAllText(datei + ".fortschritt").Split(new[] { '|' }, 4);
                    Paket.Menge.Setzen(long.Parse(teile[1]), long.Parse(teile[2]));
                    Fortschritt(int.Parse(teile[0]), teile[3]);
                }
                catch { }
            }
            if (p.ExitCode != 0) throw new InvalidOperationException("Die Installation mit Adminrechten endete mit " + p.ExitCode + ".");
        }
        finally
        {
            try { File.Delete(datei); File.Delete(datei + ".fortschritt"); } catch { }
        }
    }

    public string ArbeitStandLesen() =>
        Json.Objekt("s", Json.Text(ArbeitStand), "ziel", Json.Text(ArbeitZiel), "fehler", Json.Text(_arbeitFehler));

    // ------------------------------------------------------------------
    // Starten, Öffnen, Fenster
    // ------------------------------------------------------------------

    public bool Starten(string ziel) => NeuStarten(ziel, "");

    public bool NeuStarten(string ziel, string argumente)
    {
        try
        {
            var exe = new Installation(_arbeitsOrdner, _umgebung.Config).ProgrammExe(ziel);
            if (!File.Exists(exe)) return false;
            Process.Start(new ProcessStartInfo(exe, argumente ?? "") { UseShellExecute = true, WorkingDirectory = ziel })?.Dispose();
            return true;
        }
        catch { return false; }
    }

    /// <summary>Öffnet Ordner, Datei oder Adresse; eine Adresse im erhobenen Lauf erst nach dessen Ende.</summary>
    public bool Oeffnen(string ziel, string art)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(ziel)) return false;
            bool adresse = ziel.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || ziel.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            if (adresse && NachEndeOeffnen.Hinterlegen(ziel)) return true;
            Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch { return false; }
    }

    private void ImFenster(Action tun)
    {
        try { if (_fenster.InvokeRequired) _fenster.Invoke(tun); else tun(); } catch { }
    }

    public void Minimieren() => ImFenster(() => _fenster.WindowState = FormWindowState.Minimized);

    public void Beenden() => ImFenster(_fenster.Close);

    public void NachVorne() => ImFenster(() => Vordergrund.Holen(_fenster.Handle, true));

    public void FensterZiehen() => ImFenster(() => { Fenster.ReleaseCapture(); Fenster.SendMessage(_fenster.Handle, 161, (IntPtr)2, IntPtr.Zero); });

    public void Notiz(string text) => Program.MarkeSofort("notiz:" + text);

    // ------------------------------------------------------------------
    // Versionswache, Standard-Apps
    // ------------------------------------------------------------------

    public string VersionsHinweis() =>
        Json.Objekt("art", Json.Text(Versionswache.HinweisArt), "installiert", Json.Text(Versionswache.HinweisInstalliert),
                    "eigene", Json.Text(Versionswache.HinweisEigene));

    public void VersionsWahl(string wahl) => Versionswache.Waehlen(wahl);

    public string StandardApps() =>
        Json.Objekt("endungen", Json.Feld(Installation.StandardAppsEndungen.Select(Json.Text)),
                    "regId", Json.Text(Installation.StandardAppsRegId), "produkt", Json.Text(Installation.StandardAppsProdukt));

    public bool StandardAppsOeffnen() => Oeffnen("ms-settings:defaultapps", "");

    // ------------------------------------------------------------------
    // Laufendes Programm
    // ------------------------------------------------------------------

    /// <summary>Der Ordner des installierten Programms: beim Deinstallieren der eigene, sonst der eingetragene.</summary>
    public string ProgrammOrdner() =>
        _umgebung.Uninstall ? Path.GetDirectoryName(Anwendung.PaketPfad) ?? ""
                            : Versionswache.InstallOrt(Versionswache.RegId(_umgebung.Config));

    private List<Process> ImOrdner()
    {
        var ordner = ProgrammOrdner();
        if (ordner == "") return new List<Process>();
        var wurzel = Path.GetFullPath(ordner).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        return Process.GetProcesses().Where(p =>
        {
            var pfad = p.Id == Anwendung.EigeneNummer ? null : ProzessPfad(p);
            return pfad != null && pfad.StartsWith(wurzel, StringComparison.OrdinalIgnoreCase);
        }).ToList();
    }

    public bool ProgrammLaeuft() => ImOrdner().Any(p => !Installation.Ende(p));

    public bool ProgrammSchliessen()
    {
        foreach (var p in ImOrdner()) { try { p.CloseMainWindow(); } catch { } }
        return true;
    }

    public bool ProgrammBeenden()
    {
        foreach (var p in ImOrdner()) { try { p.Kill(); p.WaitForExit(3000); } catch { } }
        return !ProgrammLaeuft();
    }

    public bool HintergrundBeenden()
    {
        foreach (var p in ImOrdner().Where(p => !Installation.Sichtbar(p))) { try { p.Kill(); p.WaitForExit(3000); } catch { } }
        return true;
    }

    public string LaufendeNamen() =>
        string.Join(", ", ImOrdner().Where(Installation.Sichtbar).Select(p => { try { return p.ProcessName; } catch { return "?"; } }).Distinct());

    public bool SpeichernDialogOffen() => ImOrdner().Any(p => Vordergrund.DialogOffen(p.Id));

    // ------------------------------------------------------------------
    // Deinstallieren
    // ------------------------------------------------------------------

    private string UninstallOrdner => Path.GetDirectoryName(Anwendung.PaketPfad) ?? "";

    private JWert UninstallAngaben()
    {
        var pfad = Path.Combine(UninstallOrdner, ".lanvedor-uninstall.json");
        return File.Exists(pfad) ? JWert.Lesen(File.ReadAllText(pfad)) : JWert.Nichts;
    }

    public string UninstallInfo()
    {
        var pfad = Path.Combine(UninstallOrdner, ".lanvedor-uninstall.json");
        try { return File.Exists(pfad) ? File.ReadAllText(pfad) : "{}"; } catch { return "{}"; }
    }

    /// <summary>Wie Program.DeinstallationOhneFenster, mit den Haken der Seite.</summary>
    public bool UninstallTun(bool feedback, bool dokumente, bool appDaten, bool temp, bool registry, bool verknuepfungen)
    {
        var ordner = UninstallOrdner;
        return Arbeiten(ordner, () =>
        {
            var alt = UninstallAngaben();
            string T(string name) => alt[name].AlsText("") is var w && w != "" ? w : _umgebung.Text(name, "");
            try { WeitereProgramme.Entfernen(ordner); } catch { }
            try { Zusatz.Beenden(ordner); Zusatz.Entfernen(ordner); } catch { }
            Entfernen.Alles(ordner, T("verknuepfung"), T("startmenuName"), T("desktopName"), T("regId"), T("dateiEndung"), T("dateiProgId"),
                dokumente ? T("dokumenteOrdner") : "", appDaten ? T("appDatenOrdner") : "", temp ? T("tempKennung") : "",
                registry ? T("registrySchluessel") : "", verknuepfungen, T("oeffnenMit"), T("oeffnenMitExe"), T("oeffnenMitProgId"), T("dateiVerknListe"));
            if (feedback && T("feedbackUrl") != "") Oeffnen(T("feedbackUrl"), "");
        });
    }

    public void UninstallSchliessen()
    {
        Entfernen.OrdnerNachDemEnde(UninstallOrdner);
        Beenden();
    }

    // ------------------------------------------------------------------
    // Update vom Server
    // ------------------------------------------------------------------

    private static string Ergebnis(bool ok, string grund, string fehler, string version = "") =>
        Json.Objekt("ok", Json.Schalter(ok), "grund", Json.Text(grund), "fehler", Json.Text(fehler), "version", Json.Text(version));

    public string UpdatePruefen()
    {
        _plan = ServerUpdate.Pruefen(_umgebung.Text("updateKennung", ""));
        return Ergebnis(_plan.Ok, _plan.Grund, _plan.Fehler, _plan.Version);
    }

    public string UpdateLaden()
    {
        if (_plan == null || !_plan.Ok) return Ergebnis(false, "", "Kein geprüftes Update.");
        string fehler = "";
        var laden = Task.Run(() => ServerUpdate.Laden(_plan, (bytes, gesamt) =>
            Melden(Json.Objekt("art", Json.Text("download"), "bytes", Json.Zahl(bytes), "gesamt", Json.Zahl(gesamt))), out fehler));
        // Die Seite wartet auf die Antwort; das Fenster bleibt dabei bedienbar.
        while (!laden.Wait(50)) if (!_fenster.InvokeRequired) Application.DoEvents();
        _geladen = laden.Result ?? "";
        return Ergebnis(_geladen != "", "", fehler, _plan.Version);
    }

    public string UpdateStarten()
    {
        if (_plan == null || _geladen == "") return Ergebnis(false, "", "Kein geladenes Update.");
        var ok = ServerUpdate.Starten(_geladen, _plan.Sha256, out var fehler);
        return Ergebnis(ok, "", fehler, _plan.Version);
    }
}
