/*
 * Opens a setup window with Fensterlauf from a probe package at version 1.0.0 with update key
 * Probe, then calls UpdatePruefen on the page bridge three times. With no server running it
 * expects offline. With the Python stub serving an empty data folder it expects keins. With a
 * Probe.json whose payload is signed by a freshly made RSA key it expects ungueltig. The stub runs
 * from the stubs folder found above the build output and is killed in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Installer.Tests
{
    /// <summary>
    /// The window's update check (Bruecke.UpdatePruefen) against stubs/UpdateServer, which .ci/run
    /// sets up as the README says (host name in /etc/hosts, its certificate trusted by Mono).
    /// </summary>
    [Trait("Lauf", "Fenster")]
    public class UpdateTests
    {
        /// <summary>
        /// Walks five levels up from the build output to reach the stubs/UpdateServer folder.
        /// </summary>
        private static string Stubs => Path.GetFullPath(Path.Combine(Aufbau.Bin, "..", "..", "..", "..", "..", "stubs", "UpdateServer"));

        private static Process ServerStarten(string daten)
        {
            // The stub gets its data folder, certificate and key as arguments; the working
            // directory lets the bare .pem file names resolve.
            var psi = new ProcessStartInfo("python3", "update_server.py --daten \"" + daten + "\" --zert zert.pem --schluessel schluessel.pem")
            {
                UseShellExecute = false,
                WorkingDirectory = Stubs,
                RedirectStandardOutput = true,
            };
            var p = Process.Start(psi);
            // Blocks until the stub prints its first line, which must be bereit, so no check runs
            // before the server reports ready.
            Assert.Equal("bereit", p.StandardOutput.ReadLine());
            return p;
        }

        [Fact]
        public void UpdatePruefen_meldet_offline_keins_und_ungueltig()
        {
            var o = Aufbau.NeuerOrdner();
            var daten = Path.Combine(o, "daten");
            Directory.CreateDirectory(daten);
            var setup = Aufbau.Setup("Lanvedor.exe", o, Aufbau.Probe("{\"produkt\":\"Probe\",\"version\":\"1.0.0\",\"updateKennung\":\"Probe\"}"));
            using var lauf = new Fensterlauf(setup, Aufbau.Heim(o));

            Assert.Contains("\"grund\":\"offline\"", (string)lauf.Rufen("UpdatePruefen"));

            using var server = ServerStarten(daten);
            try
            {
                Assert.Contains("\"grund\":\"keins\"", (string)lauf.Rufen("UpdatePruefen"));

                // Signed, but not with the key built into the program.
                var nutzlast = "{\"art\":\"version\",\"produkt\":\"Probe\",\"version\":\"2.0.0\",\"sha256\":\"" + new string('a', 64)
                    + "\",\"downloadUrl\":\"https://update-server.example/Probe-2.0.0.exe\"}";
                using var rsa = RSA.Create();
                // Makes a PKCS#1 v1.5 signature with SHA-256 over the UTF-8 payload, using a key
                // the program does not hold.
                var signatur = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(nutzlast), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                // The payload is embedded as a JSON string, so its quotes are escaped first.
                File.WriteAllText(Path.Combine(daten, "Probe.json"),
                    "{\"versionNutzlast\":\"" + nutzlast.Replace("\"", "\\\"") + "\",\"versionSignatur\":\"" + signatur + "\"}");
                Assert.Contains("\"grund\":\"ungueltig\"", (string)lauf.Rufen("UpdatePruefen"));
            }
            finally { server.Kill(); }
        }
    }
}
