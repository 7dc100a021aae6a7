/*
 * Starts the installer. Main sets the DPI mode before any window exists. Loslegen then copies
 * profile folder paths from the command line into Wege and chooses a mode from the first argument.
 * --testinstall and --testuninstall run without a window, write a log beside the EXE and end the
 * process with exit code 0 or 1, while --diag opens the main window in diagnosis mode. Otherwise,
 * if the package config asks for elevation and the process lacks it, the EXE relaunches itself
 * with runas and passes the session user's Desktop, Start menu and Documents paths, which the new
 * process reads back the same way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;

namespace IxnoNor
{
    /// <summary>
    /// LANVEDOR Installer – native Host: ein dünner Rahmen um die vorhandene
    /// WebView2-UX (Seiten/ lanvedor.installer).
    /// </summary>
    internal static class Program
    {
        internal static readonly IntPtr ProMonitorV2 = new IntPtr(-4);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr wert);

        [STAThread]
        private static void Main(string[] args)
        {
            // Der DPI-Modus wird hier direkt, VOR dem ersten Fenster, gesetzt.
            Eigenstaendig.Vorbereiten();
            // Errors are swallowed, so a failed call leaves the process in whatever DPI mode it
            // already had; Bildschirm.BewusstseinName reports which mode is active.
            try { SetProcessDpiAwarenessContext(ProMonitorV2); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Loslegen(args);
        }

        /// <summary>
        /// Because Loslegen is never inlined into Main, the JIT compiles its body, which refers to
        /// Hauptfenster, Paket, Installation and the other types, only when it is first called,
        /// after the preparatory calls in Main.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Loslegen(string[] args)
        {
            ProfilOrdnerUebernehmen(args);
            // The install self-test needs a target directory as the second argument; a lone
            // --testinstall matches no mode and falls through to the normal start.
            if (args != null && args.Length >= 2 && args[0] == "--testinstall")
            {
                Environment.Exit(TestInstallation(args[1]));
                return;
            }
            if (args != null && args.Length >= 1 && args[0] == "--testuninstall")
            {
                Environment.Exit(TestDeinstallation());
                return;
            }
            if (args != null && args.Length >= 1 && args[0] == "--diag")
            {
                // Gerätecheck im Diagnosemodus des Hauptfensters.
                Application.Run(new Hauptfenster { DiagnoseModus = true });
                return;
            }

            // Adminrechte: verlangt die config im Paket sie ("adminrechte",
            // Vorgabe true), startet die EXE sich selbst erhöht neu.
            if (AdminNoetig() && !IstErhoeht())
            {
                // After the launch attempt this process returns and ends without opening a window
                // of its own.
                ErhoehtNeustarten();
                return;
            }
            try { Application.Run(new Hauptfenster()); }
            catch (Exception ex)
            {
                MessageBox.Show("Der Installer konnte nicht starten:\n\n" + ex.Message,
                    "LANVEDOR Installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// A config.json that is missing from the package is read as empty text, so the default
        /// true applies; any exception while opening or reading the package yields false, and the
        /// installer then starts without elevation.
        /// </summary>
        private static bool AdminNoetig()
        {
            try
            {
                string exeOrdner = Path.GetDirectoryName(Application.ExecutablePath);
                using (Paket p = Paket.Oeffnen(Application.ExecutablePath, exeOrdner))
                {
                    Konfig k = Konfig.AusText(p.Text("config.json") ?? "");
                    return k.Bool("adminrechte", true);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Under UAC an administrator account that is not elevated reports false here, and any
        /// failure also counts as not elevated, which leads to a relaunch attempt.
        /// </summary>
        private static bool IstErhoeht()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Startet die EXE erhöht mit den aktuellen Windows-Ordnerwegen neu.
        /// Rückgabe: war der Start-Versuch erfolgreich?
        /// </summary>
        private static bool ErhoehtNeustarten()
        {
            try
            {
                // The folders are resolved in the unelevated process because the elevated copy may
                // run under another account with different profile paths.
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string smPrg = Path.Combine(roaming, "Microsoft", "Windows", "Start Menu", "Programs");
                string eigene = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = Application.ExecutablePath;
                psi.Arguments = "--desktop \"" + desktop + "\" --startmenu \"" + smPrg
                          + "\" --dokumente \"" + eigene + "\"";
                psi.WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath);
                psi.UseShellExecute = true;
                // The runas verb asks for elevation through the UAC prompt and works only with
                // UseShellExecute true; if the user declines, Process.Start throws and the method
                // returns false.
                psi.Verb = "runas";
                System.Diagnostics.Process.Start(psi);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Die Ordner des Benutzers, in dessen Sitzung installiert wird,
        /// aus der Befehlszeile übernehmen.
        /// </summary>
        private static void ProfilOrdnerUebernehmen(string[] args)
        {
            if (args == null) { return; }
            // The bound i + 1 < Length ensures every flag has a following value, so a flag in last
            // position is ignored and a repeated flag keeps its last value; for example,
            // [--desktop, D:\X] sets only DesktopVorgabe, at i = 0.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--desktop") { Wege.DesktopVorgabe = args[i + 1]; }
                if (args[i] == "--startmenu") { Wege.StartmenuVorgabe = args[i + 1]; }
                if (args[i] == "--dokumente") { Wege.DokumenteVorgabe = args[i + 1]; }
            }
        }

        /// <summary>
        /// Versteckter Selbsttest: --testuninstall
        /// Räumt wie im Programm auf, schreibt den Befund nach testuninstall.log.
        /// </summary>
        private static int TestDeinstallation()
        {
            string exeOrdner = Path.GetDirectoryName(Application.ExecutablePath);
            string log = Path.Combine(exeOrdner, "testuninstall.log");
            try
            {
                Konfig merk = Konfig.AusDatei(
                    Path.Combine(exeOrdner, ".lanvedor-uninstall.json"));
                if (!merk.Hat("installDir"))
                {
                    try { File.WriteAllText(log, "FEHLER: keine Marker-Datei gefunden"); } catch { }
                    return 1;
                }
                Deinstallation.Tun(merk, false);
                try { File.WriteAllText(log, "Verknüpfungen, Registry und Ausnahme entfernt: "
                    + merk.Text("installDir", "")); } catch { }
                // This runs after the success line is written, so if scheduling throws, the catch
                // block overwrites the log with the FEHLER line.
                Deinstallation.OrdnerloeschungEinplanen(merk.Text("installDir", ""));
                return 0;
            }
            catch (Exception ex)
            {
                try { File.WriteAllText(log, "FEHLER: " + ex.Message); } catch { }
                return 1;
            }
        }

        /// <summary>
        /// Selbsttest ohne Oberfläche: --testinstall <verzeichnis>
        /// Führt die echte Installation aus und schreibt den Befund nach
        /// testinstall.log (für automatische Checks).
        /// </summary>
        private static int TestInstallation(string ziel)
        {
            string eigenerOrdner = Path.GetDirectoryName(Application.ExecutablePath);
            string log = Path.Combine(eigenerOrdner, "testinstall.log");
            List<string> zeilen = new List<string>();
            try
            {
                Paket paket = Paket.Oeffnen(Application.ExecutablePath, eigenerOrdner);
                Konfig cfg = Konfig.AusText(paket.Text("config.json") ?? "");
                // letzt starts at -1, so the first callback is logged even at 0 %; after that, a
                // line is added only when the percentage changes, so calls with 5, 5 and 6 give
                // two lines.
                int letzt = -1;
                Installation inst = new Installation(cfg, eigenerOrdner, paket,
                    delegate(int proz, string datei)
                    {
                        if (proz != letzt)
                        {
                            letzt = proz;
                            zeilen.Add(proz + "% " + datei);
                        }
                    });
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                inst.Ausfuehren(ziel, new Konfig());
                zeilen.Add("FERTIG in " + sw.ElapsedMilliseconds + " ms");
                File.WriteAllLines(log, zeilen);
                return 0;
            }
            catch (Exception ex)
            {
                // The progress lines gathered so far are kept, followed by the exception type,
                // message and stack trace.
                zeilen.Add("FEHLER: " + ex.GetType().Name + ": " + ex.Message);
                zeilen.Add(ex.StackTrace ?? "");
                try { File.WriteAllLines(log, zeilen); } catch { }
                return 1;
            }
        }
    }
}
