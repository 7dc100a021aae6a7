/*
 * Checks the update server for a newer version of a product, downloads it to the temp folder and
 * starts it, but only after two checks pass. Pruefen fetches a JSON reply, verifies its signed
 * payload with the embedded RSA public key and fills a Plan with version, lowercase SHA-256, URL
 * and file name. Laden takes that Plan, follows redirects itself while staying on the Server host,
 * and hashes the data as it writes it. Starten hashes the file again before launching it, so the
 * calls must run in that order and use the same checksum.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Lanvedor.InstallerHost
{
    /// <summary>
    /// Fragt beim Update-Server nach einer neueren Fassung, lädt sie, prüft sie und startet sie.
    ///
    /// Vertraut wird erst nach zwei Prüfungen:
    ///   1. Zuerst die Angabe mit dem eingebauten RSA-Schlüssel –
    ///      sie kommt scheinbar vom Server, ist aber vielleicht eine Umleitung.
    ///   2. Dann die Datei selbst gegen die in der Angabe genannte Prüfsumme –
    ///      prüft nicht der Server, sondern die Anwendung hier.
    /// Nur wenn beides übereinstimmt, wird etwas gestartet.
    /// </summary>
    static partial class ServerUpdate
    {
        /// <summary>
        /// DER-encoded SubjectPublicKeyInfo, decoded by SchluesselLesen each time a signature is
        /// checked.
        /// </summary>
        private const string SchluesselBase64 = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAzWaCDPOVv866BzQNHDbOGahx1TBNb5w62mkbuWKedw7M5JfKOFwmO2otydehKQm71+mjmvng3JXjxICDmmNw6gHkPxe7dzFtFadekJK1ISGmfD1fLefKig1H2KLr6nfB7T1uyBPJLUJa1B37fbP+RsHLcAVlqj2FScPjTlFE2+yYflxgVtZoSaFK2yxEG1MPuSqT/ikj+WXcPNZ5BKWBlmDXSJMo5KO/mNR0OOyjgbHun3J23v4Brjb2IOoqIoQDJjt/lNJfNRUUTFKGkHA0qpPdNI7fCDjQ8Gg+lt1RYu64Tr7Umy5y4uT/LmXps4ZGXpiGB6aT7/jSNKk8dpsTdQIDAQAB";

        /// <summary>Höchstgröße einer Antwort / einer Datei, als Sicherungsnetz.</summary>
        private const long MaxBytes = 4L * 1024 * 1024 * 1024;

        /// <summary>Ob eine Adresse eindeutig zum Update-Server gehört.</summary>
        internal static bool EigeneAdresse(Uri u)
        {
            if (u == null || u.Scheme != Uri.UriSchemeHttps) return false;
            return u.Host.Equals(Server, StringComparison.OrdinalIgnoreCase)
                || u.Host.Equals("www." + Server, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Prüft, ob der Server eine neuere Fassung meldet.</summary>
        internal static Plan Pruefen(string kennung)
        {
            var r = new Plan();
            // A null or blank identifier returns early with Grund "keineKennung" before any
            // network access.
            kennung = (kennung ?? "").Trim();
            if (kennung == "")
            {
                r.Grund = "keineKennung";
                r.Fehler = "Für dieses Programm ist keine Update-Quelle eingetragen.";
                return r;
            }

            string antwort;
            try
            {
                // OR-ing adds TLS 1.2 to the process-wide protocol set without removing any
                // protocols already enabled, and it also affects later requests.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var anfrage = (HttpWebRequest)WebRequest.Create(
                    "https://" + Server + "/wp-json/lanvedor/v1/version?produkt=" + Uri.EscapeDataString(kennung));
                anfrage.Timeout = 15000;
                anfrage.ReadWriteTimeout = 15000;
                anfrage.UserAgent = "LANVEDOR-Installer-Update";
                using (var resp = (HttpWebResponse)anfrage.GetResponse())
                {
                    // ResponseUri is the final address after automatic redirects, so a redirect to
                    // another host is reported as "offline" and the body is not read.
                    if (!EigeneAdresse(resp.ResponseUri))
                    {
                        r.Grund = "offline";
                        r.Fehler = "Die Anfrage wurde von " + Server + " weggeleitet.";
                        return r;
                    }
                    using (var s = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        antwort = s.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                r.Grund = "offline";
                r.Fehler = "Der Update-Server ist nicht erreichbar (" + e.Message + ").";
                return r;
            }

            JWert wurzel = JWert.Lesen(antwort);
            string nutzlast = wurzel["versionNutzlast"].AlsText("");
            string signatur = wurzel["versionSignatur"].AlsText("");
            if (nutzlast == "" || signatur == "")
            {
                r.Grund = "keins";
                r.Fehler = "Auf dem Server liegt kein Update für dieses Programm.";
                return r;
            }
            // The signature covers the exact UTF-8 bytes of the payload string, so the payload is
            // verified before it is parsed and before any of its fields are used.
            if (!SignaturGueltig(nutzlast, signatur))
            {
                r.Grund = "ungueltig";
                r.Fehler = "Die Angabe des Servers trägt keine gültige Unterschrift.";
                return r;
            }

            JWert plan = JWert.Lesen(nutzlast);
            // A correctly signed payload is still rejected if it is not of kind "version" or names
            // a different product, compared with case ignored.
            if (plan["art"].AlsText("") != "version"
                || !string.Equals(plan["produkt"].AlsText(""), kennung, StringComparison.OrdinalIgnoreCase))
            {
                r.Grund = "ungueltig";
                r.Fehler = "Die unterschriebene Angabe gehört nicht zu diesem Programm.";
                return r;
            }
            // Lowercased here because Hex produces lowercase digits and Laden and Starten compare
            // with plain string equality.
            string sha = plan["sha256"].AlsText("").ToLowerInvariant();
            if (sha.Length != 64 || !IstHex(sha))
            {
                r.Grund = "ungueltig";
                r.Fehler = "In der Angabe fehlt eine brauchbare Prüfsumme.";
                return r;
            }
            // The download URL must be absolute and must also pass EigeneAdresse, even though it
            // comes from the signed payload.
            if (!Uri.TryCreate(plan["downloadUrl"].AlsText(""), UriKind.Absolute, out Uri url)
                || !EigeneAdresse(url))
            {
                r.Grund = "ungueltig";
                r.Fehler = "Die Adresse der neuen Fassung zeigt nicht auf " + Server + ".";
                return r;
            }

            r.Ok = true;
            r.Version = plan["version"].AlsText("");
            r.Sha256 = sha;
            r.Url = url.ToString();
            // Path.GetFileName drops any directory part, so "..\\tools\\x.exe" becomes "x.exe" and
            // the name cannot leave the temp folder.
            r.Datei = Path.GetFileName(plan["datei"].AlsText("")) ?? "";
            return r;
        }

        /// <summary>
        /// Lädt die gemeldete Fassung nach %TEMP%, prüft die Prüfsumme und gibt den Pfad zurück.
        /// Bei jedem Fehlschlag wird nichts behalten.
        /// </summary>
        internal static string Laden(Plan plan, Action<long, long> fortschritt, out string fehler)
        {
            fehler = "";
            string ordner = Path.Combine(Path.GetTempPath(), "lanvedor-update");
            // Example: Datei "Tool" with Version "2.1" becomes "Tool.exe" and then the target
            // "Tool-2.1.exe"; with an empty Datei and Version the target is "Setup.exe".
            string name = plan.Datei != "" ? plan.Datei : "Setup.exe";
            if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name += ".exe";
            // Die Version im Namen: eine schon gestartete Datei von früher wird
            // nicht mit einer anderen überschrieben.
            string ziel = Path.Combine(ordner, Path.GetFileNameWithoutExtension(name)
                + (plan.Version != "" ? "-" + plan.Version : "") + ".exe");

            try
            {
                Directory.CreateDirectory(ordner);
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var url = new Uri(plan.Url);
                HttpWebResponse resp = null;
                // schritt counts hops: three redirects (0 to 2) are followed, and a fourth 3xx
                // response falls through to the check for code 200 and fails.
                for (int schritt = 0; ; schritt++)
                {
                    // Checked at the top of every pass, so the first URL and every redirect target
                    // must stay on the Server host.
                    if (!EigeneAdresse(url))
                    {
                        fehler = "Umleitung führt von " + Server + " weg – abgebrochen.";
                        return "";
                    }
                    var anfrage = (HttpWebRequest)WebRequest.Create(url);
                    anfrage.AllowAutoRedirect = false; // Umleitungen werden selbst geprüft
                    anfrage.Timeout = 30000;
                    anfrage.ReadWriteTimeout = 60000;
                    anfrage.UserAgent = "LANVEDOR-Installer-Update";
                    resp = (HttpWebResponse)anfrage.GetResponse();
                    int code = (int)resp.StatusCode;
                    if (code >= 300 && code < 400 && schritt < 3
                        && resp.Headers["Location"] != null)
                    {
                        // Location may be relative, so it is resolved against the current URL; the
                        // old response is closed before the next request.
                        url = new Uri(url, resp.Headers["Location"]);
                        resp.Close();
                        continue;
                    }
                    // Only 200 continues; a 3xx with no Location, a 3xx after the limit or any
                    // other non-200 status returned without an exception aborts here.
                    if (code != 200) { resp.Close(); fehler = "Server antwortet mit " + code + "."; return ""; }
                    break;
                }

                using (resp)
                {
                    // ContentLength is -1 when the server sends no length; the limit is then
                    // enforced while reading instead.
                    long gesamt = resp.ContentLength;
                    if (gesamt > MaxBytes) { fehler = "Die angebotene Datei ist unplausibel groß – abgebrochen."; return ""; }

                    using (var sha = SHA256.Create())
                    using (var von = resp.GetResponseStream())
                    {
                        // FileMode.Create overwrites an earlier file with the same name, and
                        // FileShare.None blocks other access while writing.
                        using (var nach = new FileStream(ziel, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            var puffer = new byte[256 * 1024];
                            long erhalten = 0;
                            DateTime zuletzt = DateTime.MinValue;
                            int n;
                            while ((n = von.Read(puffer, 0, puffer.Length)) > 0)
                            {
                                erhalten += n;
                                // The exception is caught below, which deletes the partly written
                                // file.
                                if (erhalten > MaxBytes) throw new IOException("Die Datei wächst über das erlaubte Maß.");
                                // The same buffer is hashed and written, so the file does not have
                                // to be read back to check it.
                                sha.TransformBlock(puffer, 0, n, null, 0);
                                nach.Write(puffer, 0, n);
                                // zuletzt starts at MinValue, so the first chunk always reports;
                                // after that, progress is sent at most about once every 150 ms.
                                if ((DateTime.Now - zuletzt).TotalMilliseconds > 150 && fortschritt != null)
                                { zuletzt = DateTime.Now; fortschritt(erhalten, gesamt); }
                            }
                            sha.TransformFinalBlock(new byte[0], 0, 0);
                            // The last report always shows completion; if the length was unknown,
                            // the received count is used as the total.
                            if (fortschritt != null) fortschritt(erhalten, gesamt > 0 ? gesamt : erhalten);
                        }

                        // Hashed only after the inner using has closed the file, so Weg can delete
                        // it on a mismatch.
                        string gerechnet = Hex(sha.Hash);
                        if (gerechnet != plan.Sha256)
                        {
                            Weg(ziel);
                            fehler = "Die geladene Datei stimmt nicht mit der beglaubigten Prüfsumme überein und wurde gelöscht.";
                            return "";
                        }
                    }
                }
                return ziel;
            }
            catch (Exception e)
            {
                // Also runs if the failure happened before the file existed; Weg checks that
                // first.
                Weg(ziel);
                fehler = "Abbruch beim Laden: " + e.Message;
                return "";
            }
        }

        /// <summary>
        /// Prüft die geladene Datei erneut gegen die Prüfsumme und startet sie.
        /// </summary>
        internal static bool Starten(string pfad, string sha256, out string fehler)
        {
            fehler = "";
            try
            {
                if (pfad == "" || !File.Exists(pfad)) { fehler = "Die geladene Datei ist nicht mehr da."; return false; }
                // Nochmal prüfen, denn zwischen Laden und Starten liegt Zeit.
                string gerechnet;
                // The whole file is hashed again and compared with the caller's lowercase
                // checksum, because the file on disk may have changed since Laden.
                using (var f = File.OpenRead(pfad))
                using (var sha = SHA256.Create())
                    gerechnet = Hex(sha.ComputeHash(f));
                if (gerechnet != sha256)
                {
                    Weg(pfad);
                    fehler = "Die geladene Datei hat sich seit der Prüfung verändert und wurde gelöscht.";
                    return false;
                }
                var si = new ProcessStartInfo(pfad)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(pfad)
                };
                // Returns true as soon as the process starts; it does not wait for the setup to
                // finish.
                Process.Start(si);
                return true;
            }
            catch (Exception e)
            {
                fehler = "Das Setup ließ sich nicht starten: " + e.Message;
                return false;
            }
        }

        static void Weg(string pfad)
        {
            // Errors while deleting are swallowed, so callers keep the error message they have
            // already set.
            try { if (File.Exists(pfad)) File.Delete(pfad); } catch { }
        }
        static bool IstHex(string s) { foreach (char c in s) if (!Uri.IsHexDigit(c)) return false; return true; }
        static string Hex(byte[] b)
        {
            var s = new StringBuilder(b.Length * 2);
            foreach (byte x in b) s.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return s.ToString();
        }
        /// <summary>
        /// Invariant culture gives digits with no group separators, for example 1234567 becomes
        /// "1234567".
        /// </summary>
        internal static string Zahl(long n) => n.ToString(CultureInfo.InvariantCulture);

        // ---------------------- Schlüssel und Signatur -----------------------

        /// <summary>Ob die Signatur (base64, RSA PKCS#1-SHA256) zur Nutzlast passt.</summary>
        internal static bool SignaturGueltig(string nutzlast, string signaturBase64)
        {
            try
            {
                byte[] sig = Convert.FromBase64String(signaturBase64);
                using (var rsa = new RSACng())
                {
                    rsa.ImportParameters(SchluesselLesen(Convert.FromBase64String(SchluesselBase64)));
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(nutzlast), sig,
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch { return false; }
        }

        /// <summary>DER (SubjectPublicKeyInfo) → Modulus/Exponent, führende Null-Bytes entfernt.</summary>
        static RSAParameters SchluesselLesen(byte[] der)
        {
            int i = 0;
            // The outer SEQUENCE length is not needed; only the header is consumed.
            Kopf(der, ref i, 0x30);                        // SEQUENCE SubjectPublicKeyInfo
            int laenge = Kopf(der, ref i, 0x30);
            i += laenge;                                    // AlgorithmIdentifier überspringen
            Kopf(der, ref i, 0x03);                         // BIT STRING
            // A BIT STRING's content starts with a byte giving the number of unused bits, which is
            // skipped to reach the RSAPublicKey.
            i++;                                            // unused bits
            Kopf(der, ref i, 0x30);                         // SEQUENCE RSAPublicKey
            byte[] mod = Ganzzahl(der, ref i);
            byte[] exp = Ganzzahl(der, ref i);
            return new RSAParameters { Modulus = mod, Exponent = exp };
        }
        /// <summary>
        /// Reads one DER header: checks the tag, then a short length (below 0x80) or a long form in
        /// which the low bits give the count of length bytes, for example 0x82 0x01 0x00 gives 256.
        /// It leaves i at the start of the content.
        /// </summary>
        static int Kopf(byte[] d, ref int i, byte erwartet)
        {
            if (d[i++] != erwartet) throw new CryptographicException("Schlüssel unlesbar.");
            int laenge = d[i++];
            if ((laenge & 0x80) != 0)
            {
                int n = laenge & 0x7f; laenge = 0;
                for (int k = 0; k < n; k++) laenge = (laenge << 8) | d[i++];
            }
            return laenge;
        }
        static byte[] Ganzzahl(byte[] d, ref int i)
        {
            int laenge = Kopf(d, ref i, 0x02);
            int start = i;
            i += laenge;
            // DER INTEGERs may start with 0x00 to keep them positive; this is removed, so a
            // 257-byte field beginning with zero becomes a 256-byte modulus. At least one byte
            // always remains.
            while (laenge > 1 && d[start] == 0) { start++; laenge--; }
            var erg = new byte[laenge];
            Array.Copy(d, start, erg, 0, laenge);
            return erg;
        }
    }
}
