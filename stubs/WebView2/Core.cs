// Stand-in for the WebView2 control's core objects: the environment, the core with its settings,
// and the event arguments the hosting dialog reads. Only the members the plug-ins use exist.
using System;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>Why a navigation failed; <see cref="Unknown"/> also covers HTTP error statuses.</summary>
    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        Timeout,
        ServerUnreachable,
        ConnectionAborted,
        ConnectionReset
    }

    /// <summary>
    /// The browser environment. The stand-in has no browser process, so it only keeps the folders
    /// it was given.
    /// </summary>
    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment(string browserExecutableFolder, string userDataFolder)
        {
            BrowserExecutableFolder = browserExecutableFolder;
            UserDataFolder = userDataFolder;
        }

        internal string BrowserExecutableFolder { get; }

        internal string UserDataFolder { get; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment(browserExecutableFolder, userDataFolder));
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;

        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;

        public bool IsStatusBarEnabled { get; set; } = true;

        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2
    {
        internal CoreWebView2(CoreWebView2Environment environment)
        {
            Environment = environment;
        }

        internal CoreWebView2Environment Environment { get; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

#pragma warning disable CS0067 // The stand-in runs no page script and has no links to click, so no page asks for a new window.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }

        /// <summary>Set by the host to stop the control opening its own pop-up window.</summary>
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs()
        {
        }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        /// <summary>True only when the page came back with an HTTP 2xx status.</summary>
        public bool IsSuccess { get; }

        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }
}
