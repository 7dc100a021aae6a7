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
    internal static class ServerUpdate
    {
        internal const string Server = "update-server.example";

        // Öffentlicher Schlüssel zur Prüfung der Unterschrift des Servers; kein Geheimnis.
        const string SchluesselBase64 = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAzWaCDPOVv866BzQNHDbOGahx1TBNb5w62mkbuWKedw7M5JfKOFwmO2otydehKQm71+mjmvng3JXjxICDmmNw6gHkPxe7dzFtFadekJK1ISGmfD1fLefKig1H2KLr6nfB7T1uyBPJLUJa1B37fbP+RsHLcAVlqj2FScPjTlFE2+yYflxgVtZoSaFK2yxEG1MPuSqT/ikj+WXcPNZ5BKWBlmDXSJMo5KO/mNR0OOyjgbHun3J23v4Brjb2IOoqIoQDJjt/lNJfNRUUTFKGkHA0qpPdNI7fCDjQ8Gg+lt1RYu64Tr7Umy5y4uT/LmXps4ZGXpiGB6aT7/jSNKk8dpsTdQIDAQAB";
        /// <summary>
        /// Upper bound for both the announced size and the bytes actually read in Laden.
        /// </summary>
        const long MaxBytes = 4294967296L; // 4 GiB

        /// <summary>
        /// Nur HTTPS-Adressen des Update-Servers (mit oder ohne „www.“) gelten als eigene Adresse.
        /// </summary>
        internal static bool EigeneAdresse(Uri u) =>
            u != null && u.Scheme == Uri.UriSchemeHttps &&
            (u.Host.Equals(Server, StringComparison.OrdinalIgnoreCase) || u.Host.Equals("www." + Server, StringComparison.OrdinalIgnoreCase));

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

        /// <summary>Fragt den Server nach der aktuellen, unterschriebenen Versionsangabe für die Kennung.</summary>
        internal static Plan Pruefen(string kennung)
        {
            var p = new Plan();
            kennung = (kennung ?? "").Trim();
            // An empty identifier returns before any network access.
            if (kennung == "") { p.Grund = "keineKennung"; p.Fehler = "Für dieses Programm ist keine Update-Quelle eingetragen."; return p; }

            string nutzlast, signatur;
            JWert w;
            string sha;
            Uri adresse;
            try
            {
                // The |= adds TLS 1.2 while keeping every protocol that is already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var anfrage = (HttpWebRequest)WebRequest.Create("https://update-server.example/wp-json/lanvedor/v1/version?produkt=" + Uri.EscapeDataString(kennung));
                anfrage.Timeout = 15000; anfrage.ReadWriteTimeout = 15000; anfrage.UserAgent = "LANVEDOR-Installer-Update";
                using var antwort = (HttpWebResponse)anfrage.GetResponse();
                // This request follows redirects automatically, so the final ResponseUri is
                // checked, and a reply from any other host is treated as offline.
                if (!EigeneAdresse(antwort.ResponseUri)) { p.Grund = "offline"; p.Fehler = "Die Anfrage wurde von update-server.example weggeleitet."; return p; }
                using var lesen = new StreamReader(antwort.GetResponseStream(), Encoding.UTF8);
                nutzlast = lesen.ReadToEnd();
            }
            catch (Exception e)
            {
                // Every network or HTTP error lands here, including error status codes, which
                // GetResponse throws as WebException.
                p.Grund = "offline"; p.Fehler = "Der Update-Server ist nicht erreichbar (" + e.Message + ")."; return p;
            }
            var antwort2 = JWert.Lesen(nutzlast);
            // The payload arrives as a string so that the signature covers its exact bytes. It is
            // parsed only after verification.
            nutzlast = antwort2["versionNutzlast"].AlsText("");
            signatur = antwort2["versionSignatur"].AlsText("");
            if (nutzlast == "" || signatur == "") { p.Grund = "keins"; p.Fehler = "Auf dem Server liegt kein Update für dieses Programm."; return p; }
            // Without a valid signature, nothing in the payload is used.
            if (!SignaturGueltig(nutzlast, signatur)) { p.Grund = "ungueltig"; p.Fehler = "Die Angabe des Servers trägt keine gültige Unterschrift."; return p; }

            w = JWert.Lesen(nutzlast);
            // The signed payload must be a version record for exactly this identifier, so a signed
            // answer meant for another product is rejected.
            if (w["art"].AlsText("") != "version" || !string.Equals(w["produkt"].AlsText(""), kennung, StringComparison.OrdinalIgnoreCase))
            { p.Grund = "ungueltig"; p.Fehler = "Die unterschriebene Angabe gehört nicht zu diesem Programm."; return p; }
            sha = w["sha256"].AlsText("").ToLowerInvariant();
            // 64 hex characters is the length of a SHA-256 digest. Lower-casing first matches
            // Hex's output for the comparisons in Laden and Starten.
            if (sha.Length != 64 || !IstHex(sha)) { p.Grund = "ungueltig"; p.Fehler = "In der Angabe fehlt eine brauchbare Prüfsumme."; return p; }
            // The download address must itself be HTTPS on the update server. Laden checks it
            // again on every redirect hop.
            if (!Uri.TryCreate(w["downloadUrl"].AlsText(""), UriKind.Absolute, out adresse) || !EigeneAdresse(adresse))
            { p.Grund = "ungueltig"; p.Fehler = "Die Adresse der neuen Fassung zeigt nicht auf update-server.example."; return p; }

            p.Ok = true;
            p.Version = w["version"].AlsText("");
            p.Sha256 = sha;
            p.Url = adresse.ToString();
            // GetFileName keeps only the file name part of the signed name, so no directory from
            // the server reaches the download path.
            p.Datei = Path.GetFileName(w["datei"].AlsText("")) ?? "";
            return p;
        }

        /// <summary>Lädt nach %TEMP%\lanvedor-update und bricht ab, sobald SHA-256 und Größe nicht zum beglaubigten
        /// Plan passen; die Datei fällt dann weg, statt liegen zu bleiben.</summary>
        internal static string Laden(Plan plan, Action<long, long> fortschritt, out string fehler)
        {
            fehler = "";
            var ordner = Path.Combine(Path.GetTempPath(), "lanvedor-update");
            // For example, Datei "Setup" with Version "1.2" becomes "Setup.exe" here and
            // Setup-1.2.exe below. An empty Datei uses Setup.exe.
            var name = plan.Datei != "" ? plan.Datei : "Setup.exe";
            if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name += ".exe";
            var pfad = Path.Combine(ordner, Path.GetFileNameWithoutExtension(name) + (plan.Version != "" ? "-" + plan.Version : "") + ".exe");
            try
            {
                Directory.CreateDirectory(ordner);
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var adresse = new Uri(plan.Url);
                HttpWebResponse antwort = null;
                // Redirects are handled by hand, and each hop must pass EigeneAdresse. After three
                // redirects, a further 3xx falls through to the status check and fails.
                for (var weiter = 0; ; weiter++)
                {
                    if (!EigeneAdresse(adresse)) { fehler = "Umleitung führt von update-server.example weg – abgebrochen."; return ""; }
                    var a = (HttpWebRequest)WebRequest.Create(adresse);
                    a.AllowAutoRedirect = false; a.Timeout = 30000; a.ReadWriteTimeout = 60000; a.UserAgent = "LANVEDOR-Installer-Update";
                    antwort = (HttpWebResponse)a.GetResponse();
                    var code = (int)antwort.StatusCode;
                    // A Location header may be relative, so it is resolved against the current
                    // address before the next hop.
                    if (code >= 300 && code < 400 && weiter < 3 && antwort.Headers["Location"] != null)
                    { adresse = new Uri(adresse, antwort.Headers["Location"]); antwort.Close(); continue; }
                    if (code != 200) { antwort.Close(); fehler = "Server antwortet mit " + code + "."; return ""; }
                    break;
                }
                using (antwort)
                {
                    // ContentLength is -1 when the server sends no length, so this check only
                    // catches a large announced size. The read loop limits the real size.
                    var gesamt = antwort.ContentLength;
                    if (gesamt > MaxBytes) { fehler = "Die angebotene Datei ist unplausibel groß – abgebrochen."; return ""; }
                    using var sha = SHA256.Create();
                    using (var quelle = antwort.GetResponseStream())
                    using (var ziel = new FileStream(pfad, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // The buffer is 256 KiB. letzter starts at MinValue, so the first chunk
                        // reports progress at once.
                        var puffer = new byte[262144]; long gelesen = 0; var letzter = DateTime.MinValue;
                        int n;
                        while ((n = quelle.Read(puffer, 0, puffer.Length)) > 0)
                        {
                            gelesen += n;
                            // Throwing here jumps to the catch below, which deletes the partial
                            // file.
                            if (gelesen > MaxBytes) throw new IOException("Die Datei wächst über das erlaubte Maß.");
                            // The same bytes are hashed and written, so the digest describes
                            // exactly what lands on disk.
                            sha.TransformBlock(puffer, 0, n, null, 0);
                            ziel.Write(puffer, 0, n);
                            // Progress is reported at most about every 150 ms, and gesamt may
                            // still be -1 at this point.
                            if ((DateTime.Now - letzter).TotalMilliseconds > 150) { letzter = DateTime.Now; fortschritt?.Invoke(gelesen, gesamt); }
                        }
                        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                        // A last report is always sent. Without a known length, the count read so
                        // far is passed as the total, so progress ends at 100 %.
                        fortschritt?.Invoke(gelesen, gesamt > 0 ? gesamt : gelesen);
                    }
                    // The hash is compared only after the file is complete and closed, and a
                    // mismatch deletes the file.
                    if (Hex(sha.Hash) != plan.Sha256)
                    {
                        Weg(pfad);
                        fehler = "Die geladene Datei stimmt nicht mit der beglaubigten Prüfsumme überein und wurde gelöscht.";
                        return "";
                    }
                }
                return pfad;
            }
            catch (Exception e)
            {
                // Any failure, including a refused or timed-out connection, deletes whatever was
                // already written.
                Weg(pfad);
                fehler = "Abbruch beim Laden: " + e.Message;
                return "";
            }
        }

        /// <summary>Nachprüfung unmittelbar vor dem Start: die Datei liegt noch auf der Platte, wie sie geladen
        /// und beglaubigt war. Sonst wird nichts gestartet.</summary>
        internal static bool Starten(string pfad, string sha256, out string fehler)
        {
            fehler = "";
            try
            {
                // The file is hashed again because it may have changed on disk since Laden. A file
                // that no longer matches is deleted, not run.
                if (pfad == "" || !File.Exists(pfad)) { fehler = "Die geladene Datei ist nicht mehr da."; return false; }
                string jetzt;
                using (var s = File.OpenRead(pfad)) using (var sha = SHA256.Create()) jetzt = Hex(sha.ComputeHash(s));
                if (jetzt != sha256) { Weg(pfad); fehler = "Die geladene Datei hat sich seit der Prüfung verändert und wurde gelöscht."; return false; }
                // UseShellExecute lets Windows show its elevation prompt when the setup asks for
                // administrator rights.
                Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(pfad) });
                return true;
            }
            catch (Exception e) { fehler = "Das Setup ließ sich nicht starten: " + e.Message; return false; }
        }

        /// <summary>
        /// Delete errors are swallowed so that cleanup never replaces the error already being
        /// reported.
        /// </summary>
        static void Weg(string pfad) { try { if (File.Exists(pfad)) File.Delete(pfad); } catch { } }

        /// <summary>
        /// Uri.IsHexDigit accepts upper and lower case, but Pruefen lower-cases the string first.
        /// </summary>
        static bool IstHex(string s) { foreach (var c in s) if (!Uri.IsHexDigit(c)) return false; return true; }
        /// <summary>
        /// Two lower-case hex digits per byte, in the invariant culture, so 32 digest bytes give 64
        /// characters.
        /// </summary>
        static string Hex(byte[] b) { var s = new StringBuilder(b.Length * 2); foreach (var x in b) s.Append(x.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)); return s.ToString(); }
        internal static string Zahl(long n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // --- Signatur (RSA-SHA256 über die Nutzlast) -------------------------

        internal static bool SignaturGueltig(string nutzlast, string signaturBase64)
        {
            // Any decoding, key or verification error counts as an invalid signature.
            try
            {
                var roh = Convert.FromBase64String(signaturBase64);
                using var rsa = new System.Security.Cryptography.RSACng();
                // The key is parsed by hand from its DER form into modulus and exponent. It then
                // checks PKCS#1 v1.5 padding over the UTF-8 bytes of the payload string.
                rsa.ImportParameters(SchluesselLesen(Convert.FromBase64String(SchluesselBase64)));
                return rsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(nutzlast), roh,
                    System.Security.Cryptography.HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch { return false; }
        }

        /// <summary>X.509-SubjectPublicKeyInfo (DER) → RSAParameters.</summary>
        static System.Security.Cryptography.RSAParameters SchluesselLesen(byte[] der)
        {
            // Walks the DER bytes with a single index: into the outer sequence, past the algorithm
            // identifier, into the bit string, and then reads the two integers of the RSA public
            // key.
            int i = 0;
            Kopf(der, ref i, 0x30);                 // SEQUENCE (SubjectPublicKeyInfo)
            int kopflaenge = Kopf(der, ref i, 0x30); // SEQUENCE (AlgorithmIdentifier)
            i += kopflaenge;                         // Algorithmus überspringen
            Kopf(der, ref i, 0x03);                 // BIT STRING
            i++;                                     // führendes Null-Byte des BIT STRING
            Kopf(der, ref i, 0x30);                 // SEQUENCE (RSAPublicKey)
            var mod = Ganzzahl(der, ref i);
            var exp = Ganzzahl(der, ref i);
            return new System.Security.Cryptography.RSAParameters { Modulus = mod, Exponent = exp };
        }

        /// <summary>
        /// Reads one DER tag and length, moves i past both, and returns the content length. A
        /// length byte below 0x80 is the length itself. Otherwise its low seven bits count the
        /// big-endian bytes that follow, so 0x82 0x01 0x0A means 266.
        /// </summary>
        static int Kopf(byte[] d, ref int i, byte erwartet)
        {
            if (d[i++] != erwartet) throw new System.Security.Cryptography.CryptographicException("Schlüssel unlesbar.");
            int laenge = d[i++];
            if ((laenge & 0x80) != 0)
            {
                int n = laenge & 0x7F; laenge = 0;
                for (int k = 0; k < n; k++) laenge = (laenge << 8) | d[i++];
            }
            return laenge;
        }

        /// <summary>
        /// Returns an integer's bytes without leading zeros, since DER adds a zero when the top bit
        /// is set but RSAParameters expects unsigned big-endian. i moves past the full encoded
        /// length before trimming, so 00 C1 … becomes C1 ….
        /// </summary>
        static byte[] Ganzzahl(byte[] d, ref int i)
        {
            int laenge = Kopf(d, ref i, 0x02);
            int start = i;
            i += laenge;
            while (laenge > 1 && d[start] == 0) { start++; laenge--; } // führende Null raus
            var roh = new byte[laenge];
            Array.Copy(d, start, roh, 0, laenge);
            return roh;
        }
    }
}
