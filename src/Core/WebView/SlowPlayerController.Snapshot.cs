using System;
using MtrDev.WebView2.Wrapper;
using Newtonsoft.Json.Linq;
using Notifications.Wpf;

namespace WeTube.Core.WebView
{
    partial class SlowPlayerController
    {
        /// <summary>
        /// The capture script gives '' when the page has no video, and nothing is saved then;
        /// otherwise {title, data} with the frame as base64 JPEG.
        /// </summary>
        private void processPhotoResult(ExecuteScriptCompletedEventArgs e)
        {
            var photo = JToken.Parse(e.ResultAsJson) as JObject;
            if (photo == null)
            {
                return;
            }
            var path = savePhoto(Convert.FromBase64String((string)photo["data"]), (string)photo["title"]);
            new NotificationManager().Show(new NotificationContent { Title = "Snapshot saved", Message = path },
                onClick: () => FileUtils.showFileInFolder(path));
        }
    }
}
