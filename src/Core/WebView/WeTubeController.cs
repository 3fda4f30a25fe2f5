/*
 * Drives a WebView2-based YouTube browser window. It wires the main window's buttons and menus to
 * the web view, and it filters navigations and resource requests against URL lists and an ad
 * pattern. It also injects JavaScript that hides banners, reports player events and picks a video
 * quality. Injected scripts answer through chrome.webview.postMessage, and
 * Webview_WebMessageRecieved turns those strings into a quality confirmation or a playback time. A
 * URL change seen in DocumentStateChanged starts the per-video path: a subtitle request, the
 * quality retry loop, and the listeners whose time messages drive spoken subtitles. Shared fields
 * such as currentUrl, subtitles, isSetVideoQuality and isPro link the handlers, and the license
 * status decides whether the house ad runs.
 */
using Notifications.Wpf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using VideoLib;
using WeTube.Core.Ad;
using WeTube.Core.Download;
using WeTube.Core.License;
using WeTube.Core.Subtitle;
using static WeTube.Core.Download.DownloadItem;

namespace WeTube.Core.WebView
{
    /// <summary>
    /// Implements OnSubtitlesAvailableListener so each SubProcessor it starts can hand its result
    /// back to this controller.
    /// </summary>
    public class WeTubeController : OnSubtitlesAvailableListener
    {
        /// <summary>
        /// Plain substrings, matched anywhere in a URL by IsFilteredUri. A match cancels top-level
        /// and frame navigations and suppresses new-window requests, whether or not any blocking
        /// option is on.
        /// </summary>
        private static readonly string[] FILTERS = { ".youtube.com/yt/advertise/", ".youtube.com/ads/", ".youtube.com/yt/dev/", ".youtube.com/new", ".youtube.com/reporthistory" };
        /// <summary>
        /// Message posted by the click handler that DoInjectAutoVideoQuality attaches to the chosen
        /// quality item. Receiving it sets isSetVideoQuality, which stops the retry loop in
        /// InjectAutoVideoQuality.
        /// </summary>
        private static readonly string DID_SET_VIDEO_QUALITY = "video:did_set_quality";

        /// <summary>
        /// These strings are built into videoEventsHandlerScript, so the page posts exactly these
        /// values, and the C# side compares against the same constants.
        /// </summary>
        private static readonly string PLAYER_COMMAND_PLAYED = "player:played";
        private static readonly string PLAYER_COMMAND_PAUSED = "player:paused";
        private static readonly string PLAYER_COMMAND_ENDED = "player:ended";
        private static readonly string PLAYER_COMMAND_SEEKED = "player:seeked";
        /// <summary>
        /// Prefix of the time message, followed by the video's currentTime in seconds. For example,
        /// "pt:12.5" is parsed into 12500 milliseconds.
        /// </summary>
        private static readonly string PLAYER_COMMAND_TIME_CHANGED = "pt:";

        private static readonly string NEW_URL = "(youtube\\.com\\/generate_204)|(youtube.com\\/csi_204)";
        /// <summary>
        /// One unanchored alternation: the URL is blocked if any branch matches anywhere in it.
        /// IsVideoAdUri applies it only when the video-ad option is on. The first two branches come
        /// from NEW_URL, joined by the leading "|".
        /// </summary>
        private static readonly Regex VIDEO_AD_REGEX = new Regex(NEW_URL + @"|(doubleclick\.net)|(adservice\.google\.)|(youtube\.com\/api\/stats\/ads)|(&ad_type=)|(&adurl=)|(-pagead-id.)|(doubleclick\.com)|(\/ad_status.)|(\/api\/ads\/)|(\/googleads)|(\/pagead\/gen_)|(\/pagead\/lvz?)|(\/pubads.)|(\/pubads_)|(\/securepubads)|(=adunit&)|(googlesyndication\.com)|(innovid\.com)|(tubemogul\.com)|(youtube\.com\/pagead\/)|(google\.com\/pagead\/)|(flashtalking\.com)|(googleadservices\.com)|(s0\.2mdn\.net\/ads)|(www\.youtube\.com\/ptracking)|(www\.youtube\.com\/pagead)|(www\.youtube\.com\/get_midroll_)|(www\.youtube\.com\/api\/stats)");
        /// <summary>
        /// Substrings that mark annotation requests; IsBlockUri checks them only when annotation
        /// blocking is on.
        /// </summary>
        private static readonly string[] ANNOTATION_URLS = { ".youtube.com/annotations." };

