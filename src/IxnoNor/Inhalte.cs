/*
 * Serves the package's pages and pictures to the WebView2 under a virtual host name: the
 * package's entries except the payload are laid out in a folder, which the host name maps to.
 */
using System.IO;
using Microsoft.Web.WebView2.Core;

namespace IxnoNor
{
    internal static class Inhalte
    {
        public static void Bedienen(CoreWebView2 web, string hostName, Paket paket, string basis)
        {
            string ordner = basis;
            if (paket.Anhang != null)
            {
                ordner = Path.Combine(Path.GetTempPath(), "lanvedor-seiten-" + System.Diagnostics.Process.GetCurrentProcess().Id);
                foreach (var name in paket.Namen())
                {
                    if (name.StartsWith("payload/", System.StringComparison.OrdinalIgnoreCase)) continue;
                    string pfad = Path.Combine(ordner, name.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(pfad));
                    File.WriteAllBytes(pfad, paket.Lesen(name));
                }
            }
            web.SetVirtualHostNameToFolderMapping(hostName, ordner, CoreWebView2HostResourceAccessKind.Allow);
        }
    }
}
