/*
 * The setup package: the zip appended to the EXE (see Anhang in Host.cs), or, when the EXE carries
 * none, the loose files in the EXE's folder (config.json, seiten/, the uninstaller's layout).
 * Entry names use forward slashes in both cases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace IxnoNor
{
    internal sealed class Paket : IDisposable
    {
        private readonly string _zip;
        private readonly ZipArchive _archiv;
        private readonly string _ordner;

        /// <summary>Die EXE ohne ihren Anhang (null, wenn sie keinen trägt).</summary>
        public AnhangInfo Anhang { get; private set; }

        private Paket(AnhangInfo info, string zip, string ordner)
        {
            Anhang = info;
            _zip = zip;
            _ordner = ordner;
            if (zip != null) _archiv = ZipFile.OpenRead(zip);
        }

        public static Paket Oeffnen(string exePfad, string ordner)
        {
            AnhangInfo info = IxnoNor.Anhang.Lesen(exePfad);
            if (info == null) return new Paket(null, null, ordner);
            string zip = IxnoNor.Anhang.Herausschneiden(info, null);
            try { return new Paket(info, zip, ordner); }
            catch { try { File.Delete(zip); } catch { } throw; }
        }

        /// <summary>Alle Einträge (Dateien) mit "/" als Trenner.</summary>
        public List<string> Namen()
        {
            if (_archiv != null)
                return _archiv.Entries.Where(e => e.Name != "").Select(e => e.FullName.Replace('\\', '/')).ToList();
            if (string.IsNullOrEmpty(_ordner) || !Directory.Exists(_ordner)) return new List<string>();
            int n = _ordner.TrimEnd(Path.DirectorySeparatorChar).Length + 1;
            return Directory.GetFiles(_ordner, "*", SearchOption.AllDirectories)
                .Select(p => p.Substring(n).Replace(Path.DirectorySeparatorChar, '/')).ToList();
        }

        /// <summary>Der Inhalt eines Eintrags, null wenn es ihn nicht gibt.</summary>
        public byte[] Lesen(string name)
        {
            name = name.Replace('\\', '/');
            if (_archiv == null)
            {
                string pfad = Path.Combine(_ordner ?? "", name.Replace('/', Path.DirectorySeparatorChar));
                return File.Exists(pfad) ? File.ReadAllBytes(pfad) : null;
            }
            var eintrag = _archiv.Entries.FirstOrDefault(e => string.Equals(e.FullName.Replace('\\', '/'), name, StringComparison.OrdinalIgnoreCase));
            if (eintrag == null) return null;
            using (var s = eintrag.Open())
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public string Text(string name)
        {
            var bytes = Lesen(name);
            return bytes == null ? null : new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
        }

        public void Dispose()
        {
            if (_archiv != null) _archiv.Dispose();
            if (_zip != null) { try { File.Delete(_zip); } catch { } }
        }
    }
}
