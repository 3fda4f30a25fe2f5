// Stand-in for the event argument types of MtrDev.WebView2, which no registry serves: each carries
// what the program reads, taken from the Microsoft.Web.WebView2 arguments it wraps.
using System;
using Microsoft.Web.WebView2.Core;

namespace MtrDev.WebView2.Interop
{
    public enum WEBVIEW2_WEB_RESOURCE_CONTEXT
    {
        WEBVIEW2_WEB_RESOURCE_CONTEXT_ALL = CoreWebView2WebResourceContext.All
    }
}

namespace MtrDev.WebView2.Wrapper
{
    public class BeforeEnvironmentCreatedEventArgs : EventArgs
    {
        public string UserDataFolder { get; set; }
    }

    public class EnvironmentCreatedEventArgs : EventArgs
    {
        public EnvironmentCreatedEventArgs(int result) { Result = result; }

        public int Result { get; }
    }

    public class NavigationStartingEventArgs : EventArgs
    {
        private readonly CoreWebView2NavigationStartingEventArgs args;

        public NavigationStartingEventArgs(CoreWebView2NavigationStartingEventArgs args) { this.args = args; }

        public string Uri => args.Uri;

        public bool Cancel
        {
            get => args.Cancel;
            set => args.Cancel = value;
        }
    }

    public class NavigationCompletedEventArgs : EventArgs { }

    public class ContainsFullScreenElementChangedEventArgs : EventArgs { }

    public class ProcessFailedEventArgs : EventArgs { }

    public class DocumentStateChangedEventArgs : EventArgs { }

    public class WebMessageReceivedEventArgs : EventArgs
    {
        private readonly CoreWebView2WebMessageReceivedEventArgs args;

        public WebMessageReceivedEventArgs(CoreWebView2WebMessageReceivedEventArgs args) { this.args = args; }

        /// <summary>
        /// Null when the page posted something other than a string.
        /// </summary>
        public string WebMessageAsString
        {
            get
            {
                try
                {
                    return args.TryGetWebMessageAsString();
                }
                catch (ArgumentException)
                {
                    return null;
                }
            }
        }
    }

    public class WebResourceRequestedEventArgs : EventArgs
    {
        private readonly CoreWebView2WebResourceRequestedEventArgs args;

        public WebResourceRequestedEventArgs(CoreWebView2WebResourceRequestedEventArgs args) { this.args = args; }

        public CoreWebView2WebResourceRequest Request => args.Request;

        public void SetResponse(CoreWebView2WebResourceResponse response) => args.Response = response;
    }

    public class NewWindowRequestedEventArgs : EventArgs
    {
        private readonly CoreWebView2NewWindowRequestedEventArgs args;

        public NewWindowRequestedEventArgs(CoreWebView2NewWindowRequestedEventArgs args) { this.args = args; }

        public string Uri => args.Uri;

        public bool Handled
        {
            get => args.Handled;
            set => args.Handled = value;
        }
    }

    public class ExecuteScriptCompletedEventArgs : EventArgs
    {
        public ExecuteScriptCompletedEventArgs(string resultAsJson) { ResultAsJson = resultAsJson; }

        public string ResultAsJson { get; }
    }
}
