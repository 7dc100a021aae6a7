/*
 * Window tests that drive the installer and the uninstaller through Fensterlauf, calling bridge
 * methods by name and waiting for their final state. Installieren builds a setup and points
 * LANVEDOR_PROBE_VERKNUEPFUNGEN at a links folder inside the test folder. It then installs into
 * ziel with only the Start menu folder checkbox on and checks the final state and the progress
 * messages. The install and uninstall tests then inspect the files and the .lnk files under links.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Installer.Tests
{
    [Trait("Lauf", "Fenster")] // own xunit run: the window needs Lanvedor not yet loaded in the test process (Mono shares it)
    public class BrueckeTests
    {
        private static string Installieren(string o, string heim, out string links)
        {
            links = Path.Combine(o, "links");
            // The variable is set on the test process itself and stays set afterwards; Aufbau.Mono
            // removes it for the processes it starts.
            Environment.SetEnvironmentVariable("LANVEDOR_PROBE_VERKNUEPFUNGEN", links);
            var ziel = Path.Combine(o, "ziel");
            using var lauf = new Fensterlauf(Aufbau.Setup("Lanvedor.exe", o, Aufbau.Probe()), heim);
            Assert.Contains("\"produkt\":\"Probe\"", (string)lauf.Rufen("Config"));
            // OrdnerListe of the parent folder must include the name of the test folder.
            Assert.Contains(Path.GetFileName(o), (string)lauf.Rufen("OrdnerListe", Path.GetDirectoryName(o)));

            Assert.True((bool)lauf.Rufen("Installieren", ziel, "{\"checkboxen\":[{\"funktion\":\"startmenuOrdner\",\"an\":true}]}"));
            Assert.Contains("\"s\":\"ok\"", lauf.Abwarten());
            Assert.Contains(lauf.Nachrichten, m => m.Contains("\"art\":\"fortschritt\""));
            return ziel;
        }

        [Fact]
        public void Installieren_ueber_die_Bruecke_legt_die_Nutzlast_ab()
        {
            var o = Aufbau.NeuerOrdner();
            var heim = Aufbau.Heim(o);
            var ziel = Installieren(o, heim, out var links);
            Assert.Equal("zwei", File.ReadAllText(Path.Combine(ziel, "sub", "zwei.txt")));
            Assert.True(File.Exists(Path.Combine(ziel, ".lanvedor-uninstall.json")));
            Assert.NotEmpty(Directory.GetFiles(links, "*.lnk", SearchOption.AllDirectories));
        }

        [Fact]
        public void Deinstallieren_ueber_die_Bruecke_nimmt_die_Verknuepfungen_zurueck()
        {
            var o = Aufbau.NeuerOrdner();
            var heim = Aufbau.Heim(o);
            var ziel = Installieren(o, heim, out var links);

            using var lauf = new Fensterlauf(Path.Combine(ziel, "Probe Uninstaller.exe"), heim);
            // Backslashes are doubled because the path is expected in its JSON-escaped form inside
            // UninstallInfo's text.
            Assert.Contains(ziel.Replace("\\", "\\\\"), (string)lauf.Rufen("UninstallInfo"));
            Assert.True((bool)lauf.Rufen("UninstallTun", false, false, false, false, false, true));
            Assert.Contains("\"s\":\"ok\"", lauf.Abwarten());
            Assert.Empty(Directory.GetFiles(links, "*.lnk", SearchOption.AllDirectories));
        }

        [Fact]
        public void Ungueltiges_Ziel_endet_in_fehler_mit_Meldung()
        {
            var o = Aufbau.NeuerOrdner();
            using var lauf = new Fensterlauf(Aufbau.Setup("Lanvedor.exe", o, Aufbau.Probe()), Aufbau.Heim(o));
            // An empty target still returns true from the call; the failure shows only in the
            // final state, which must carry a non-empty fehler text.
            Assert.True((bool)lauf.Rufen("Installieren", "", "{}"));
            var stand = lauf.Abwarten();
            Assert.Contains("\"s\":\"fehler\"", stand);
            Assert.DoesNotContain("\"fehler\":\"\"", stand);
        }
    }
}
