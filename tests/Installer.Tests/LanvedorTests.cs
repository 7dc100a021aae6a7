/*
 * Tests the Lanvedor setup host in two ways: as whole runs and through direct calls into Paket,
 * Verknuepfen and Zusatz. The whole runs start a setup built by Aufbau.Setup as a Mono process
 * with a private HOME and cover silent install with /s and /D=, silent uninstall,
 * --nur-installieren with an options file, and silent repair. Results are checked through files in
 * the target folder, .lnk targets read back with Verknuepfen.ZielLesen, and the registry files
 * under HOME that Aufbau.Registry points to. Each test starts from a fresh folder from
 * Aufbau.NeuerOrdner. The Run-key test writes through Microsoft.Win32.Registry in the test process
 * itself and removes its values in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanvedor.InstallerHost;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    public class LanvedorTests
    {
        /// <summary>
        /// Start-menu folder for the product Probe under the private HOME; the install and
        /// uninstall tests look for Probe.lnk here.
        /// </summary>
        private static string Startmenue(string heim) =>
            Path.Combine(heim, ".config", "Microsoft", "Windows", "Start Menu", "Programs", "Probe");

        /// <summary>
        /// The registry file for this key must name the target folder after install and must be
        /// gone after uninstall.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LANVEDOR-Probe";

        [Fact]
        public void StillesSetup_installiert_Nutzlast_Verknuepfungen_und_Uninstall_Eintrag()
        {
            var o = Aufbau.NeuerOrdner();
            var heim = Aufbau.Heim(o);
            var ziel = Path.Combine(o, "ziel");
            var setup = Aufbau.Setup("Lanvedor.exe", o, Aufbau.Probe());

            // /s selects the silent run and /D= gives the target folder; the test expects exit
            // code 0.
            Assert.Equal(0, Aufbau.Mono(heim, setup, "/s", "/D=" + ziel));

            Assert.Equal("eins", File.ReadAllText(Path.Combine(ziel, "eins.txt")));
            Assert.Equal("zwei", File.ReadAllText(Path.Combine(ziel, "sub", "zwei.txt")));
            Assert.True(File.Exists(Path.Combine(ziel, "Probe Uninstaller.exe")));
            // The Start-menu shortcut must point at Probe.exe inside the target, as read back from
            // the .lnk file itself.
            Assert.Equal(Path.Combine(ziel, "Probe.exe"), Verknuepfen.ZielLesen(Path.Combine(Startmenue(heim), "Probe.lnk")));
            Assert.Contains(ziel, File.ReadAllText(Aufbau.Registry(heim, UninstallKey)));
        }

        [Fact]
        public void Stille_Deinstallation_nimmt_Verknuepfungen_und_Eintraege_zurueck()
        {
            var o = Aufbau.NeuerOrdner();
            var heim = Aufbau.Heim(o);
            var ziel = Path.Combine(o, "ziel");
            Assert.Equal(0, Aufbau.Mono(heim, Aufbau.Setup("Lanvedor.exe", o, Aufbau.Probe()), "/s", "/D=" + ziel));
            Assert.True(File.Exists(Path.Combine(Startmenue(heim), "Probe.lnk")));
            // Eine Zuordnung, deren ProgID nur aus Leerzeichen besteht, darf keine fremden Klassen mitnehmen.
            var fremd = Aufbau.Registry(heim, @"Software\Classes\Fremd.Datei");
            Directory.CreateDirectory(Path.GetDirectoryName(fremd));
            // Writes a registry file for an unrelated class Fremd.Datei with one default string
            // value, in the XML values layout the registry files under HOME use.
            File.WriteAllText(fremd, "<values>\n<value name=\"\"\ntype=\"string\">Fremd</value>\n</values>");
            var bericht = Path.Combine(ziel, ".lanvedor-uninstall.json");
            // The replace only takes effect if the report holds the empty list written exactly as
            // "dateiVerknListe":""; then the uninstaller finds txt mapped to a single space.
            File.WriteAllText(bericht, File.ReadAllText(bericht).Replace("\"dateiVerknListe\":\"\"", "\"dateiVerknListe\":\"txt= \""));

            Assert.Equal(0, Aufbau.Mono(heim, Path.Combine(ziel, "Probe Uninstaller.exe"), "/s"));

            Assert.False(File.Exists(Path.Combine(Startmenue(heim), "Probe.lnk")));
            Assert.False(File.Exists(Aufbau.Registry(heim, UninstallKey)));
            Assert.True(File.Exists(fremd));
        }

        [Fact]
        public void NurInstallieren_meldet_Fortschritt_und_legt_Autostart_und_Desktop_an()
        {
            var o = Aufbau.NeuerOrdner();
            var heim = Aufbau.Heim(o);
            var ziel = Path.Combine(o, "ziel");
            var optionen = Path.Combine(o, "optionen.json");
            // The options JSON turns on the autostart and desktop-shortcut check boxes by their
            // funktion names.
            File.WriteAllText(optionen, "{\"checkboxen\":[{\"funktion\":\"autostart\",\"an\":true},{\"funktion\":\"desktopVerknuepfung\",\"an\":true}]}");

            // --nur-installieren takes the target folder and the options file as positional
            // arguments.
            Assert.Equal(0, Aufbau.Mono(heim, Aufbau.Setup("Lanvedor.exe", o, Aufbau.Probe()), "--nur-installieren", ziel, optionen));

            // Progress is written to the options file's path with .fortschritt appended; a leading
            // BOM is stripped, and after a finished run the file must begin with 100|.
            Assert.StartsWith("100|", File.ReadAllText(optionen + ".fortschritt").TrimStart('\uFEFF'));
            Assert.True(File.Exists(Path.Combine(ziel, "sub", "zwei.txt")));
            Assert.Equal(Path.Combine(ziel, "Probe.exe"), Verknuepfen.ZielLesen(Path.Combine(heim, "Desktop", "Probe.lnk")));
            // Autostart must show up as the target's Probe.exe in the registry file for the
            // per-user Run key.
            Assert.Contains(Path.Combine(ziel, "Probe.exe"), File.ReadAllText(Aufbau.Registry(heim, @"Software\Microsoft\Windows\CurrentVersion\Run")));
        }

        [Fact]
        public void Reparatur_still_stellt_Dateien_wieder_her_und_behaelt_die_Programmdaten()
        {
            var o = Aufbau.NeuerOrdner();
            var heim = Aufbau.Heim(o);
            var ziel = Path.Combine(o, "ziel");
            Assert.Equal(0, Aufbau.Mono(heim, Aufbau.Setup("Lanvedor.exe", o, Aufbau.Probe()), "/s", "/D=" + ziel));
            // This data file exists in the target after install; its size is taken first, so the
            // repair rounds can prove they leave it as it was.
            var daten = Path.Combine(ziel, "lanvedor-programmdaten.bin");
            long groesse = new FileInfo(daten).Length;

            // Two rounds, so a repair must also work on an install that has already been repaired
            // once.
            for (int i = 0; i < 2; i++)
            {
                File.Delete(Path.Combine(ziel, "eins.txt"));
                // The repair executable left in the target runs in silent mode with --reparieren
                // --still.
                Assert.Equal(0, Aufbau.Mono(heim, Path.Combine(ziel, "Probe Reparatur.exe"), "--reparieren", "--still"));
                Assert.Equal("eins", File.ReadAllText(Path.Combine(ziel, "eins.txt")));
                Assert.Equal(groesse, new FileInfo(daten).Length);
            }
        }

        [Fact]
        public void Ohne_Paket_enden_StillesSetup_und_NurInstallieren_mit_ihrem_Fehlercode()
        {
            var o = Aufbau.NeuerOrdner();
            var heim = Aufbau.Heim(o);
            var leer = Path.Combine(o, "leer.exe");
            // A bare copy of Lanvedor.exe carries no appended package, so both modes must fail
            // before any payload is copied.
            File.Copy(Path.Combine(Aufbau.Bin, "Lanvedor.exe"), leer);
            File.WriteAllText(Path.Combine(o, "optionen.json"), "{}");

            // The silent mode reports StillesSetup.PaketKaputt, while --nur-installieren returns
            // 1.
            Assert.Equal(StillesSetup.PaketKaputt, Aufbau.Mono(heim, leer, "/s", "/D=" + Path.Combine(o, "ziel")));
            Assert.Equal(1, Aufbau.Mono(heim, leer, "--nur-installieren", Path.Combine(o, "ziel"), Path.Combine(o, "optionen.json")));
            // No payload subfolder may appear in the target after either failed run.
            Assert.False(Directory.Exists(Path.Combine(o, "ziel", "sub")));
        }

        [Fact]
        public void Paket_findet_nur_einen_vollstaendigen_Anhang_und_packt_nach_Filter_aus()
        {
            var o = Aufbau.NeuerOrdner();
            var setup = Aufbau.Setup("Lanvedor.exe", o, Aufbau.Probe());
            // Suchen finds the appended package and returns its start offset and its length.
            Assert.True(Paket.Suchen(setup, out var anfang, out var laenge));
            // The package ends exactly 24 bytes before the end of the file, so a 24-byte trailing
            // block follows it.
            Assert.Equal(new FileInfo(setup).Length - 24, anfang + laenge);

            // Ohne Fuß kein Paket; abgeschnitten stimmen Anfang + Länge nicht mehr mit der Datei.
            Assert.False(Paket.Suchen(Path.Combine(Aufbau.Bin, "Lanvedor.exe"), out _, out _));
            var kurz = Path.Combine(o, "kurz.exe");
            var bytes = File.ReadAllBytes(setup);
            // Cuts 100 bytes out of the package but keeps the last 24, so the trailing block is
            // still there but its start plus length overshoots the shorter file.
            File.WriteAllBytes(kurz, bytes.Take(bytes.Length - 100).Concat(bytes.Skip(bytes.Length - 24)).ToArray());
            Assert.False(Paket.Suchen(kurz, out _, out _));

            var namen = new List<string>();
            // Unpacks only the entries that Paket.IstProgrammInhalt accepts, while the callback
            // collects entry names. Payload files land under payload/, and config.json is left out
            // but can still be read through EintragLesen.
            Paket.Auspacken(setup, anfang, laenge, Path.Combine(o, "aus"), (p, n) => namen.Add(n), Paket.IstProgrammInhalt);
            Assert.True(File.Exists(Path.Combine(o, "aus", "payload", "sub", "zwei.txt")));
            Assert.False(File.Exists(Path.Combine(o, "aus", "config.json")));
            Assert.Contains("\"produkt\":\"Probe\"", Paket.EintragLesen(setup, anfang, laenge, "config.json"));
        }

        [Fact]
        public void Verknuepfung_traegt_Ziel_und_Symbol_nur_fuer_diese_Installation()
        {
            var o = Aufbau.NeuerOrdner();
            var ziel = Path.Combine(o, "ziel");
            var eigene = Path.Combine(o, "links", "eigene.lnk");
            var fremde = Path.Combine(o, "links", "fremde.lnk");
            Assert.True(Verknuepfen.Anlegen(eigene, Path.Combine(ziel, "Probe.exe"), ziel, "", "Probe", 0, "--x"));
            Assert.True(Verknuepfen.Anlegen(fremde, Path.Combine(o, "anders", "X.exe"), o, "", "X", 0, ""));
            Assert.Equal(Path.Combine(ziel, "Probe.exe"), Verknuepfen.ZielLesen(eigene));
            // A missing .lnk yields an empty target instead of an exception.
            Assert.Equal("", Verknuepfen.ZielLesen(Path.Combine(o, "gibtsnicht.lnk")));

            var vorher = File.ReadAllBytes(fremde);
            // SymbolNachziehen only changes a link whose target lies in the given install folder.
            // It returns true for the own link and false for the one pointing elsewhere, and that
            // link's bytes must stay identical.
            Assert.True(Verknuepfen.SymbolNachziehen(eigene, ziel, Path.Combine(ziel, "probe.ico"), Path.Combine(ziel, "Probe.exe")));
            Assert.False(Verknuepfen.SymbolNachziehen(fremde, ziel, Path.Combine(ziel, "probe.ico"), Path.Combine(ziel, "Probe.exe")));
            Assert.Equal(vorher, File.ReadAllBytes(fremde));
            // Updating the icon must leave the link target unchanged.
            Assert.Equal(Path.Combine(ziel, "Probe.exe"), Verknuepfen.ZielLesen(eigene));
        }

        [Fact]
        public void RunAufraeumen_entfernt_nur_Eintraege_dieses_Programms()
        {
            var o = Aufbau.NeuerOrdner();
            var ziel = Path.Combine(o, "ziel");
            // The value names carry the test folder's name, so they differ between test folders
            // and cleanup can find them by prefix.
            var id = "LANVEDOR-Test-" + Path.GetFileName(o);
            // Four Run values: the program's own id pointing to an old location, one pointing into
            // the target, one that is passed to be kept, and one for another program.
            using (var k = Registry.CurrentUser.CreateSubKey(Zusatz.RunPfad(ziel)))
            {
                k.SetValue(id, "\"" + Path.Combine(o, "alt", "Alt.exe") + "\"");
                k.SetValue(id + "-im-ziel", "\"" + Path.Combine(ziel, "Probe.exe") + "\" --still");
                k.SetValue(id + "-behalten", "\"" + Path.Combine(ziel, "Probe.exe") + "\"");
                k.SetValue(id + "-fremd", "\"" + Path.Combine(o, "fremd", "F.exe") + "\"");
            }
            try
            {
                // Expected trace: id is removed by its exact name even though its path lies
                // elsewhere, and -im-ziel is removed because it points into the target. -behalten
                // is spared because it is passed to be kept, and -fremd stays although its name
                // starts with id. The call returns the removed names.
                var weg = Zusatz.RunAufraeumen(ziel, id, id + "-behalten");
                // Both sides are sorted, so the order of the removed names does not matter.
                Assert.Equal(new[] { id, id + "-im-ziel" }.OrderBy(x => x), weg.OrderBy(x => x));
                using var k = Registry.CurrentUser.OpenSubKey(Zusatz.RunPfad(ziel));
                Assert.NotNull(k.GetValue(id + "-behalten"));
                Assert.NotNull(k.GetValue(id + "-fremd"));
            }
            finally
            {
                // Deletes every value with the id prefix, including the ones the code under test
                // kept, and also when an assertion failed.
                using var k = Registry.CurrentUser.OpenSubKey(Zusatz.RunPfad(ziel), true);
                foreach (var n in k.GetValueNames().Where(n => n.StartsWith(id))) k.DeleteValue(n);
            }
        }
    }
}