        /// <summary>
        /// CSS that hides the listed selectors. It is embedded inside a JavaScript template literal
        /// in blockBannerAdsScript, so it must not contain a backtick or a "${" sequence.
        /// </summary>
        private static readonly string blockBannerAdsStyleText = @"
a[href*=""doubleclick.net""],
iframe[id ^= ad_],
a[href *= ""/adwords/""],
div[class*=""-ads-""],
a[onclick *= '""ping_url"":""http://www.google.com/aclk?']
iframe[src *= ""doubleclick.net""],
a[href ^= ""http://www.youtube.com/cthru?""],
a[href ^= ""https://www.youtube.com/cthru?""],
.yt-text-overlay,
.text-container,
.text-inner-container,
.ad-container,
.youtubeSuperLeaderOverallAdArea,
.watch-extra-info-column,
.searchView.list-view,
.contains-mute-button,
.ytp-ad-progress,
.carousel-offer-url-container,
.lohp-pyv-shelf-container,
.iv-promo,
.iv-promo-video,
.ytp-cards-teaser,
.video-ads,
.ad-div,
.promoted-videos,
.ytp-ad-progress-list,
.html5-ad-progress-list,
.watch-extra-info-right,
.youtubeSuperLeaderBoardAdHolder,
#premium-yva,
#watch-channel-brand-div-text,
#watch-channel-brand-div,
#sub-frame-error,
#search-pva,
#watch-buy-urls,
#watch-branded-actions,
#google_companion_ad_div,
#main-frame-error,
#homepage-chrome-side-promo,
#feed-pyv-container,
#feedmodule-PRO,
#shelf-pyv-container,
#video-masthead,
#video-masthead-v2,
#masthead-ad,
#watch7-sidebar-ads,
#promotion-shelf,
#player-ads,
#ticker-content,
.alerts-wrapper,
#footer-links,
#google-help,
.ytd-mealbar-promo-renderer-message-text,
#alert-banner,
ytd-compact-promoted-video-renderer,
ytd-promoted-video-renderer {
	display: none !important;
	visibility: hidden !important;
}
";

        /// <summary>
        /// Last URL seen by Webview_DocumentStateChanged. It starts empty, so the first real URL
        /// always counts as a change.
        /// </summary>
        private string currentUrl = "";

        /// <summary>
        /// Looks up the player element by id and pauses it only if that element exists, so the
        /// script does nothing on pages without a player.
        /// </summary>
        private readonly string pauseVideoJS = @"
function wtPauseVideo() {
    var player = document.getElementById('movie_player');
    if (player) {
        player.pauseVideo();
    }
}
wtPauseVideo();
";

        /// <summary>
        /// Attaches listeners to the first video element on the page. The wtAddedVideoEventsHandler
        /// flag on that element makes repeated injection into the same document a no-op, so no
        /// listener is added twice. window.videoObject holds the element for the timeupdate
        /// handler, which posts the current time on every update.
        /// </summary>
        private readonly string videoEventsHandlerScript =
            @"

function notifyVideoPaused() {      
    chrome.webview.postMessage('" + PLAYER_COMMAND_PAUSED + @"');
}
function notifyVideoEnded() {
    chrome.webview.postMessage('" + PLAYER_COMMAND_ENDED + @"');
}
function notifyVideoPlay() {
    chrome.webview.postMessage('" + PLAYER_COMMAND_PLAYED + @"');
}
function notifyVideoSeeked() {
    chrome.webview.postMessage('" + PLAYER_COMMAND_SEEKED + @"');
}
function notifyVideoTimeUpdated(e) {
    chrome.webview.postMessage('" + PLAYER_COMMAND_TIME_CHANGED + @"' + String(window.videoObject.currentTime));
}
function addVideoEventsHandler() {
    var video = document.getElementsByTagName('video')[0];
    if (!video) {return;}
    if (video.wtAddedVideoEventsHandler) {
        return;
    }
    window.videoObject = video;

    video.addEventListener('pause', notifyVideoPaused);
    video.addEventListener('ended', notifyVideoEnded);
    video.addEventListener('play', notifyVideoPlay);
    video.addEventListener('seeked', notifyVideoSeeked);
    video.addEventListener('timeupdate', notifyVideoTimeUpdated);
    video.wtAddedVideoEventsHandler = true;
}
addVideoEventsHandler();
";

        /// <summary>
        /// Appends a style element carrying blockBannerAdsStyleText to the document head.
        /// window.blockedBannerAds makes a second injection into the same document do nothing,
        /// which matters because the script runs on every completed navigation.
        /// </summary>
        private readonly string blockBannerAdsScript =
@"
var blockBannerAdsStyle =`" + blockBannerAdsStyleText + @"`;
    function blockBannerAds(){
        if (window.blockedBannerAds) {return;}
        var styleSheet = document.createElement('style');
        if (styleSheet){
            styleSheet.type = 'text/css';
            var head = document.head || document.getElementsByTagName('head')[0];
            head.appendChild(styleSheet);
            styleSheet.appendChild(document.createTextNode(blockBannerAdsStyle));
            window.blockedBannerAds = true;
        }                                
    }
    blockBannerAds();
";
        private MtrDev.WebView2.Wpf.WebView2Control webview;
        private MainWindow mainWindow;
        private SlowPlayerController slowPlayerController;
        private List<MenuItem> qualityMenuItems;
        /// <summary>
        /// Mirrors the web view's ContainsFullScreenElement and selects which branch
        /// toggleFullscreen takes.
        /// </summary>
        private bool isInFullScreen;
        /// <summary>
        /// Window state and geometry captured when entering full screen and restored on leaving it.
        /// They are valid only after one entry into full screen.
        /// </summary>
        private WindowState previousWindowState;
        private double previousWindowWidth;
        private double previousWindowHeight;
        private double previousWindowLeft;
        private double previousWindowTop;

        /// <summary>
        /// The SlowPlayerController is created before init so that the DocumentStateChanged
        /// handler, wired in init, can call it.
        /// </summary>
        public WeTubeController(MainWindow mainWindow, MtrDev.WebView2.Wpf.WebView2Control webview)
        {
            this.mainWindow = mainWindow;
            this.webview = webview;
            slowPlayerController = new SlowPlayerController(webview);
            init();
        }

        private void init()
        {
            // The download list stays disabled until setDownloadListEnable finds at least one
            // item.
            mainWindow.popupDownloadList.IsEnabled = false;

            // isBeingInVideo is still false here, so the speaker button starts disabled.
            // UpdateSpeakerIcon enables it once subtitles arrive.
            mainWindow.buttonSpeaker.IsEnabled = isBeingInVideo;

            webview.NavigationCompleted += Webview_NavigationCompleted;
            webview.NavigationStarting += Webview_NavigationStarting;
            webview.FrameNavigationStarting += Webview_FrameNavigationStarting;
            // Must be on for the injected scripts' postMessage calls to reach
            // Webview_WebMessageRecieved.
            webview.IsWebMessageEnabled = true;
            webview.WebMessageRecieved += Webview_WebMessageRecieved;
            webview.DocumentStateChanged += Webview_DocumentStateChanged;
            webview.WebResourceRequested += Webview_WebResourceRequested;
            webview.IsStatusBarEnabled = false;
            webview.ContainsFullScreenElementChanged += Webview_ContainsFullScreenElementChanged;
            webview.NewWindowRequested += Webview_NewWindowRequested;
            // Turns the status bar off again once the browser exists, in addition to the
            // assignment above.
            webview.BrowserCreated += Webview_BrowserCreated;
            
            initMenu();
            mainWindow.buttonSpeaker.Click += ButtonSpeaker_Click;
            mainWindow.menuBlockVideoAds.Click += MenuBlockVideoAds_Click;
            mainWindow.menuBlockBannerAds.Click += MenuBlockBannerAds_Click;
            mainWindow.menuBlockAnnotations.Click += MenuBlockAnnotations_Click;
            setSpeechVoiceMenu();
            mainWindow.menuSpeechVoice.Click += MenuSpeechVoice_Click;
            mainWindow.buttonDownload.Click += ButtonDownload_Click;
            mainWindow.buttonBack.Click += ButtonBack_Click;
            mainWindow.buttonForward.Click += ButtonForward_Click;
            mainWindow.buttonTakePhoto.Click += ButtonTakePhoto_Click;
            mainWindow.buttonFrameBack.Click += ButtonFrameBack_Click;
            mainWindow.buttonFrameNext.Click += ButtonFrameNext_Click;
            mainWindow.buttonBuyProLicense.Click += ButtonBuyProLicense_Click;
            mainWindow.buttonActivate.Click += ButtonActivate_Click;
            mainWindow.buttonForgotLicense.Click += ButtonForgotLicense_Click;

            // The list must be filled before setSelectedQualityMenuItem runs, because that method
            // checks only the items in it. Each item's Tag holds the quality value stored in
            // preferredVideoQuality.
            qualityMenuItems = new List<MenuItem>();
            qualityMenuItems.Add(mainWindow.menuQualityAuto);
            qualityMenuItems.Add(mainWindow.menuQualityHighest);
            qualityMenuItems.Add(mainWindow.menuQuality144);
            qualityMenuItems.Add(mainWindow.menuQuality240);
            qualityMenuItems.Add(mainWindow.menuQuality360);
            qualityMenuItems.Add(mainWindow.menuQuality480);
            qualityMenuItems.Add(mainWindow.menuQuality720);
            qualityMenuItems.Add(mainWindow.menuQuality1080);
            qualityMenuItems.Add(mainWindow.menuQuality1440);
            qualityMenuItems.Add(mainWindow.menuQuality2160);
            qualityMenuItems.Add(mainWindow.menuQuality2880);
            qualityMenuItems.Add(mainWindow.menuQuality4320);
            foreach (MenuItem item in qualityMenuItems)
            {
                item.Click += MenuQuality_Click;
            }
            // Also calls InjectAutoVideoQuality. With no player on the page, the script finds no
            // controls and returns without acting.
            setSelectedQualityMenuItem();

            mainWindow.progressAllDownload.DataContext = allDownloadProgressInfo;
            mainWindow.listDownloads.ItemsSource = DownloadManager.instance.downloadItems;
            mainWindow.listDownloads.SelectionChanged += ListDownloads_SelectionChanged;
            DownloadManager.instance.downloadItems.CollectionChanged += DownloadItems_CollectionChanged;
            setDownloadListEnable();

            mainWindow.buttonHome.Click += ButtonHome_Click;
            mainWindow.buttonRefresh.Click += ButtonRefresh_Click;
            setNavigationButtonEnable();

            setVideoButtonsEnable();

            // Subscribing before startCheckingLicense means a status reported right away still
            // reaches Current_LicenseStatusChangeListener.
            LicenseManager.Current.LicenseStatusChangeListener += Current_LicenseStatusChangeListener;
            LicenseManager.Current.startCheckingLicense();
        }

        /// <summary>
        /// Navigates away, closes and disposes the web view, then clears the field. A second call
        /// finds null and does nothing.
        /// </summary>
        internal void Close()
        {
            if (webview != null)
            {
                webview.NavigateToString("about:blank");
                webview.Close();
                webview.Dispose();
                webview = null;
            }
        }

        private void Webview_BrowserCreated(object sender, EventArgs e)
        {
            webview.IsStatusBarEnabled = false;
        }

        private void ButtonFrameNext_Click(object sender, RoutedEventArgs e)
        {
            slowPlayerController.nextFrame();
        }

        private void ButtonFrameBack_Click(object sender, RoutedEventArgs e)
        {
            slowPlayerController.backFrame();
        }

        private void ButtonTakePhoto_Click(object sender, RoutedEventArgs e)
        {
            slowPlayerController.takeFramePhoto();
        }

        /// <summary>
        /// Frame stepping, download and snapshot all act on the current video, so they are enabled
        /// only while the URL is a watch link.
        /// </summary>
        private void setVideoButtonsEnable()
        {
            mainWindow.buttonFrameBack.IsEnabled = isBeingInVideo;
            mainWindow.buttonFrameNext.IsEnabled = isBeingInVideo;
            mainWindow.buttonDownload.IsEnabled = isBeingInVideo;
            mainWindow.buttonTakePhoto.IsEnabled = isBeingInVideo;
        }

        /// <summary>
        /// Fires when page content enters or leaves HTML full screen. The window follows that state
        /// instead of toggling blindly.
        /// </summary>
        private void Webview_ContainsFullScreenElementChanged(object sender, MtrDev.WebView2.Wrapper.ContainsFullScreenElementChangedEventArgs e)
        {
            isInFullScreen = webview.ContainsFullScreenElement;
            toggleFullscreen();
        }

        /// <summary>
        /// Entering full screen saves the window geometry first, then hides the toolbar, hides the
        /// taskbar, removes the border, and covers the primary screen as a topmost window. The
        /// house ad is stopped there. Leaving full screen reverses each step from the saved values
        /// and restarts the ad, which startAd skips for Pro users.
        /// </summary>
        private void toggleFullscreen()
        {
            if (isInFullScreen)
            {
                previousWindowState = mainWindow.WindowState;
                previousWindowWidth = mainWindow.Width;
                previousWindowHeight = mainWindow.Height;
                previousWindowLeft = mainWindow.Left;
                previousWindowTop = mainWindow.Top;

                mainWindow.toolbarContainer.Visibility = Visibility.Collapsed;
                // The state goes to Normal before the border is removed and the window is
                // maximized again. The full-screen size is set after those changes.
                mainWindow.WindowState = WindowState.Normal;
                Taskbar.Hide();
                mainWindow.WindowStyle = WindowStyle.None;
                mainWindow.WindowState = WindowState.Maximized;
                mainWindow.ResizeMode = ResizeMode.NoResize;
                mainWindow.Width = SystemParameters.PrimaryScreenWidth;
                mainWindow.Height = SystemParameters.PrimaryScreenHeight;
                mainWindow.Topmost = true;
                mainWindow.Left = 0;
                mainWindow.Top = 0;

                stopAd();
            }
            else
            {
                Taskbar.Show();
                mainWindow.WindowStyle = WindowStyle.SingleBorderWindow;
                mainWindow.WindowState = previousWindowState;
                mainWindow.ResizeMode = ResizeMode.CanResize;
                mainWindow.Width = previousWindowWidth;
                mainWindow.Height = previousWindowHeight;
                mainWindow.Topmost = false;
                mainWindow.Left = previousWindowLeft;
                mainWindow.Top = previousWindowTop;

                mainWindow.toolbarContainer.Visibility = Visibility.Visible;

                startAd();
            }
        }

        private void ButtonForward_Click(object sender, RoutedEventArgs e)
        {
            if (webview.CanGoForward)
                webview.GoForward();
        }

        private void ButtonBack_Click(object sender, RoutedEventArgs e)
        {
            if (webview.CanGoBack)
                webview.GoBack();
        }

        private void ButtonRefresh_Click(object sender, RoutedEventArgs e)
        {
            webview.Reload();
        }

        private void ButtonHome_Click(object sender, RoutedEventArgs e)
        {
            webview.Url = "https://www.youtube.com";
        }

        /// <summary>
        /// Called on every document state change, so the back and forward buttons track the web
        /// view's history.
        /// </summary>
        private void setNavigationButtonEnable()
        {
            mainWindow.buttonBack.IsEnabled = webview.CanGoBack;
            mainWindow.buttonForward.IsEnabled = webview.CanGoForward;
        }

        private void trackURL(string url)
        {
        }

        /// <summary>
        /// A null URI is treated as not filtered rather than throwing.
        /// </summary>
        private bool IsFilteredUri(string uri)
        {
            if (uri == null) { return false; }
            foreach (string filter in FILTERS)
            {
                if (uri.Contains(filter))
                {
                    return true;
                }
            }

            return false;
        }

        private void Webview_NavigationStarting(object sender, MtrDev.WebView2.Wrapper.NavigationStartingEventArgs e)
        {
            if (IsFilteredUri(e.Uri))
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Each branch sets Handled, so a separate window is never opened. Filtered URIs are
        /// dropped, URIs with one fixed prefix go to Utils.openHtmlLink, and any other URI is
        /// loaded in this same web view.
        /// </summary>
        private void Webview_NewWindowRequested(object sender, MtrDev.WebView2.Wrapper.NewWindowRequestedEventArgs e)
        {
            if (IsFilteredUri(e.Uri))
            {
                e.Handled = true;
            }
            else if (e.Uri.StartsWith("https://vendor-site.example"))
            {
                Utils.openHtmlLink(e.Uri);
                e.Handled = true;
            }
            else
            {
                webview.Url = e.Uri;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs for every request that matches the filter added in Webview_NavigationCompleted. A
        /// blocked URI gets a 403 response with no content instead of reaching the network.
        /// </summary>
        private void Webview_WebResourceRequested(object sender, MtrDev.WebView2.Wrapper.WebResourceRequestedEventArgs e)
        {
            if (IsBlockUri(e.Request.Uri))
            {
                var response = webview.WebView2Environment.CreateWebResourceResponse(null, 403, "Blocked", "");
                e.SetResponse(response);
            }
        }

        /// <summary>
        /// Subframes get the same checks as resource requests: filtered URIs are cancelled first,
        /// then IsBlockUri is applied under the current options.
        /// </summary>
        private void Webview_FrameNavigationStarting(object sender, MtrDev.WebView2.Wrapper.NavigationStartingEventArgs e)
        {
            if (e.Uri == null) {
                return;
            }
            if (IsFilteredUri(e.Uri))
            {
                e.Cancel = true;
            }
            else if (IsBlockUri(e.Uri))
            {
                e.Cancel = true;
            }
            else
            {
                trackURL("Webview_FrameNavigationStarting: " + e.Uri);
            }
        }

        /// <summary>
        /// Adding the "*" filter for all resource contexts is what makes
        /// Webview_WebResourceRequested fire for every request. The banner script is re-run on each
        /// completed navigation, and loadHouseAd creates the banner only on the first call.
        /// </summary>
        private void Webview_NavigationCompleted(object sender, MtrDev.WebView2.Wrapper.NavigationCompletedEventArgs e)
        {
            trackURL("Webview_NavigationCompleted: " + webview.Source);
            Log.d("Navigation Completed");

            webview.AddWebResourceRequestedFilter("*", MtrDev.WebView2.Interop.WEBVIEW2_WEB_RESOURCE_CONTEXT.WEBVIEW2_WEB_RESOURCE_CONTEXT_ALL);

            blockBannerAds();

            loadHouseAd();
        }


        private void DownloadItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            setDownloadListEnable();
        }

        /// <summary>
        /// Enabled only when the shared download collection is non-empty. The collection's change
        /// event keeps this current.
        /// </summary>
        private void setDownloadListEnable()
        {
            mainWindow.popupDownloadList.IsEnabled = DownloadManager.instance.downloadItems.Count > 0;
        }

        /// <summary>
        /// Only the first newly selected item is used. A null or non-DownloadItem entry is ignored
        /// through the null-conditional call.
        /// </summary>
        private void ListDownloads_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0)
            {
                return;
            }
            (e.AddedItems[0] as DownloadItem)?.ShowDownloadedFiles();
        }

        private void ButtonDownload_Click(object sender, RoutedEventArgs e)
        {
            download();
        }

        /// <summary>
        /// The dialog receives the current page URL and is modal to the main window.
        /// </summary>
        private void download()
        {
            DownloadDialog downloadDialog = new DownloadDialog();
            downloadDialog.youtubeUri = webview.Url;
            downloadDialog.Owner = mainWindow;
            downloadDialog.ShowDialog();
        }

        /// <summary>
        /// Changes apply only when the dialog reports OK. The subtitles are then requested again,
        /// which clears the current ones and disables the speaker button until the new result
        /// arrives.
        /// </summary>
        private void MenuSpeechVoice_Click(object sender, RoutedEventArgs e)
        {
            SpeechVoiceDialog speechVoiceDialog = new SpeechVoiceDialog();
            speechVoiceDialog.ShowDialog();
            if (speechVoiceDialog.isOKPressed) {
                AppOptions.instance.speechVoice = speechVoiceDialog.selectedVoice;
                setSpeechVoiceMenu();
                SubSpeaker.instance.setSpeakerVoice();
                CheckSubtitlesAvailable();
            }
        }

        private void setSpeechVoiceMenu()
        {
            mainWindow.menuSpeechVoice.Header = "Speech Voice: " + AppOptions.instance.GetCurrentVoice().Name;            
        }

        /// <summary>
        /// The toggle state is stored first, because speakSubtitles reads it to decide whether
        /// speech stays on.
        /// </summary>
        private void ButtonSpeaker_Click(object sender, RoutedEventArgs e)
        {
            bool isChecked = mainWindow.buttonSpeaker.IsChecked == true;
            AppOptions.instance.isSubToSpeechEnabled = isChecked;
            speakSubtitles();
        }

        /// <summary>
        /// A plain substring test, so any URL containing the watch query marker counts as a video
        /// page, whatever its host.
        /// </summary>
        public bool IsAVideoLink(string link)
        {
            return link.Contains("/watch?v=");
        }

        /// <summary>
        /// Set in Webview_DocumentStateChanged and read by setVideoButtonsEnable to enable the
        /// video-only buttons.
        /// </summary>
        private bool isBeingInVideo;
        /// <summary>
        /// The processor for the current request. OnSubtitlesAvailable compares against its
        /// subtitles to drop results from earlier requests.
        /// </summary>
        private SubProcessor subProcessor;
        private Subtitles subtitles;
        /// <summary>
        /// Cached result of speakSubtitles. OnTimeChanged checks it on each time message.
        /// </summary>
        private bool shouldSpeakSubtitle;
        private long currentPlayerMilliseconds;
        /// <summary>
        /// The last item spoken. It stops the same subtitle from being spoken again on each
        /// timeupdate inside its time range.
        /// </summary>
        private SubItem currentSubItem;
        public ProgressInfo allDownloadProgressInfo = new ProgressInfo();

        /// <summary>
        /// Runs on every document state change, including repeats for the same page, so the
        /// navigation buttons and video buttons are refreshed each time.
        /// </summary>
        private void Webview_DocumentStateChanged(object sender, MtrDev.WebView2.Wrapper.DocumentStateChangedEventArgs e)
        {
            setNavigationButtonEnable();

            var url = webview.Url;
            if (url == null)
            {
                return;
            }

            // Player state is reset only when the URL really changes. DocumentStateChanged fires
            // several times for one page, and running onNewVideo each time would inject the
            // scripts and request subtitles again. isBeingInVideo is cleared only here too, so a
            // later event on the same URL keeps the video buttons as they are.
            if (!currentUrl.Equals(url))
            {
                isBeingInVideo = false;
                currentUrl = url;
                currentPlayerMilliseconds = 0;
                if (IsAVideoLink(currentUrl))
                {
                    isBeingInVideo = true;
                    onNewVideo(currentUrl);
                    slowPlayerController.processVideo();
                }
            }
            setVideoButtonsEnable();
        }

        /// <summary>
        /// Runs once per new video URL. It starts the subtitle request, the quality retry loop, and
        /// the player listener injection, in that order.
        /// </summary>
        private void onNewVideo(string currentUrl)
        {
            CheckSubtitlesAvailable();

            InjectAutoVideoQuality();

            injectVideoListeners();
        }

        /// <summary>
        /// Clearing subtitles and updating the icon first disables the speaker until a result comes
        /// in. A new SubProcessor replaces the old one, which is what lets OnSubtitlesAvailable
        /// recognise stale results.
        /// </summary>
        private void CheckSubtitlesAvailable()
        {
            subtitles = null;
            UpdateSpeakerIcon();
            subProcessor = new SubProcessor();
            subProcessor.GetSubtitlesAsync(currentUrl, this);
        }

        void OnSubtitlesAvailableListener.OnSubtitlesAvailable(Subtitles subtitles)
        {
            // A late result of an earlier request, for a video no longer shown, is dropped.
            if (subtitles != subProcessor.subtitles) return;
            this.subtitles = subtitles;
            // The icon update is posted to the window's dispatcher so it runs on the UI thread,
            // whatever thread delivers the callback.
            _ = mainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateSpeakerIcon();
            }));
            speakSubtitles();
        }

