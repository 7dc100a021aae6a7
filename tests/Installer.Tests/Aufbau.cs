/*
 * Test helpers that build self-extracting setup files and run programs under Mono, each with its
 * own home folder. Probe gives the files of a minimal setup, Zip packs them, and Setup appends the
 * archive and a trailer to a host executable from the test output folder. Heim prepares a home
 * with a Mono registry, and Mono starts a program with that home. Registry maps a key path to the
 * values.xml file Mono uses for it, so tests can inspect what a program wrote.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Installer.Tests
{
    /// <summary>Setup files made the way the README describes, and the programs started under Mono.</summary>
    internal static class Aufbau
    {
        /// <summary>
        /// The folder of the test assembly, where Setup looks for the host executables.
        /// </summary>
        internal static string Bin => Path.GetDirectoryName(typeof(Aufbau).Assembly.Location);

        internal static string NeuerOrdner()
        {
            // The first ten hex digits of a new GUID give each caller its own folder under the
            // temp directory.
            var o = Path.Combine(Path.GetTempPath(), "installer-tests", Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(o);
            return o;
        }

        /// <summary>
        /// The default config zeroes both window size fields and declares one autostart entry with
        /// its own checkbox. Keys containing a slash become folders inside the zip.
        /// </summary>
        internal static Dictionary<string, string> Probe(string config = "{\"produkt\":\"Probe\",\"version\":\"1.0.0\",\"fensterBreite\":0,\"fensterHoehe\":0,\"zusatzEintraege\":[{\"art\":\"autostart\",\"haken\":true}]}") =>
            new Dictionary<string, string>
            {
                ["config.json"] = config,
                ["seiten/index.html"] = "<html>Setup</html>",
                ["seiten/uninstall.html"] = "<html>Deinstallation</html>",
                ["payload/Probe.exe"] = "Probe",
                ["payload/eins.txt"] = "eins",
                ["payload/sub/zwei.txt"] = "zwei",
            };

        internal static byte[] Zip(Dictionary<string, string> eintraege)
        {
            using var ms = new MemoryStream();
            // leaveOpen true keeps the MemoryStream usable after the archive is disposed;
            // disposing writes the central directory, so ToArray must come after it.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var e in eintraege)
                    using (var s = new StreamWriter(zip.CreateEntry(e.Key).Open(), new UTF8Encoding(false)))
                        s.Write(e.Value);
            return ms.ToArray();
        }

        /// <summary>Host EXE + zip + 24-byte trailer (offset, length, "GLXPAY01").</summary>
        internal static string Setup(string host, string ordner, Dictionary<string, string> eintraege, string name = "setup.exe")
        {
            var ziel = Path.Combine(ordner, name);
            var wirt = File.ReadAllBytes(Path.Combine(Bin, host));
            var zip = Zip(eintraege);
            using (var f = File.Create(ziel))
            {
                f.Write(wirt, 0, wirt.Length);
                f.Write(zip, 0, zip.Length);
                // The trailer holds the zip offset (the host length) and the zip length as 8-byte
                // values in machine byte order. For a 5,000,000-byte host and a 1,200-byte zip,
                // the file is 5,001,224 bytes.
                f.Write(BitConverter.GetBytes((long)wirt.Length), 0, 8);
                f.Write(BitConverter.GetBytes((long)zip.Length), 0, 8);
                f.Write(Encoding.ASCII.GetBytes("GLXPAY01"), 0, 8);
            }
            return ziel;
        }

        /// <summary>A home folder of its own (Mono keeps the registry there), with WebView2 marked as present.</summary>
        internal static string Heim(string ordner)
        {
            var heim = Path.Combine(ordner, "heim");
            // Mono stores each CurrentUser key as a lower-cased folder path, the same layout
            // Registry below builds.
            var edge = Path.Combine(heim, ".mono", "registry", "CurrentUser", "software", "microsoft", "edgeupdate", "clients", "{f3017226-fe2a-4295-8bdf-00c3a9a7e4c5}");
            Directory.CreateDirectory(edge);
            File.WriteAllText(Path.Combine(edge, "values.xml"), "<values>\n<value name=\"pv\"\ntype=\"string\">1.0.0.0</value>\n</values>");
            return heim;
        }

        /// <summary>
        /// Example: key Software\LANVEDOR-Probe\Run gives
        /// heim/.mono/registry/CurrentUser/software/lanvedor-probe/run/values.xml.
        /// </summary>
        internal static string Registry(string heim, string schluessel) =>
            Path.Combine(new[] { heim, ".mono", "registry", "CurrentUser" }.Concat(schluessel.ToLowerInvariant().Split('\\')).Concat(new[] { "values.xml" }).ToArray());

        /// <summary>Runs `mono exe args` with its own HOME; returns the exit code.</summary>
        internal static int Mono(string heim, string exe, params string[] args)
        {
            // Each argument is wrapped in quotes, so paths with spaces pass as one argument.
            var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            psi.EnvironmentVariables["HOME"] = heim;
            // Turns on Mono's IO portability mapping for all paths.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // BrueckeTests sets this variable in the test process, and removing it keeps that
            // value out of the child's environment.
            psi.EnvironmentVariables.Remove("LANVEDOR_PROBE_VERKNUEPFUNGEN");
            using var p = Process.Start(psi);
            // Waits at most three minutes, so a hang fails the test instead of blocking the run.
            Assert.True(p.WaitForExit(180000), "läuft noch: " + exe);
            return p.ExitCode;
        }
    }
}
