/*
 * Lets the EXE run on its own: the WebView2 assemblies travel inside it as resources and are
 * loaded from there when the runtime asks for them. Vorbereiten runs first thing in Main, before
 * Loslegen touches any type that needs them.
 */
using System;
using System.IO;
using System.Reflection;

namespace IxnoNor
{
    internal static class Eigenstaendig
    {
        public static void Vorbereiten()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var quelle = typeof(Eigenstaendig).Assembly.GetManifestResourceStream(new AssemblyName(e.Name).Name + ".dll");
                if (quelle == null) return null;
                using (quelle)
                using (var ms = new MemoryStream())
                {
                    quelle.CopyTo(ms);
                    return Assembly.Load(ms.ToArray());
                }
            };
        }
    }
}