        /// <summary>
        /// Speech is allowed only when subtitles exist and the option is on. Otherwise any speech
        /// in progress is stopped at once.
        /// </summary>
        private void speakSubtitles()
        {
            shouldSpeakSubtitle = subtitles != null && AppOptions.instance.isSubToSpeechEnabled;
            if (!shouldSpeakSubtitle)
            {
                SubSpeaker.instance.Stop();
            }
        }

        private void UpdateSpeakerIcon()
        {
            if (subtitles != null)
            {
                mainWindow.buttonSpeaker.IsChecked = AppOptions.instance.isSubToSpeechEnabled;
                mainWindow.buttonSpeaker.IsEnabled = true;
            }
            else
            {
                mainWindow.buttonSpeaker.IsChecked = false;
                mainWindow.buttonSpeaker.IsEnabled = false;
            }
        }

        /// <summary>
        /// Handles the strings posted by injected scripts. A null message, the quality
        /// confirmation, and time messages each return early; time text that fails to parse is
        /// ignored.
        /// </summary>
        private void Webview_WebMessageRecieved(object sender, MtrDev.WebView2.Wrapper.WebMessageReceivedEventArgs e)
        {
            string msg = e.WebMessageAsString;
            if (msg == null)
            {
                return;
            }
            if (DID_SET_VIDEO_QUALITY.Equals(msg))
            {
                isSetVideoQuality = true;
                return;
            }
            if (msg.StartsWith(PLAYER_COMMAND_TIME_CHANGED)) {
                var timeString = msg.Substring(PLAYER_COMMAND_TIME_CHANGED.Length);
                double time = -1;
                // Invariant culture keeps "." as the decimal separator whatever the system locale.
                // The cast truncates: 3.9996 s becomes 3999 ms.
                if (double.TryParse(timeString, NumberStyles.Float, CultureInfo.InvariantCulture, out time)) {
                    OnTimeChanged((long)(time * 1000));
                }
                return;
            }
        }

