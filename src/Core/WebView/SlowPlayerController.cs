/*
 * Drives the video in a WebView2 page by injecting JavaScript: toggles slow playback, steps back
 * and forth by one frame, and grabs the current frame. takeFramePhoto returns the frame as base64
 * JPEG together with the page or player title. savePhoto writes image bytes under a safe, unique
 * name in Downloads.
 */
using MtrDev.WebView2.Wpf;
using MtrDev.WebView2.Wrapper;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace WeTube.Core.WebView
{
    partial class SlowPlayerController
    {
        private WebView2Control webview;

        /// <summary>
        /// Sets the first video element to 0.1x speed. The script does nothing if the page has no
        /// video.
        /// </summary>
        private readonly string setPlaybackRateJs = @"
function setPlaybackRate() {
    var video = document.getElementsByTagName('video')[0];
    if (!video) {return;}
    video.playbackRate = 0.1;
}
setPlaybackRate();
";
        /// <summary>
        /// Draws the current video frame at its native size onto a canvas and encodes it as JPEG at
        /// quality 0.92. It then strips the data-URI prefix to leave only base64. It prefers the
        /// player's 'ytp-title' text over document.title and returns '' if there is no video.
        /// </summary>
        private readonly string captureFrameJS =
            @"
            function captureFrame() {
                var video = document.getElementsByTagName('video')[0];
                if (!video) {
                    return '';
                }
                
                format = 'jpeg';
                quality = 0.92;
                
                var canvas = document.createElement('CANVAS');

                canvas.width = video.videoWidth;
                canvas.height = video.videoHeight;

                canvas.getContext('2d').drawImage(video, 0, 0);

                var dataUri = canvas.toDataURL('image/' + format, quality);
                var b64 = dataUri.replace(/^data:image.+;base64,/, '');

                var title = document.title;
                var titleElement = document.getElementsByClassName('ytp-title')[0];
                if (titleElement) {
                    title = titleElement.innerText;
                }

                return {'title': title, 'data': b64};
            }
            captureFrame();
";

        /// <summary>
        /// Pauses the 'movie_player' element and seeks forward 1/25 s, which is one frame at 25
        /// fps. backFrameJS seeks by the same amount in reverse.
        /// </summary>
        private readonly string nextFrameJS = @"
function nextFrame() {
    var player = document.getElementById('movie_player');
    if (player) {
        player.pauseVideo();
        player.seekBy(1 * (1/25));
    }
}
nextFrame();
";

        private readonly string backFrameJS = @"
function backFrame() {
    var player = document.getElementById('movie_player');
    if (player) {
        player.pauseVideo();
        player.seekBy(-1 * (1/25));
    }
}
backFrame();
";

        public SlowPlayerController(WebView2Control webview)
        {
            this.webview = webview;
        }

        public void processVideo()
        {

        }

        public void toggleSlowMode()
        {
            // Pauses the video, then flips the rate: exactly 0.1 becomes 1, and any other rate
            // becomes 0.1. The string the script returns is only written to the debug log.
            var code = @"
//slow mode: one tenth of normal speed, as setPlaybackRate gives, or back to normal
    function toggleSlowMode() {
        var video = document.getElementsByTagName('video')[0];
        if (!video) {return 'No Your API';}
        video.pause();
        //video.seekToNextFrame();
        video.playbackRate = video.playbackRate == 0.1 ? 1 : 0.1;
        return 'I am sorry';
    }
    toggleSlowMode();
";
            webview.ExecuteScript(code, (ExecuteScriptCompletedEventArgs e) =>
            {
                Log.d(e.ResultAsJson);
            });
        }

        public void nextFrame()
        {
            webview.ExecuteScript(nextFrameJS);
        }

        public void backFrame()
        {
            webview.ExecuteScript(backFrameJS);
        }

        public void takeFramePhoto()
        {
            // The script's result is handed to processPhotoResult when execution completes, not
            // when this call returns.
            webview.ExecuteScript(captureFrameJS, (ExecuteScriptCompletedEventArgs e) =>
            {
                processPhotoResult(e);
            });
        }

        private string savePhoto(byte[] data, string title)
        {
            var path = FileUtils.getDownloadsFolder();
            var safe_name = FileUtils.toSafeFileName(title);
            // The name is made legal first and unique second, so a repeated title gives
            // "name(1).jpg" rather than overwriting the earlier file.
            var full_path = Path.Combine(path, safe_name + ".jpg");
            full_path = FileUtils.toUniqueFilePath(full_path);

            using (var fileStream = new FileStream(full_path, FileMode.Create))
            {
                fileStream.Write(data, 0, data.Length);
                fileStream.Flush();
            }

            return full_path;
        }
    }
}
