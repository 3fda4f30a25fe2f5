/*
 * A single shared manager holds the recent downloads, newest first, and stores them as JSON in the
 * `downloadItems` option. `startDownload` builds an item from the chosen streams, trims the list,
 * inserts the item, saves and starts it. The list is saved again whenever an item finishes. `Load`
 * runs once, when the instance is created, and turns items that were still running into errors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization.Json;
using YoutubeExplode.Models;
using YoutubeExplode.Models.MediaStreams;
using Newtonsoft.Json;
using YoutubeExplode;

namespace WeTube.Core.Download
{
    public class DownloadManager
    {
        /// <summary>
        /// New entries remove the last, and therefore oldest, items until fewer than this many
        /// remain, so the list never holds more than 20.
        /// </summary>
        private static readonly int MAX_ITEMS = 20;

        public ObservableCollection<DownloadItem> downloadItems;

        /// <summary>
        /// Created on first use of the class, and the constructor loads the saved list.
        /// </summary>
        public static DownloadManager instance = new DownloadManager();
        /// <summary>
        /// Every item downloads through this one client.
        /// </summary>
        public static YoutubeClient youtubeClient = new YoutubeClient();

        private DownloadManager()
        {
            downloadItems = new ObservableCollection<DownloadItem>();
            Load();
        }

        public DownloadItem startDownload(MediaStreamsInfo mediaStreamInfo, string videoUrl, string title, StreamInfoObject videoStream, StreamInfoObject audioStream, ProgressInfo allProgressInfo)
        {

            DownloadItem item = new DownloadItem();
            item.mediaStreamInfo = mediaStreamInfo;
            item.videoUrl = videoUrl;
            item.title = title;
            item.videoStream = videoStream;
            item.audioStream = audioStream;
            // The video and audio properties are copied into stored fields so that a reloaded item
            // can match its streams again.
            if (videoStream != null)
            {
                item.width = videoStream.Width;
                item.height = videoStream.Height;
                item.vcodec = videoStream.VCodec;
            }

            if (audioStream != null)
            {
                item.acodec = audioStream.ACodec;
                item.bitrate = audioStream.Bitrate;
            }

            item.startTime = DateTime.Now;
            if (videoStream != null)
            {
                item.width = videoStream.Width;
                item.height = videoStream.Height;
            }


            // Items are inserted at the front, so the last entry is the oldest. Example: with 20
            // items, one is removed and the list has 20 again after the insert.
            while (downloadItems.Count >= MAX_ITEMS)
            {
                downloadItems.Remove(downloadItems.Last());
            }

            downloadItems.Insert(0, item);
            // The list is saved before the work starts, so the item is stored as Init. If the app
            // exits mid-download, `Load` marks it as an error.
            Save();

            // The handler is attached before `Start`, so a fast finish still triggers a save.
            item.OnFinished += DownloadItem_OnFinished;
            item.Start();
            return item;
        }

        private void DownloadItem_OnFinished(object sender, EventArgs e)
        {
            Save();
        }


        public void Save()
        {
            try
            {
                string json = null;
                // An empty list is stored as an empty string, and `Load` treats that as nothing to
                // load.
                if (downloadItems.Count > 0)
                {
                    json = JsonConvert.SerializeObject(downloadItems);
                }

                if (json == null)
                    json = "";
                AppOptions.instance.downloadItems = json;
            }
            catch
            {
                // ignored
            }
        }

        public void Load()
        {
            try
            {
                string json = AppOptions.instance.downloadItems;
                if (json == null || json.Length == 0) return;
                DownloadItem[] items = JsonConvert.DeserializeObject<DownloadItem[]>(json);
                downloadItems.Clear();
                foreach (var item in items)
                {
                    // check status
                    var status = item.Status;
                    // Items that were in progress when the list was saved cannot resume, so they
                    // become Error, which offers Restart on the item button.
                    if (status == DownloadItem.DownloadStatus.Init || status == DownloadItem.DownloadStatus.Downloading || status == DownloadItem.DownloadStatus.Processing)
                    {
                        item.Status = DownloadItem.DownloadStatus.Error;
                    }
                    downloadItems.Add(item);
                }
            }catch(Exception e)
            {
                Log.e("Error while loading download items: " + e.Message);
            }
        }
    }
}
