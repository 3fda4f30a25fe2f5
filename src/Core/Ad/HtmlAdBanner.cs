/*
 * Shows a fixed 728x90 banner iframe along the bottom of the page in a WebView2 control by running
 * JavaScript, and appends a 90px spacer div inside the page's ytd-app element so page content can
 * scroll clear of the banner. startAd injects the spacer and the banner, then starts a 60-second
 * DispatcherTimer whose ticks remove and re-add both elements to refresh the banner. stopAd stops
 * and drops the timer, then removes both elements. The isRunning flag, shared by these methods and
 * the tick handler, makes repeated start or stop calls no-ops.
 */
using MtrDev.WebView2.Wpf;
using System;
using System.Windows.Threading;

namespace WeTube.Core.Ad
{
    class HtmlAdBanner
    {
        private WebView2Control webview;

        /// <summary>
        /// The banner iframe's id, written into the add and remove scripts.
        /// </summary>
        private const string bannerAdId = "a3ffe31d";
        private const string adSpaceId = "weSpaceElement";

        /// <summary>
        /// Set by startAd and cleared by stopAd; the tick handler checks it so a tick arriving
        /// after stopAd changes nothing.
        /// </summary>
        private bool isRunning;

        /// <summary>
        /// Holds a timer only between startAd and stopAd; stopAd sets it to null so the next
        /// startAd builds a fresh timer with one Tick handler.
        /// </summary>
        private DispatcherTimer autoRefreshTimer;

        public HtmlAdBanner(WebView2Control webview)
        {
            this.webview = webview;
        }

        private void addAdBanner()
        {
            // The script returns early when an element with the banner id already exists, so
            // running it twice still leaves a single banner.
            string script = @"
function addAdBanner() {
    const wtAdBannerId = '" + bannerAdId + @"';    
    if (document.getElementById(wtAdBannerId)) { return;}
   
    var wtBanner = document.createElement('iframe');
    wtBanner.setAttribute('id', wtAdBannerId);
    wtBanner.setAttribute('style', 'left:0; right:0; bottom:0; position:fixed; width:728px; height:90px; margin:auto;');
    wtBanner.setAttribute('width', 728);
    wtBanner.setAttribute('height', 90);
    wtBanner.setAttribute('src', 'https://adserver.example/ads/www/delivery/afr.php?zoneid=1');
    wtBanner.setAttribute('frameborder', 0);
    wtBanner.setAttribute('scrolling', 'no');
    wtBanner.setAttribute('allow', 'autoplay');
    wtBanner.setAttribute('name', 'wtAdBannerId');

    document.getElementsByTagName('body')[0].appendChild(wtBanner);
}
addAdBanner();
";
            webview.ExecuteScript(script, null);
        }


        /// <summary>
        /// The callback runs once the removal script finishes, which lets a caller re-add the
        /// banner only after the old one is gone.
        /// </summary>
        private void removeAdBanner(Action<MtrDev.WebView2.Wrapper.ExecuteScriptCompletedEventArgs> callback)
        {
            string script = @"
function removeAdBanner() {
    const wtAdBannerId = '" + bannerAdId + @"';    
    var bannerAd = document.getElementById(wtAdBannerId);
    if (!bannerAd) { return;}   
    bannerAd.remove();
}
removeAdBanner();
";
            webview.ExecuteScript(script, callback);
        }


        private void addSpaceForAd()
        {
            // Doubled braces are literal braces in the interpolated string. The spacer is skipped
            // if it already exists or if the page has no ytd-app element yet.
            string script = $@"
                        function extendBottomSpace(){{
                            if (document.getElementById('{adSpaceId}')) {{return;}}
                            var elem = document.getElementsByTagName('ytd-app')[0];
                            if (!elem) {{return;}}
                            var subElem = document.createElement('div');
                            subElem.setAttribute('id','{adSpaceId}');
                            subElem.setAttribute('style', 'height: 90px;');
                            elem.appendChild(subElem);
                           return;
                        }}
                        extendBottomSpace();";
            webview.ExecuteScript(script, null);
        }


        private void removeSpaceForAd(Action<MtrDev.WebView2.Wrapper.ExecuteScriptCompletedEventArgs> callback)
        {
            string script = $@"
                        function removeBottomSpace(){{
                            var space = document.getElementById('{adSpaceId}');
                            if (!space) {{return;}}
                            space.remove();
                           return;
                        }}
                        removeBottomSpace();";
            webview.ExecuteScript(script, callback);
        }

        public bool isAdRunning
        {
            get
            {
                return isRunning;
            }
        }

        public void startAd()
        {
            // Returning here keeps a second call from creating another timer and injecting
            // duplicates.
            if (isRunning) { return; }
            isRunning = true;

            addSpaceForAd();
            addAdBanner();

            startAutoRefresh();
        }


        public void stopAd()
        {
            // Calling stopAd while not running does nothing.
            if (!isRunning) { return; }

            if (autoRefreshTimer != null)
            {
                autoRefreshTimer.IsEnabled = false;
                autoRefreshTimer.Stop();
                autoRefreshTimer = null;
            }
     
            isRunning = false;

            removeAdBanner(null);
            removeSpaceForAd(null);

        }

        private void startAutoRefresh()
        {
            autoRefreshTimer = new DispatcherTimer();
            autoRefreshTimer.Tick += new EventHandler(AutoRefreshTimer_Tick);
            autoRefreshTimer.Interval = new TimeSpan(0, 0, 60); // refresh rate: 60 secs
            autoRefreshTimer.Start();
        }

        private void AutoRefreshTimer_Tick(object sender, EventArgs e)
        {         
            if (isRunning)
            {
                // Re-adding inside the completion callback makes the add run after the removal;
                // adding first would hit the existence check and keep the old iframe.
                removeAdBanner((result) =>
                {
                    addAdBanner();
                });

                // The spacer follows the same remove-then-add order, independent of the banner's
                // callback.
                removeSpaceForAd((result) =>
                {
                    addSpaceForAd();
                });
            }
        }
    }
}
