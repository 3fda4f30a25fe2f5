// Stand-in for the YoutubeExplode 4.x client that the download code was written against: each call
// is handed on to YoutubeExplode 6.6.2, and its answers are turned into the 4.x models.
extern alias YoutubeExplodeV6;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using YoutubeExplode.Models;
using YoutubeExplode.Models.MediaStreams;
using V6 = YoutubeExplodeV6::YoutubeExplode;

namespace YoutubeExplode
{
    public class YoutubeClient
    {
        private readonly V6.YoutubeClient client = new V6.YoutubeClient();

        /// <summary>
        /// Throws ArgumentException when the link holds no video id.
        /// </summary>
        public static string ParseVideoId(string videoUrl)
        {
            // The ParseVideoId of YoutubeExplode 4.x throws FormatException for a link with no id.
            // This one lets the ArgumentException from 6.6.2 through.
            return V6.Videos.VideoId.Parse(videoUrl).Value;
        }

        public async Task<Video> GetVideoAsync(string videoId)
        {
            var video = await client.Videos.GetAsync(videoId);
            return new Video(video.Title);
        }

        /// <summary>
        /// Itag and expiry come from the stream URLs; a stream whose codec has no 4.x encoding is
        /// left out.
        /// </summary>
        public async Task<MediaStreamInfoSet> GetVideoMediaStreamInfosAsync(string videoId)
        {
            var manifest = await client.Videos.Streams.GetManifestAsync(videoId);
            var muxed = new List<MuxedStreamInfo>();
            var audio = new List<AudioStreamInfo>();
            var video = new List<VideoStreamInfo>();
            var validUntil = DateTimeOffset.MaxValue;
            foreach (var stream in manifest.Streams)
            {
                var query = HttpUtility.ParseQueryString(new Uri(stream.Url).Query);
                int.TryParse(query["itag"], out int itag);
                if (long.TryParse(query["expire"], out long expire) && DateTimeOffset.FromUnixTimeSeconds(expire) < validUntil)
                {
                    validUntil = DateTimeOffset.FromUnixTimeSeconds(expire);
                }
                var videoEncoding = (stream as V6.Videos.Streams.IVideoStreamInfo)?.VideoCodec is string vc ? ToVideoEncoding(vc) : null;
                var audioEncoding = (stream as V6.Videos.Streams.IAudioStreamInfo)?.AudioCodec is string ac ? ToAudioEncoding(ac) : null;
                var resolution = stream is V6.Videos.Streams.IVideoStreamInfo v
                    ? new Resolution(v.VideoResolution.Width, v.VideoResolution.Height)
                    : default(Resolution);
                long size = stream.Size.Bytes;
                if (stream is V6.Videos.Streams.MuxedStreamInfo && videoEncoding != null && audioEncoding != null)
                {
                    muxed.Add(new MuxedStreamInfo(itag, size, audioEncoding.Value, videoEncoding.Value, resolution) { Source = stream });
                }
                else if (stream is V6.Videos.Streams.VideoOnlyStreamInfo && videoEncoding != null)
                {
                    video.Add(new VideoStreamInfo(itag, size, videoEncoding.Value, resolution) { Source = stream });
                }
                else if (stream is V6.Videos.Streams.AudioOnlyStreamInfo && audioEncoding != null)
                {
                    audio.Add(new AudioStreamInfo(itag, size, audioEncoding.Value, stream.Bitrate.BitsPerSecond) { Source = stream });
                }
            }
            return new MediaStreamInfoSet(muxed, audio, video, validUntil);
        }

        public async Task DownloadMediaStreamAsync(MediaStreamInfo info, string filePath, IProgress<double> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Only infos filled by GetVideoMediaStreamInfosAsync have a Source, unlike 4.x, where
            // the info's own Url was enough to download from.
            await client.Videos.Streams.DownloadAsync(info.Source, filePath, progress, cancellationToken);
        }

        private static VideoEncoding? ToVideoEncoding(string codec)
        {
            codec = codec.ToLowerInvariant();
            if (codec.StartsWith("avc1")) return VideoEncoding.H264;
            if (codec.StartsWith("vp9") || codec.StartsWith("vp09")) return VideoEncoding.Vp9;
            if (codec.StartsWith("vp8")) return VideoEncoding.Vp8;
            if (codec.StartsWith("av01")) return VideoEncoding.Av1;
            if (codec.StartsWith("mp4v")) return VideoEncoding.Mp4V;
            return null;
        }

        private static AudioEncoding? ToAudioEncoding(string codec)
        {
            codec = codec.ToLowerInvariant();
            if (codec.StartsWith("mp4a")) return AudioEncoding.Aac;
            if (codec.StartsWith("opus")) return AudioEncoding.Opus;
            if (codec.StartsWith("vorbis")) return AudioEncoding.Vorbis;
            return null;
        }
    }
}

namespace YoutubeExplode.Models
{
    /// <summary>
    /// The Video of YoutubeExplode 4.x also has Id, Author, Duration, Description and more. This
    /// one carries only Title.
    /// </summary>
    public class Video
    {
        public Video(string title)
        {
            Title = title;
        }

        public string Title { get; }
    }
}