        /// <summary>
        /// Stores the position, then speaks the subtitle covering that time if speech is on. A null
        /// item (a gap between subtitles) or the item just spoken returns without speaking, so each
        /// item is spoken once as playback enters it.
        /// </summary>
        private void OnTimeChanged(long time)
        {
            currentPlayerMilliseconds = time;
            if (shouldSpeakSubtitle && subtitles != null && AppOptions.instance.isSubToSpeechEnabled)
            {
                SubItem item = subtitles.getSubItem(time);
                if (item == null || item == currentSubItem) {
                    return;
                }
                currentSubItem = item;
                SubSpeaker.instance.Speak(currentSubItem);
            }
        }

        /// <summary>
        /// Stores the clicked item's Tag as the preferred quality, then re-checks the menu. The
        /// call chain re-applies the quality to the current page.
        /// </summary>
        private void MenuQuality_Click(object sender, RoutedEventArgs e)
        {
            string tag = (string)((MenuItem)sender).Tag;
            AppOptions.instance.preferredVideoQuality = tag;
            setSelectedQualityMenuItem();
        }

        /// <summary>
        /// Unchecks every item, then checks those whose Tag equals the stored preference. If no tag
        /// matches, all items stay unchecked.
        /// </summary>
        private void setSelectedQualityMenuItem()
        {
            foreach (MenuItem item in qualityMenuItems)
            {
                item.IsChecked = false;
                if (AppOptions.instance.preferredVideoQuality.Equals(item.Tag))
                {
                    item.IsChecked = true;
                }
            }
            InjectAutoVideoQuality();
        }

