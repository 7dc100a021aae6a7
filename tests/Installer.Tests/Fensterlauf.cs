using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Installer.Tests
{
    /// <summary>
    /// A setup file started as its own program (AppDomain.ExecuteAssembly, so the entry assembly is
    /// that file), with HOME — and so Mono's registry — in a folder of its own. Its window opens on
    /// a UI thread in that domain; the page's calls go to the registered "lanvedor" object on that
    /// thread, as WebView2 makes them.
    /// </summary>
    internal sealed class Fensterlauf : IDisposable
    {
        private readonly AppDomain _domain;
        private readonly Fensterwirt _wirt;

        public Fensterlauf(string setup, string heim)
        {
            // Beside the setup, as the README says: Mono's dllmap and the WebView2 loader stand-in.
            File.Copy(Path.Combine(Aufbau.Bin, "Lanvedor.exe.config"), setup + ".config", true);
            File.Copy(Path.Combine(Aufbau.Bin, "libWebView2Loader.so"), Path.Combine(Path.GetDirectoryName(setup), "libWebView2Loader.so"), true);
            Environment.SetEnvironmentVariable("HOME", heim);
            _domain = AppDomain.CreateDomain("setup", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(setup) });
            _wirt = (Fensterwirt)_domain.CreateInstanceFromAndUnwrap(typeof(Fensterwirt).Assembly.Location, typeof(Fensterwirt).FullName);
            _wirt.Starten(setup);
            var bis = DateTime.Now.AddSeconds(60);
            while (!_wirt.Bereit())
            {
                Assert.True(DateTime.Now < bis, "Das Fenster mit der Brücke kam nicht. " + _wirt.Zustand());
                Thread.Sleep(100);
            }
        }

        /// <summary>Ruft eine Methode der Brücke, wie die Seite es tut.</summary>
        public object Rufen(string methode, params object[] argumente) => _wirt.Rufen(methode, argumente);

        public string[] Nachrichten => _wirt.Nachrichten();

        /// <summary>Fragt ArbeitStandLesen ab, bis die Arbeit nicht mehr läuft.</summary>
        public string Abwarten()
        {
            var bis = DateTime.Now.AddSeconds(120);
            string stand;
            while ((stand = (string)Rufen("ArbeitStandLesen")).Contains("\"s\":\"laeuft\""))
            {
                Assert.True(DateTime.Now < bis, "Die Arbeit endet nicht: " + stand);
                Thread.Sleep(100);
            }
            return stand;
        }

        public void Dispose()
        {
            _wirt.Schliessen();
            try { AppDomain.Unload(_domain); } catch (CannotUnloadAppDomainException) { }
        }
    }

    /// <summary>Lives in the setup's domain and reaches its window from there.</summary>
    internal sealed class Fensterwirt : MarshalByRefObject
    {
        private Thread _ui;
        private string _fehler;
        private Form _fenster;
        private object _bruecke, _kern;

        public void Starten(string setup)
        {
            _ui = new Thread(() =>
            {
                try { AppDomain.CurrentDomain.ExecuteAssembly(setup, new string[0]); }
                catch (Exception e) { _fehler = e.ToString(); }
                _fehler ??= "Das Programm endete.";
            }) { IsBackground = true };
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.Start();
        }

        public bool Bereit()
        {
            if (_fehler != null) throw new InvalidOperationException(_fehler);
            _fenster = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "Fenster");
            if (_fenster == null) return false;
            var web = _fenster.GetType().GetField("_web", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_fenster);
            _kern = web.GetType().GetProperty("CoreWebView2").GetValue(web);
            _bruecke = _kern?.GetType().GetMethod("HostObject").Invoke(_kern, new object[] { "lanvedor" });
            return _bruecke != null;
        }

        public object Rufen(string methode, object[] argumente) =>
            _fenster.Invoke(new Func<object>(() => _bruecke.GetType().GetMethod(methode).Invoke(_bruecke, argumente)));

        public string[] Nachrichten() =>
            ((System.Collections.Generic.IEnumerable<string>)_kern.GetType().GetProperty("PostedMessages").GetValue(_kern)).ToArray();

        /// <summary>What is open instead, e.g. a message box and its text.</summary>
        public string Zustand() => string.Join(", ", Application.OpenForms.Cast<Form>().Select(f =>
            f.Text + ": " + f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f)));

        public void Schliessen()
        {
            try { _fenster?.Invoke(new Action(_fenster.Close)); } catch (ObjectDisposedException) { }
            _ui?.Join(30000);
        }
    }
}
