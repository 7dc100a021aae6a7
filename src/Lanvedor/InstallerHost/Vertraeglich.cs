/*
 * Provides small path and text helpers plus process facts for the installer host. Anwendung gives
 * the running executable's path, a package path that defaults to it, and the process id used to
 * tag log lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Lanvedor.InstallerHost
{
    internal static class Vertraeglich
    {
        public static string PfadRelativ(string basis, string voll)
        {
            // The separator is appended so that "C:\a" does not match "C:\ab\x". A path outside
            // basis comes back as a full path. For example, basis C:\a with C:\a\b\c.txt gives
            // "b\c.txt".
            var wurzel = Path.GetFullPath(basis).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var ziel = Path.GetFullPath(voll);
            if (!ziel.StartsWith(wurzel, StringComparison.OrdinalIgnoreCase)) return ziel;
            return ziel.Substring(wurzel.Length);
        }

        /// <summary>
        /// Each piece is trimmed and empty pieces are dropped; null or empty text gives an empty
        /// list.
        /// </summary>
        public static List<string> Teilen(string text, params char[] trenner)
        {
            var teile = new List<string>();
            if (string.IsNullOrEmpty(text)) return teile;
            foreach (var stueck in text.Split(trenner))
            {
                var t = stueck.Trim();
                if (t.Length > 0) teile.Add(t);
            }
            return teile;
        }
    }

    internal static class Anwendung
    {
        private static string _paketPfad;

        public static string EigenerPfad
        {
            get { return System.Reflection.Assembly.GetEntryAssembly().Location; }
        }

        public static string PaketPfad
        {
            // Until a path is set, the package is the running executable itself, and FremdesPaket
            // stays false.
            get { return _paketPfad ?? EigenerPfad; }
            set { _paketPfad = value; }
        }

        public static bool FremdesPaket
        {
            get { return _paketPfad != null; }
        }

        public static int EigeneNummer
        {
            get { return Process.GetCurrentProcess().Id; }
        }
    }
}
