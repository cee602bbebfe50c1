// A stand-in for the WebView2 runtime, the Windows-only Edge browser engine, which cannot run
// here. It renders nothing: a navigation only tells whether the page's host answers on TCP, and
// what the page's script would start comes from the public methods that say "As the page... would".
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { public WebView2RuntimeNotFoundException(string message) : base(message) { } }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Like the real runtime, this reads WEBVIEW2_BROWSER_EXECUTABLE_FOLDER; a folder that is
        /// not there means no runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString()
        {
            string folder = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            // This stub returns a fixed version string whenever the variable is unset or names a
            // folder that exists, whereas the real runtime reports the installed browser version
            // and throws this exception when none is installed.
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder)) throw new WebView2RuntimeNotFoundException("No WebView2 runtime in " + folder);
            return "0.0.0.0 stand-in";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            // The stub ignores browserExecutableFolder, unlike the real CreateAsync, which loads
            // the browser from that folder when one is given.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) Edg/0.0 WebView2-stand-in";
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public bool ContainsFullScreenElement { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public async void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs e = new CoreWebView2NavigationStartingEventArgs(uri);
            // In this stub the handlers run before Navigate returns, whereas the real Navigate
            // only starts the navigation and raises NavigationStarting some time afterwards.
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            Source = uri;
            bool opened = await Task.Run(() => Opens(uri));
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(opened));
        }

        /// <summary>As the page's window.open, or a link with target _blank, would.</summary>
        public void OpenWindow(string uri) => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri));

        /// <summary>
        /// As a download that the page starts would: once the handlers' deferral is completed, or at
        /// once where they took none, content is written to ResultFilePath unless they cancelled.
        /// </summary>
        public void Download(string uri, string mimeType, string resultFilePath, byte[] content)
        {
            CoreWebView2DownloadStartingEventArgs e = new CoreWebView2DownloadStartingEventArgs(new CoreWebView2DownloadOperation(uri, mimeType), resultFilePath);
            e.Finish = () => { if (!e.Cancel) e.DownloadOperation.Write(e.ResultFilePath, content); };
            DownloadStarting?.Invoke(this, e);
            if (!e.Deferred) e.Finish();
        }

        /// <summary>As the page asking for a permission would; returns the State the handlers left.</summary>
        public CoreWebView2PermissionState RequestPermission()
        {
            CoreWebView2PermissionRequestedEventArgs e = new CoreWebView2PermissionRequestedEventArgs();
            PermissionRequested?.Invoke(this, e);
            return e.State;
        }

        /// <summary>As an element of the page entering or leaving full screen would.</summary>
        public void SetFullScreenElement(bool contains) { ContainsFullScreenElement = contains; ContainsFullScreenElementChanged?.Invoke(this, null); }

        /// <summary>As a crash of the page's renderer process would.</summary>
        public void CrashRenderer() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs());

        private static bool Opens(string uri)
        {
            try
            {
                Uri u = new Uri(uri);
                using (TcpClient client = new TcpClient()) return client.ConnectAsync(u.Host, u.Port).Wait(3000) && client.Connected;
            }
            catch (Exception) { return false; }
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadOperation
    {
        internal CoreWebView2DownloadOperation(string uri, string mimeType) { Uri = uri; MimeType = mimeType; }
        public string Uri { get; }
        public string MimeType { get; }
        public CoreWebView2DownloadState State { get; private set; }
        public event EventHandler<object> StateChanged;

        internal void Write(string path, byte[] content)
        {
            try { File.WriteAllBytes(path, content); State = CoreWebView2DownloadState.Completed; }
            catch (Exception) { State = CoreWebView2DownloadState.Interrupted; }
            StateChanged?.Invoke(this, null);
        }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation, string resultFilePath) { DownloadOperation = operation; ResultFilePath = resultFilePath; }
        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
        internal Action Finish;
        internal bool Deferred;
        public CoreWebView2Deferral GetDeferral() { Deferred = true; return new CoreWebView2Deferral(Finish); }
    }

    public class CoreWebView2Deferral
    {
        private readonly Action complete;
        internal CoreWebView2Deferral(Action complete) { this.complete = complete; }
        public void Complete() => complete();
    }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        /// <summary>
        /// The stub ignores the environment and never fails, whereas the real control creates its
        /// browser from the environment and throws when that cannot be done.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) { if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(); return Task.FromResult(0); }
        public void Reload() => CoreWebView2.Navigate(CoreWebView2.Source);
    }
}
