// Stand-in for the YoutubeExplode 4.x stream models that the download code was written against;
// the client in YoutubeClient.cs fills them from YoutubeExplode 6.6.2's stream manifest.
extern alias YoutubeExplodeV6;
using System;
using System.Collections.Generic;
using IStreamInfoV6 = YoutubeExplodeV6::YoutubeExplode.Videos.Streams.IStreamInfo;

namespace YoutubeExplode.Models.MediaStreams
{
    public enum VideoEncoding
    {
        Mp4V,
        H263,
        H264,
        Vp8,
        Vp9,
        Av1
    }

    public enum AudioEncoding
    {
        Aac,
        Vorbis,
        Opus
    }

    public struct Resolution
    {
        public Resolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }
    }

    /// <summary>
    /// The MediaStreamInfo of YoutubeExplode 4.x also carries the stream's Url and Container. This
    /// one holds only Itag and Size, and the download uses Source in place of a Url.
    /// </summary>
    public abstract class MediaStreamInfo
    {
        protected MediaStreamInfo(int itag, long size)
        {
            Itag = itag;
            Size = size;
        }

        public int Itag { get; }

        public long Size { get; }

        /// <summary>
        /// The 6.6.2 stream this one was made from; the download hands it on.
        /// </summary>
        internal IStreamInfoV6 Source { get; set; }
    }

    public class VideoStreamInfo : MediaStreamInfo
    {
        public VideoStreamInfo(int itag, long size, VideoEncoding videoEncoding, Resolution resolution) : base(itag, size)
        {
            VideoEncoding = videoEncoding;
            Resolution = resolution;
        }

        public VideoEncoding VideoEncoding { get; }

        public Resolution Resolution { get; }
    }

    public class AudioStreamInfo : MediaStreamInfo
    {
        /// <param name="bitrate">In bits per second.</param>
        public AudioStreamInfo(int itag, long size, AudioEncoding audioEncoding, long bitrate) : base(itag, size)
        {
            AudioEncoding = audioEncoding;
            Bitrate = bitrate;
        }

        public AudioEncoding AudioEncoding { get; }

        public long Bitrate { get; }
    }

    public class MuxedStreamInfo : MediaStreamInfo
    {
        public MuxedStreamInfo(int itag, long size, AudioEncoding audioEncoding, VideoEncoding videoEncoding, Resolution resolution) : base(itag, size)
        {
            AudioEncoding = audioEncoding;
            VideoEncoding = videoEncoding;
            Resolution = resolution;
        }

        public AudioEncoding AudioEncoding { get; }

        public VideoEncoding VideoEncoding { get; }

        public Resolution Resolution { get; }
    }

    /// <summary>
    /// The 4.x MediaStreamInfoSet also gives an HLS live stream URL. This one has only the three
    /// lists and ValidUntil.
    /// </summary>
    public class MediaStreamInfoSet
    {
        public MediaStreamInfoSet(IReadOnlyList<MuxedStreamInfo> muxed, IReadOnlyList<AudioStreamInfo> audio, IReadOnlyList<VideoStreamInfo> video, DateTimeOffset validUntil)
        {
            Muxed = muxed;
            Audio = audio;
            Video = video;
            ValidUntil = validUntil;
        }

        public IReadOnlyList<MuxedStreamInfo> Muxed { get; }

        public IReadOnlyList<AudioStreamInfo> Audio { get; }

        public IReadOnlyList<VideoStreamInfo> Video { get; }

        public DateTimeOffset ValidUntil { get; }
    }
}