        /// <summary>
        /// Written by Webview_WebMessageRecieved and read by the background loop in
        /// InjectAutoVideoQuality.
        /// </summary>
        private bool isSetVideoQuality;

        /// <summary>
        /// Makes up to five attempts, one second apart, and stops early once the page confirms.
        /// Each attempt is posted to the UI thread because the web view is used from there. For
        /// example, if confirmation arrives after the second attempt, the loop breaks after the
        /// second one-second sleep. With no confirmation, it runs about five seconds.
        /// </summary>
        void InjectAutoVideoQuality()
        {
            isSetVideoQuality = false;
            Task t = new Task(() => {
                int count = 1;
                do
                {
                    mainWindow.Dispatcher.BeginInvoke(new Action(() => {
                        DoInjectAutoVideoQuality();
                    }));
                    Thread.Sleep(1000);
                    if (isSetVideoQuality)
                    {
                        break;
                    }
                    count++;
                } while (count <= 5);
            });
            t.Start();
        }

        void DoInjectAutoVideoQuality()
        {

            // The script opens the player settings, finds the quality entry, opens it, and clicks
            // the chosen item. It waits 300 ms after each click so the menu can render. If any
            // step fails, it clicks settings again and sends Escape to close the menu. The
            // preference is spliced into selectQuality as a string literal.
            string script = @"var qualities = ['4320', '2880', '2160', '1440', '1080', '720', '480', '360', '240', '144'];

                        function pressESC() {
                           var keyboardEvent = document.createEvent('KeyboardEvent');
                           var initMethod = typeof keyboardEvent.initKeyboardEvent !== 'undefined' ? 'initKeyboardEvent' : 'initKeyEvent';
                           keyboardEvent[initMethod]('keydown', true, true, window, false, false, false, false, 27, 0);
                           document.dispatchEvent(keyboardEvent);
                        }

                        function clickElement(el) {
                           if (el.fireEvent){
                               el.fireEvent('onclick');
                           } else { 
                               var evObj = document.createEvent('Events');
                               evObj.initEvent('click', true, false);
                               el.dispatchEvent(evObj);
                           }
                        }

                        function sleep(ms) {
                           return new Promise(resolve => setTimeout(resolve, ms));
                        }

                        function isQualityButtonMenu(labelText) {
                           for (let i = 0, len = qualities.length; i < len; i++) {
                               if (labelText.includes(qualities[i])) {return true;}
                           }
                           return false;
                        }

                        function getQualityLabel(qualityItem) {
                           var span = qualityItem.getElementsByTagName('span')[0];
                           if (span) {
                               var qualityText = span.textContent;
                               if (qualityText) {
                                   qualityText = qualityText.trim();
                                   var itemQuality = '';
                                   for (let j = 0; j < qualityText.length; j++) {
                                       if ( isNaN(String(qualityText.charAt(j)))) {
                                           break;
                                       }
                                       itemQuality = itemQuality + String(qualityText.charAt(j));
                                   }
                                   return itemQuality;
                               }
                           }
                           return '';
                        }

                        function selectQuality(qualityItems) {
                           var desiredQuality = '" + AppOptions.instance.preferredVideoQuality + @"'; 
                           var selectedElement = null;
                           if (desiredQuality === '-1') {
                               selectedElement = null;
                               for (let k = 0; k < qualityItems.length; k++) {
                                   var firstLabel = getQualityLabel(qualityItems[k]);
                                   if (qualities.includes(firstLabel)) {
                                       selectedElement = qualityItems[k]; break; 
                                   }
                               }
                           } else if (desiredQuality === '0') {
                               selectedElement = qualityItems[qualityItems.length - 1];
                           } else { 
                               for (let i = qualityItems.length - 1; i >= 0; i--) {
                                   var qualityItemLabel = getQualityLabel(qualityItems[i]);
                                   if (desiredQuality === qualityItemLabel) {
                                       selectedElement = qualityItems[i]; break;
                                   }
                               }
                           }
                           if (selectedElement === null || typeof(selectedElement) === 'undefined') {
                               selectedElement = qualityItems[qualityItems.length - 1];
                           }
                           selectedElement.onclick = function() {   
                               chrome.webview.postMessage('" + DID_SET_VIDEO_QUALITY + @"');
                           };
                           clickElement(selectedElement);
                           pressESC();
                        }

                        async function setVideoQuality(){
                           var controls = document.getElementsByClassName('ytp-right-controls')[0];
                           if (controls) {
                               var settingButton = controls.getElementsByClassName('ytp-settings-button')[0];
                               if (settingButton) {
                                   clickElement(settingButton);
                                   await sleep(300);
                                   var settingMenu = document.getElementsByClassName('ytp-popup ytp-settings-menu')[0];
                                   if (settingMenu){
                                       var qualityMenuButton = null;
                                       var spanItems = settingMenu.getElementsByTagName('span');
                                       if (spanItems) {
                                           for (let i = 0, len = spanItems.length; i < len; i++) {
                                               var spanText = spanItems[i].textContent;
                                               if (spanText && isQualityButtonMenu(spanText)) {
                                                   qualityMenuButton = spanItems[i].parentElement.parentElement.parentElement;
                                                   break;
                                               }
                                           }
                                       }
                                       if (qualityMenuButton) {
                                           clickElement(qualityMenuButton);
                                           await sleep(300);
                                           var qualityMenu = document.getElementsByClassName('ytp-popup ytp-settings-menu')[0];
                                           if (qualityMenu) {
                                               var qualityItemContainer = qualityMenu.getElementsByClassName('ytp-panel ytp-quality-menu ytp-panel-animate-forward')[0];
                                               if (qualityItemContainer) {
                                                   var qualityItems = qualityItemContainer.getElementsByClassName('ytp-menuitem');
                                                   if (qualityItems) {
                                                       selectQuality(qualityItems);
                                                       return;
                                                   }
                                               }
                                           }
                                       }
                                   }
                                   clickElement(settingButton);
                                   pressESC();
                               }
                           }
                        }

                        setVideoQuality();";
            try
            {
                // Script failures are swallowed so that one failed attempt does not end the retry
                // loop or reach the UI thread as an error.
                webview.ExecuteScript(script, null);
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// The three block toggles flip the option, refresh the check marks, and reload the page.
        /// Blocking is applied during requests and after navigation, so the change takes effect on
        /// the fresh load.
        /// </summary>
        private void MenuBlockAnnotations_Click(object sender, RoutedEventArgs e)
        {
            AppOptions.instance.isBlockAnnotation = !AppOptions.instance.isBlockAnnotation;
            initMenu();
            webview.Reload();
        }

        private void MenuBlockBannerAds_Click(object sender, RoutedEventArgs e)
        {
            AppOptions.instance.isBlockBannerAds = !AppOptions.instance.isBlockBannerAds;
            initMenu();
            webview.Reload();
        }

        private void MenuBlockVideoAds_Click(object sender, RoutedEventArgs e)
        {
            AppOptions.instance.isBlockVideoAds = !AppOptions.instance.isBlockVideoAds;            
            initMenu();
            webview.Reload();
        }

        /// <summary>
        /// Syncs the three check marks from AppOptions. It reads state only and attaches no
        /// handlers, so it is safe to call after every toggle.
        /// </summary>
        private void initMenu()
        {
            mainWindow.menuBlockVideoAds.IsChecked = AppOptions.instance.isBlockVideoAds;
            mainWindow.menuBlockBannerAds.IsChecked = AppOptions.instance.isBlockBannerAds;
            mainWindow.menuBlockAnnotations.IsChecked = AppOptions.instance.isBlockAnnotation;
        }

        private void pauseVideo()
        {
            webview.ExecuteScript(pauseVideoJS, null);
        }

        /// <summary>
        /// Errors are ignored. The script itself returns quietly if no video element exists yet.
        /// </summary>
        private void injectVideoListeners()
        {
            try
            {
                webview.ExecuteScript(videoEventsHandlerScript, null);
            }
            catch (Exception)
            {
                
            }
        }

        private bool IsVideoAdUri(string uri)
        {
            if (uri == null) {
                return false;
            }
            return VIDEO_AD_REGEX.IsMatch(uri);
        }

        private bool IsAnnotationUri(string uri)
        {
            if (uri == null) {
                return false;
            }
            foreach (string candidate in ANNOTATION_URLS) {
                if (uri.Contains(candidate)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each kind of URI is blocked only while its option is on. With both options off, nothing
        /// is blocked here, though FILTERS still applies elsewhere.
        /// </summary>
        private bool IsBlockUri(string uri)
        {
            if (AppOptions.instance.isBlockVideoAds && IsVideoAdUri(uri)) {
                return true;
            }
            if (AppOptions.instance.isBlockAnnotation && IsAnnotationUri(uri)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The style is injected only when the option is on. Turning the option off takes effect
        /// through the reload in MenuBlockBannerAds_Click.
        /// </summary>
        private void blockBannerAds()
        {
            if (AppOptions.instance.isBlockBannerAds)
            {
                webview.ExecuteScript(blockBannerAdsScript, null);
            }
        }

        /// <summary>
        /// Created once on the first completed navigation and reused after that. Until then,
        /// startAd and stopAd do nothing.
        /// </summary>
        private HtmlAdBanner htmlAdBanner;

        private void loadHouseAd()
        {
            if (htmlAdBanner == null)
            {
                htmlAdBanner = new HtmlAdBanner(webview);
                startAd();
            }
        }

        /// <summary>
        /// Both the null check and the Pro check must pass, so Pro users never see the house ad,
        /// even when leaving full screen.
        /// </summary>
        private void startAd()
        {
            if (htmlAdBanner != null && ! isPro)
            {
                htmlAdBanner.startAd();
            }
        }

        private void stopAd()
        {
            if (htmlAdBanner != null)
            {
                htmlAdBanner.stopAd();
            }
        }

        private void ButtonBuyProLicense_Click(object sender, RoutedEventArgs e)
        {
            NewLicenseDialog newLicenseDialog = new NewLicenseDialog();
            newLicenseDialog.Width = mainWindow.Width;
            newLicenseDialog.Height = mainWindow.Height;
            newLicenseDialog.Show();
        }

        /// <summary>
        /// A cancelled dialog leaves isPro unchanged. Otherwise isPro takes the dialog's result, so
        /// a failed activation sets it to false, and the license UI and ad are refreshed either
        /// way.
        /// </summary>
        private void ButtonActivate_Click(object sender, RoutedEventArgs e)
        {
            ActivationDialog activationDialog = new ActivationDialog();
            activationDialog.ShowDialog();
            if (activationDialog.canceled) {
                return;
            }
            isPro = activationDialog.success;
            if (activationDialog.success)
            {
                Utils.showSuccessBox("Activation Succeeded", "Congratulations, WeTube Pro has been activated successfully!");
            }
            else
            {
                Utils.showErrorBox("Activation Failed", "Invalid license key.");
            }
            toggleProVersion();            
        }

        private bool isPro;

        /// <summary>
        /// Receives the status found by LicenseManager's checking and applies it the same way a
        /// manual activation does.
        /// </summary>
        private void Current_LicenseStatusChangeListener(object sender, bool e)
        {
            isPro = e;
            toggleProVersion();
        }

        /// <summary>
        /// The activate, buy and forgot buttons and their separator are hidden together for Pro
        /// users and shown otherwise. The house ad is stopped or started to match.
        /// </summary>
        private void toggleProVersion()
        {
            Visibility visibility = isPro ? Visibility.Collapsed : Visibility.Visible;
            mainWindow.buttonActivate.Visibility= visibility;
            mainWindow.buttonBuyProLicense.Visibility= visibility;
            mainWindow.buttonForgotLicense.Visibility= visibility;

            mainWindow.separatorLicense.Visibility= visibility;

            if (isPro)
            {
                stopAd();
            }
            else
            {
                startAd();
            }
        }


        /// <summary>
        /// Shows the dialog's message as a success or error box. A cancelled dialog shows nothing.
        /// </summary>
        private void ButtonForgotLicense_Click(object sender, RoutedEventArgs e)
        {
            ForgotLicenseDialog forgotLicenseDialog = new ForgotLicenseDialog();
            forgotLicenseDialog.ShowDialog();
            if (forgotLicenseDialog.canceled) {
                return;
            }
            if (forgotLicenseDialog.success)
            {
                Utils.showSuccessBox("Forgot License Key", forgotLicenseDialog.message);
            }
            else
            {
                Utils.showErrorBox("Forgot License Key", forgotLicenseDialog.message);
            }
        }
    }
}
