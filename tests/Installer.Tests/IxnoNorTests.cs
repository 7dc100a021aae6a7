/*
 * Runs the IxnoNor setup built by Aufbau.Setup as separate Mono processes, each with a private
 * HOME folder, using its --testinstall and --testuninstall switches. The tests check exit codes,
 * the log files written beside the executable, the files in the target folder and the registry
 * file for the uninstall key. The first test installs and then runs the Uninstall.exe left in the
 * target. The second uses a bare copy of IxnoNor.exe with nothing appended and expects exit code 1
 * and FEHLER in both logs.
 */
using System.IO;
using Xunit;

namespace Installer.Tests
{
    /// <summary>IxnoNor's own self-test modes, started as the program (they need the X display the runner has).</summary>
    public class IxnoNorTests
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Probe";

        [Fact]
        public void Testinstall_und_Testuninstall_legen_an_und_raeumen_wieder_ab()
        {
            var o = Aufbau.NeuerOrdner();
            var heim = Aufbau.Heim(o);
            var ziel = Path.Combine(o, "ziel");
            var setup = Aufbau.Setup("IxnoNor.exe", o, Aufbau.Probe());

            Assert.Equal(0, Aufbau.Mono(heim, setup, "--testinstall", ziel));
            Assert.Contains("FERTIG", File.ReadAllText(Path.Combine(o, "testinstall.log")));
            Assert.Equal("zwei", File.ReadAllText(Path.Combine(ziel, "sub", "zwei.txt")));
            // The uninstall record is JSON, so backslashes in the stored path are doubled;
            // collapsing them lets the plain target path match.
            Assert.Contains(ziel, File.ReadAllText(Path.Combine(ziel, ".lanvedor-uninstall.json")).Replace("\\\\", "\\"));
            Assert.Contains(ziel, File.ReadAllText(Aufbau.Registry(heim, UninstallKey)));

            Assert.Equal(0, Aufbau.Mono(heim, Path.Combine(ziel, "Uninstall.exe"), "--testuninstall"));
            Assert.False(File.Exists(Aufbau.Registry(heim, UninstallKey)));
            // Gives the target folder up to about ten seconds (100 polls of 100 ms) to disappear
            // before asserting that it is gone.
            for (int i = 0; i < 100 && Directory.Exists(ziel); i++) System.Threading.Thread.Sleep(100);
            Assert.False(Directory.Exists(ziel));
        }

        [Fact]
        public void Ohne_Paket_enden_Testinstall_und_Testuninstall_mit_1()
        {
            var o = Aufbau.NeuerOrdner();
            var heim = Aufbau.Heim(o);
            var leer = Path.Combine(o, "IxnoNor.exe");
            File.Copy(Path.Combine(Aufbau.Bin, "IxnoNor.exe"), leer);

            Assert.Equal(1, Aufbau.Mono(heim, leer, "--testinstall", Path.Combine(o, "ziel")));
            Assert.Contains("FEHLER", File.ReadAllText(Path.Combine(o, "testinstall.log")));
            Assert.Equal(1, Aufbau.Mono(heim, leer, "--testuninstall"));
            Assert.Contains("FEHLER", File.ReadAllText(Path.Combine(o, "testuninstall.log")));
        }
    }
}
