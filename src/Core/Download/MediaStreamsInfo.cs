/*
 * Fetches a video's title and stream manifest by URL on a worker task, then sorts the manifest's
 * streams into three ranked, deduplicated sets. downloadMediaStreamsInfo resolves the ID and
 * fetches the metadata and the manifest, then builds the object. Its constructor calls
 * filterStreams, which walks the video, audio and muxed lists in that order. Muxed streams land in
 * every set, so the top of videoStreams or audioStreams may be a muxed stream. IsExpired tells
 * whether the manifest's validity time has passed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WeTube.Core.Download;
using YoutubeExplode;
using YoutubeExplode.Models;
using YoutubeExplode.Models.MediaStreams;

namespace WeTube.Core.Download
{
    public class MediaStreamsInfo
    {
        public string title;
        public string videoId;
        public MediaStreamInfoSet originMediaStreamsInfo;

        /// <summary>
        /// Every failure ends in a null result: a null video or manifest returns null directly, and
        /// any exception is swallowed while info is still null. The id is set after construction,
        /// so it is null while filterStreams runs.
        /// </summary>
        public static Task<MediaStreamsInfo> downloadMediaStreamsInfo(string uri)
        {
            return Task.Run(async () =>
            {
                MediaStreamsInfo info = null;

                try
                {
                    // 1. Get video ID from URL
                    string id = YoutubeClient.ParseVideoId(uri);

                    // 2. Get video metadata
                    var video = await DownloadManager.youtubeClient.GetVideoAsync(id);

                    // 3. Get stream info
                    var manifest = await DownloadManager.youtubeClient.GetVideoMediaStreamInfosAsync(id);
                    if (video == null || manifest == null)
                    {
                        return null;
                    }

                    info = new MediaStreamsInfo(video.Title, manifest);
                    info.videoId = id;
                }
                catch (System.Exception)
                {

                }

                return info;
            });
        }

        // organized media streams
        public SortedSet<StreamInfoObject> videoStreams = new SortedSet<StreamInfoObject>();
        /// <summary>
        /// Sorted best first by StreamInfoObject.AudioComparer; muxed streams are added here too.
        /// </summary>
        public SortedSet<StreamInfoObject> audioStreams = new SortedSet<StreamInfoObject>(StreamInfoObject.AudioComparer);
        /// <summary>
        /// Holds only muxed streams in the default (picture) order. They are added with plain Add,
        /// so a muxed stream that ranks equal to an earlier one is dropped.
        /// </summary>
        public SortedSet<StreamInfoObject> muxedStreams = new SortedSet<StreamInfoObject>();
        public MediaStreamsInfo(string title, MediaStreamInfoSet mediaStreamInfoSet)
        {
            this.title = title;
            this.originMediaStreamsInfo = mediaStreamInfoSet;
            filterStreams();
        }

        // add without repetition
        private void addStream(StreamInfoObject stream, SortedSet<StreamInfoObject> toSet)
        {
            // Contains goes by the set's comparer, not Equals, so a stream that ranks equal to a
            // stored one (same height, width and codec in the video set) counts as a duplicate.
            if (!toSet.Contains(stream))
            {
                toSet.Add(stream);
            }
            else
            {
                // The stored duplicate is found by copying the set to a list and calling IndexOf,
                // which goes by Equals rather than the comparer. Only a muxed stored stream is
                // replaced, so a separate stream already held is never displaced by a muxed one.
                List<StreamInfoObject> strs = toSet.ToList();

                int idx = strs.IndexOf(stream);
                if (idx > 0) // stream element found
                {
                    StreamInfoObject organized = strs[idx];

                    // if the existing one is muxed, replace it
                    if (organized.IsMuxed)
                    {
                        toSet.Remove(organized);
                        toSet.Add(stream);
                    }
                }
            }
        }

        public bool IsExpired()
        {
            // no info and considered as expired
            if (originMediaStreamsInfo == null)
            {
                return true;
            }
            // Expired once the manifest's ValidUntil is strictly earlier than now, with both taken
            // as Unix milliseconds.
            return originMediaStreamsInfo.ValidUntil.ToUnixTimeMilliseconds() < System.DateTimeOffset.Now.ToUnixTimeMilliseconds();
        }

        private bool isVideoCodecSupported(VideoEncoding codec)
        {
            switch(codec)
            {
                case VideoEncoding.H264:
                    return true;
                default:
                    return false;
            }
        }
        private void filterStreams()
        {
            // 1. Separate videos
            foreach (var videoStInfo in originMediaStreamsInfo.Video)
            {
                StreamInfoObject streamInfo = new StreamInfoObject(videoStInfo);
                addStream(streamInfo, videoStreams);
            }

            // 2. Separate audios
            foreach (var audioStInfo in originMediaStreamsInfo.Audio)
            {
                StreamInfoObject streamInfo = new StreamInfoObject(audioStInfo);
                addStream(streamInfo, audioStreams);
            }

            // 3. set muxed Streams
            foreach(var muxedStInfo in originMediaStreamsInfo.Muxed)
            {
                StreamInfoObject streamInfo = new StreamInfoObject(muxedStInfo);
                // The same object goes into both sets, and each set orders it by its own comparer:
                // by picture in videoStreams and by AudioComparer in audioStreams.
                addStream(streamInfo, videoStreams);
                addStream(streamInfo, audioStreams);

                muxedStreams.Add(streamInfo);
            }
        }
    }
}
