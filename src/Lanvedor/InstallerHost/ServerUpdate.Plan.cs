/*
 * Asks the update server for the current version of a program, then downloads and starts its setup
 * only after several checks. Pruefen fetches a JSON reply and verifies an RSA-SHA256 signature
 * over its payload with the built-in public key. It then turns the signed fields into a Plan.
 * Laden downloads from that Plan, following at most three redirects that must stay on the server,
 * and compares the SHA-256 of the stream with the Plan. Starten hashes the file again right before
 * running it. Callers pass Pruefen's Plan to Laden and its Sha256 to Starten.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Lanvedor.InstallerHost
{
    /// <summary>
    /// Fragt den Update-Server nach einer neueren Fassung dieses Programms. Die Angabe des Servers wird mit dem
    /// eingebauten öffentlichen Schlüssel nachgeprüft; ohne gültige Unterschrift wird kein Setup geladen.
    /// Geladen wird nur über HTTPS von diesem Server.
    /// </summary>
    internal static partial class ServerUpdate
    {
        internal const string Server = "update-server.example";

        /// <summary>
        /// The result of Pruefen. Ok is true only after every check has passed. Otherwise Grund and
        /// Fehler say why, and the remaining fields stay empty.
        /// </summary>
        internal sealed class Plan
        {
            public bool Ok;
            public string Grund = "";          // "", "offline", "keins", "keineKennung", "ungueltig"
            public string Fehler = "";         // Klartext zum Grund
            public string Version = "";
            public string Sha256 = "";
            public string Url = "";
            public string Datei = "";
        }
    }
}
