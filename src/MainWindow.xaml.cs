/*
 * Hosts the embedded browser in the main window and drives its startup. The constructor creates
 * the WebView2 control, hooks its lifecycle events and starts a ten-second timer. If the
 * environment reports result 0, a WeTubeController is built, and once the browser exists the
 * toolbar is enabled and the start page loaded. Result 2, or the timer firing first, leads to an
 * install prompt that ends the app. The window also opens the about dialog and contact page,
 * imports voices on load when asked to at startup, and shuts the app down when closed.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using MtrDev.WebView2.Wpf;
using MtrDev.WebView2.Wrapper;
using WeTube.Core;
using WeTube.Core.Subtitle;
using WeTube.Core.WebView;

namespace WeTube
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in the constructor so other windows, such as MessageDialog, can use the main window
        /// as their owner; it stays null until the first MainWindow is built.
        /// </summary>
        public static MainWindow Current;

        private MtrDev.WebView2.Wpf.WebView2Control webview;
        public WeTubeController weTubeController;
        /// <summary>
        /// Becomes true when the environment-created event arrives or the timer fires, so the
        /// timer's install prompt is shown at most once and never after the environment has
        /// reported back.
        /// </summary>
        bool edgeChecked = false;

        public MainWindow()
        {
            InitializeComponent();

            webview = new MtrDev.WebView2.Wpf.WebView2Control();
            webview.BeforeEnvironmentCreated += Webview_BeforeEnvironmentCreated;
            
            webviewContainer.Children.Add(webview);

            webview.EnvironmentCreated += Webview_EnvironmentCreated;
            webview.BrowserCreated += Webview_BrowserCreated;
            webview.ProcessFailed += Webview_ProcessFailed;
            Closed += MainWindow_Closed;

            Current = this;

            buttonContact.Click += ButtonContact_Click;
            buttonAbout.Click += ButtonAbout_Click;
            this.Loaded += MainWindow_Loaded;            

            checkEdgeIfNot();
        }

        private void Webview_BeforeEnvironmentCreated(object sender, BeforeEnvironmentCreatedEventArgs e)
        {
            // Puts the browser's user data under the app's local application data folder.
            e.UserDataFolder = FileUtils.getLocalApplicationDataFolder();
        }

        #region Check Edge

        private void checkEdgeIfNot()
        {
            // Acts as a watchdog: if no environment-created event has arrived ten seconds after
            // construction, the browser runtime is treated as missing.
            var checkEdgeTimer = new DispatcherTimer();
            checkEdgeTimer.Tick += Timer_Tick;
            checkEdgeTimer.Interval = new TimeSpan(0, 0, 10); // 10 seconds
            checkEdgeTimer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            var checkEdgeTimer = (DispatcherTimer)sender;
            // Stopping on the first tick makes this a one-shot check.
            checkEdgeTimer.Stop();
            checkEdgeTimer.IsEnabled = false;

            if(!edgeChecked)
            {
                edgeChecked = true;
                showInstallEdgeDialog();
            }                        
        }

        #endregion

        private void LoadYouTube()
        {
            Log.d("Loading https://www.youtube.com...");
            // Dev tools are turned off before the first navigation.
            webview.AreDevToolsEnabled = false;
            webview.Navigate("https://www.youtube.com");
        }

        private void showInstallEdgeDialog()
        {
            string message = "WeTube requires Microsoft Edge Chromium installed on your Windows. Please install it and start WeTube again.";
            string title = "New Microsoft Edge not found";

            MessageDialog dialog = new MessageDialog();
            dialog.setTitle(title);
            dialog.setQuestion(message);
            dialog.ShowDialog();

            // -- user tapped yes,
            if(dialog.isOK)
            {
                // -- open new Microsoft Edge installation web link
                Process.Start("https://www.microsoft.com/edge");
            }

            // The app shuts down whichever button was pressed, so the user has to start it again
            // after installing.
            Application.Current.Shutdown();
        }

        private void Webview_BrowserCreated(object sender, EventArgs e)
        {
            Log.d("Webview_BrowserCreated");            

            // These controls are enabled only here, once the browser exists.
            buttonHome.IsEnabled = true;
            buttonRefresh.IsEnabled = true;
            menuOverflow.IsEnabled = true;

            LoadYouTube();
        }

        private void Webview_EnvironmentCreated(object sender, EnvironmentCreatedEventArgs e)
        {
            // Marking the check done here stops a later timer tick from showing the install
            // prompt, whatever the result.
            edgeChecked = true;

            Log.d("Webview_EnvironmentCreated: " + e.Result.ToString());

            // Only result 0 creates the controller. Result 2 gets the same install prompt and
            // shutdown as the timeout, and any other value shows an error box but leaves the app
            // running.
            if (e.Result == 0)
            {
                weTubeController = new WeTubeController(this, webview);
            }
            else if (e.Result == 2)
            {
                showInstallEdgeDialog();
            }
            else
            {
                // Error loading WebView2
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // The error box is queued on the dispatcher rather than shown inside the event
                    // handler itself.
                    Utils.showErrorBox("Error", "WeTube could not initialize. We are sorry for the inconvenient. Please make sure that Microsoft Edge Chromium is installed and try again.");
                }));
            }
        }

        private void checkMainThread()
        {
            // Compares the dispatcher's thread with the calling thread and only logs the outcome.
            if(Dispatcher.Thread == Thread.CurrentThread)
            {
                Log.logEmphasize("OK, You are in the main thread");
            }
            else
            {
                Log.logEmphasize("No, You are NOT in the main thread");
            }
        }

        private void Webview_ProcessFailed(object sender, ProcessFailedEventArgs e)
        {
            Log.d("Webview_ProcessFailed");
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // The controller exists only if the environment reported result 0, so it may be null
            // here.
            if(weTubeController != null)
            {
                weTubeController.Close();
            }

            // Shutting down explicitly closes any remaining windows and raises the app's exit
            // event, whose handler saves the download list.
            Application.Current.Shutdown();
        }

        private void ButtonAbout_Click(object sender, RoutedEventArgs e)
        {
            AboutDialog dialog = new AboutDialog();
            // Setting the owner keeps the modal dialog tied to and above the main window.
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void ButtonContact_Click(object sender, RoutedEventArgs e)
        {
            Utils.openHtmlLink("https://talrelia.com/contact");
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            checkAndImportVoices();
        }

        private void checkAndImportVoices()
        {
            // App sets this flag at startup from a command-line argument; checking it on Loaded
            // means the import runs after the window has loaded.
            if(((App)(Application.Current)).importingVoice)
            {
                VoiceManager.Current.importVoices();
            }
        }
    }
}
