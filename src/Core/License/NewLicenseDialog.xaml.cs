/*
 * Shows a window that hosts a WebView2 control displaying the license payment page. The control is
 * created in code and added to the XAML container. Its user data folder is set before the browser
 * environment is created, and it is configured and navigated only once BrowserCreated fires.
 * Requests to open a new window are handed to the system's default handler when they are http or
 * https, and are dropped otherwise.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MtrDev.WebView2.Interop;
using MtrDev.WebView2.Wpf;
using MtrDev.WebView2.Wrapper;

namespace WeTube.Core.License
{
    /// <summary>
    /// Interaction logic for NewLicenseDialog.xaml
    /// </summary>
    public partial class NewLicenseDialog : Window
    {
        private WebView2Control webview;

        public NewLicenseDialog()
        {
            
            InitializeComponent();
            webview = new WebView2Control();
            webview.BeforeEnvironmentCreated += Webview_BeforeEnvironmentCreated;
            webview.BrowserCreated += Webview_BrowserCreated;
            webview.NewWindowRequested += Webview_NewWindowRequested;
            this.container.Children.Add(webview);
        }

        private void Webview_BeforeEnvironmentCreated(object sender, BeforeEnvironmentCreatedEventArgs e)
        {
            // Set in this event because it runs before the browser environment is created, putting
            // the browser profile in the app's local data folder.
            e.UserDataFolder = FileUtils.getLocalApplicationDataFolder();
        }

        private void Webview_NewWindowRequested(object sender, NewWindowRequestedEventArgs e)
        {
            Uri uri;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                System.Diagnostics.Process.Start(e.Uri);
            }
            // Handled is set for every request, including those with other schemes that were not
            // launched.
            e.Handled = true;
        }

        private void Webview_BrowserCreated(object sender, EventArgs e)
        {
            // Settings and navigation are applied here, after the browser exists, rather than in
            // the constructor.
            webview.IsStatusBarEnabled = false;
            webview.ContextMenuOpening += Webview_ContextMenuOpening; 
            webview.Navigate("https://license.example/payment/make");
        }

        private void Webview_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            Log.e("Context Menu will open");
        }

    }
}
