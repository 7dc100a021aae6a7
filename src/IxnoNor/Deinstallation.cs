/*
 * Uninstall: removes what .lanvedor-uninstall.json records (shortcuts, the Uninstall registry key),
 * and removes the program folder once this process, which runs from it, has ended.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace IxnoNor
{
    internal static class Deinstallation
    {
        public static void Tun(Konfig merk, bool feedback)
        {
            foreach (var lnk in merk.Texte("verknuepfungen"))
            {
                if (File.Exists(lnk)) File.Delete(lnk);
                string ordner = Path.GetDirectoryName(lnk);
                if (Directory.Exists(ordner) && Directory.GetFileSystemEntries(ordner).Length == 0
                    && !string.Equals(ordner, Wege.Desktop(), StringComparison.OrdinalIgnoreCase))
                    Directory.Delete(ordner);
            }
            string regId = merk.Text("regId", "");
            if (regId != "") Registry.CurrentUser.DeleteSubKeyTree(Installation.UninstallSchluessel + regId, false);
            string url = merk.Text("feedbackUrl", "");
            if (feedback && url != "")
            {
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
            }
        }

        /// <summary>Entfernt den Ordner, sobald dieser Prozess beendet ist.</summary>
        public static void OrdnerloeschungEinplanen(string ordner)
        {
            if (string.IsNullOrEmpty(ordner) || !Directory.Exists(ordner)) return;
            int pid = Process.GetCurrentProcess().Id;
            ProcessStartInfo psi;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                psi = new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & rd /s /q \"" + ordner + "\"");
            else
                psi = new ProcessStartInfo("/bin/sh", "-c 'while kill -0 " + pid + " 2>/dev/null; do sleep 0.2; done; rm -rf \"$0\"' \"" + ordner + "\"");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = Path.GetTempPath();
            Process.Start(psi);
        }
    }
}
