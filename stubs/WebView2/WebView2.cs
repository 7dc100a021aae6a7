// STAND-IN, not Microsoft's WebView2. The WebView2 browser runtime does not exist under Mono on
// Linux, so this assembly gives the two installer hosts the namespaces and the members they call
// (Microsoft.Web.WebView2.Core / .WinForms) and nothing else. There is no browser: navigations
// are resolved against the virtual host mappings, scripts are recorded and answer "null", host
// objects are kept by name so that a caller can reach them as the page would, and messages the
// host posts are kept. Events can be raised by the Raise… methods.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited }
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    [Flags] public enum CoreWebView2BrowsingDataKinds { DiskCache = 2 }

    public sealed class CoreWebView2EnvironmentOptions { }

    public sealed class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; } = "";

        /// <summary>
        /// browserExecutableFolder and options are ignored; only the user data folder is created
        /// and kept.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder ?? "" });
        }

        /// <summary>The version of this stand-in, which is the "runtime" that is installed here.</summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
            => typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    public sealed class CoreWebView2Profile
    {
        /// <summary>
        /// Clears nothing and completes at once, unlike WebView2, which deletes the browsing data
        /// of the given kinds.
        /// </summary>
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds kinds) => Task.CompletedTask;
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _text;
        public CoreWebView2WebMessageReceivedEventArgs(string text) { _text = text; }
        public string TryGetWebMessageAsString() => _text;
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private readonly Dictionary<string, object> _hostObjects = new Dictionary<string, object>();
        private readonly Dictionary<string, string> _mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();
        public string Source { get; private set; } = "about:blank";
        public List<string> Scripts { get; } = new List<string>();
        public List<string> PostedMessages { get; } = new List<string>();

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public void AddHostObjectToScript(string name, object rawObject) { lock (_hostObjects) _hostObjects[name] = rawObject; }
        /// <summary>The object registered under name, as the page's chrome.webview.hostObjects would reach it.</summary>
        public object HostObject(string name) { lock (_hostObjects) return _hostObjects.TryGetValue(name, out var o) ? o : null; }

        /// <summary>
        /// accessKind is ignored here, whereas WebView2 uses it to decide whether pages from other
        /// origins may reach the mapped files.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
            => _mappings[hostName] = folderPath;

        /// <summary>The local file behind an https address of a mapped host, or null.</summary>
        public string MappedFile(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || !_mappings.TryGetValue(u.Host, out var folder)) return null;
            return Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>Navigates without a browser: the navigation succeeds when the mapped file exists.</summary>
        public void Navigate(string uri)
        {
            Source = uri;
            var file = MappedFile(uri);
            bool ok = file != null && File.Exists(file);
            Post(() => RaiseNavigationCompleted(ok));
        }

        /// <summary>
        /// htmlContent is ignored and the navigation always reports success, whereas WebView2
        /// renders the given HTML.
        /// </summary>
        public void NavigateToString(string htmlContent) { Source = "about:blank"; Post(() => RaiseNavigationCompleted(true)); }
        public void Reload() => Navigate(Source);

        public Task<string> ExecuteScriptAsync(string javaScript) { lock (Scripts) Scripts.Add(javaScript); return Task.FromResult("null"); }
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { lock (Scripts) Scripts.Add(javaScript); return Task.FromResult(Guid.NewGuid().ToString()); }

        public void PostWebMessageAsJson(string webMessageAsJson) { lock (PostedMessages) PostedMessages.Add(webMessageAsJson); }
        public void PostWebMessageAsString(string webMessageAsString) { lock (PostedMessages) PostedMessages.Add(webMessageAsString); }

        public void RaiseNavigationCompleted(bool isSuccess) => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess));
        public void RaiseWebMessageReceived(string message) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
        public void RaiseProcessFailed(CoreWebView2ProcessFailedKind kind) => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(kind));
        public void RaiseNewWindowRequested(string uri) => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri));

        private void Post(Action action)
        {
            if (_context != null) _context.Post(_ => action(), null);
            else Task.Run(action);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public double ZoomFactor { get; set; } = 1.0;
        public Color DefaultBackgroundColor { get; set; } = Color.White;

        /// <summary>
        /// The environment argument is ignored, whereas WebView2 creates its core from it.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.CompletedTask;
        }
    }
}
