// Stand-in for MtrDev.WebView2's WPF control, which no registry serves: the same calls, handed on
// to the Microsoft.Web.WebView2 WPF control and its CoreWebView2.
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using MtrDev.WebView2.Interop;
using MtrDev.WebView2.Wrapper;

namespace MtrDev.WebView2.Wpf
{
    public class WebView2Control : Border, IDisposable
    {
        private readonly Microsoft.Web.WebView2.Wpf.WebView2 browser = new Microsoft.Web.WebView2.Wpf.WebView2();
        private bool started;
        private bool devToolsEnabled = true;
        private bool statusBarEnabled = true;
        private bool webMessageEnabled = true;

        public event EventHandler<BeforeEnvironmentCreatedEventArgs> BeforeEnvironmentCreated;
        public event EventHandler<EnvironmentCreatedEventArgs> EnvironmentCreated;
        public event EventHandler BrowserCreated;
        public event EventHandler<NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<WebMessageReceivedEventArgs> WebMessageRecieved;
        public event EventHandler<WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<ContainsFullScreenElementChangedEventArgs> ContainsFullScreenElementChanged;
        public event EventHandler<NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<DocumentStateChangedEventArgs> DocumentStateChanged;

        public WebView2Control()
        {
            Child = browser;
            Loaded += WebView2Control_Loaded;
        }

        public CoreWebView2Environment WebView2Environment { get; private set; }

        private CoreWebView2 Core => browser.CoreWebView2;

        /// <summary>
        /// Result 0: the environment exists; 2: the WebView2 Runtime is not installed; any other
        /// value is the HRESULT of the failure.
        /// </summary>
        private async void WebView2Control_Loaded(object sender, RoutedEventArgs e)
        {
            if (started) return;
            started = true;

            var before = new BeforeEnvironmentCreatedEventArgs();
            BeforeEnvironmentCreated?.Invoke(this, before);
            int result = 0;
            try
            {
                WebView2Environment = await CoreWebView2Environment.CreateAsync(null, before.UserDataFolder);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                result = 2;
            }
            catch (Exception ex)
            {
                result = ex.HResult;
            }
            EnvironmentCreated?.Invoke(this, new EnvironmentCreatedEventArgs(result));
            if (result != 0) return;

            await browser.EnsureCoreWebView2Async(WebView2Environment);
            ApplySettings();
            Core.NavigationStarting += (s, a) => NavigationStarting?.Invoke(this, new NavigationStartingEventArgs(a));
            Core.FrameNavigationStarting += (s, a) => FrameNavigationStarting?.Invoke(this, new NavigationStartingEventArgs(a));
            Core.NavigationCompleted += (s, a) => NavigationCompleted?.Invoke(this, new NavigationCompletedEventArgs());
            Core.WebMessageReceived += (s, a) => WebMessageRecieved?.Invoke(this, new WebMessageReceivedEventArgs(a));
            Core.WebResourceRequested += (s, a) => WebResourceRequested?.Invoke(this, new WebResourceRequestedEventArgs(a));
            Core.ContainsFullScreenElementChanged += (s, a) => ContainsFullScreenElementChanged?.Invoke(this, new ContainsFullScreenElementChangedEventArgs());
            Core.NewWindowRequested += (s, a) => NewWindowRequested?.Invoke(this, new NewWindowRequestedEventArgs(a));
            Core.ProcessFailed += (s, a) => ProcessFailed?.Invoke(this, new ProcessFailedEventArgs());
            Core.SourceChanged += (s, a) => DocumentStateChanged?.Invoke(this, new DocumentStateChangedEventArgs());
            Core.HistoryChanged += (s, a) => DocumentStateChanged?.Invoke(this, new DocumentStateChangedEventArgs());
            BrowserCreated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Settings made before the browser exists are kept and applied once it is created.
        /// </summary>
        private void ApplySettings()
        {
            if (Core == null) return;
            Core.Settings.AreDevToolsEnabled = devToolsEnabled;
            Core.Settings.IsStatusBarEnabled = statusBarEnabled;
            Core.Settings.IsWebMessageEnabled = webMessageEnabled;
        }

        public bool AreDevToolsEnabled
        {
            get => devToolsEnabled;
            set { devToolsEnabled = value; ApplySettings(); }
        }

        public bool IsStatusBarEnabled
        {
            get => statusBarEnabled;
            set { statusBarEnabled = value; ApplySettings(); }
        }

        public bool IsWebMessageEnabled
        {
            get => webMessageEnabled;
            set { webMessageEnabled = value; ApplySettings(); }
        }

        public string Source => Core?.Source;

        public string Url
        {
            get => Source;
            set => Navigate(value);
        }

        public bool CanGoBack => Core?.CanGoBack == true;

        public bool CanGoForward => Core?.CanGoForward == true;

        public bool ContainsFullScreenElement => Core?.ContainsFullScreenElement == true;

        public void Navigate(string url) => Core?.Navigate(url);

        public void NavigateToString(string html) => Core?.NavigateToString(html);

        public void GoBack() => Core?.GoBack();

        public void GoForward() => Core?.GoForward();

        public void Reload() => Core?.Reload();

        public void AddWebResourceRequestedFilter(string uri, WEBVIEW2_WEB_RESOURCE_CONTEXT context)
        {
            Core?.AddWebResourceRequestedFilter(uri, (CoreWebView2WebResourceContext)context);
        }

        /// <summary>
        /// The callback runs on the calling (UI) thread once the script has finished.
        /// </summary>
        public async void ExecuteScript(string script, Action<ExecuteScriptCompletedEventArgs> callback = null)
        {
            if (Core == null) return;
            var result = await Core.ExecuteScriptAsync(script);
            callback?.Invoke(new ExecuteScriptCompletedEventArgs(result));
        }

        public void Close() => Dispose();

        public void Dispose() => browser.Dispose();
    }
}
