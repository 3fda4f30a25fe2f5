/*
 * Wraps one manifest stream so it can be ranked, deduplicated and described. CompareTo sorts best
 * first: video by height, width, then codec, and audio by bitrate, size, then codec; a stream
 * without raw info goes last. A muxed stream is both video and audio, so the plain comparison
 * ranks it by picture, while AudioComparer forces the audio branch. The getters read fields from
 * whichever concrete info type is held and fall back to fixed values for types that lack them.
 */
using YoutubeExplode.Models.MediaStreams;
using System;
using System.Collections.Generic;

namespace WeTube.Core.Download
{
    public class StreamInfoObject: IComparable<StreamInfoObject>, IEquatable<StreamInfoObject>
    {
        // media stream info
        public MediaStreamInfo rawInfo;

        public StreamInfoObject(MediaStreamInfo rawInfo)
        {
            this.rawInfo = rawInfo;
        }
        /// <summary>
        /// Orders the audio set, where a muxed stream goes by its audio, as the separate audio
        /// streams beside it do; by picture there, the order would not be transitive.
        /// </summary>
        public static readonly IComparer<StreamInfoObject> AudioComparer = Comparer<StreamInfoObject>.Create((a, b) => a.CompareTo(b, true));

        /// <summary>
        /// This is the default order, used by the video and muxed sets. A video-only and an
        /// audio-only stream reach neither branch and return 0, so such a pair ranks equal.
        /// </summary>
        public int CompareTo(StreamInfoObject that)
        {
            return CompareTo(that, false);
        }

        private int CompareTo(StreamInfoObject that, bool byAudio)
        {
            // A null rawInfo sorts after everything; two nulls give 1 either way.
            if (rawInfo == null) 
            { 
                return 1; 
            }
            if (that.rawInfo == null)
            {
                return -1;
            }

            // A muxed stream counts as both video and audio, so outside the audio set it
            // compares through the video branch first.
            if (!byAudio && IsVideo && that.IsVideo)
            {
                // higher goes first
                int c = that.Height.CompareTo(Height);
                // The reversed operands give descending order: with this at 1080 and that at 720,
                // 720.CompareTo(1080) is -1, so 1080 comes first. Width breaks a height tie, then
                // the encoding enum does.
                if(c == 0)
                {
                    c = that.Width.CompareTo(Width);
                    if (c == 0)
                    {
                        c = that.VCodec.CompareTo(VCodec);
                    }
                }
                return c;
            }

            if (IsAudio && that.IsAudio)
            {
                // higher goes first
                int c = that.Bitrate.CompareTo(Bitrate);
                if (c == 0)
                {
                    // Equal bitrates fall back to size, larger first, then to the audio encoding
                    // enum. A muxed stream with an unlisted itag has bitrate -1, so it ranks below
                    // every positive bitrate.
                    c = that.Size.CompareTo(Size);
                    if (c == 0)
                    {
                        c = that.ACodec.CompareTo(ACodec);
                    }
                }

                return c;
            }

            // should not be in here
            return 0; 
        }

        public bool IsVideo
        {
            get => !IsNull && (rawInfo is VideoStreamInfo || rawInfo is MuxedStreamInfo);
        }
        public bool IsAudio
        {
            get => !IsNull && (rawInfo is AudioStreamInfo || rawInfo is MuxedStreamInfo);
        }
        public bool IsMuxed
        {
            get => IsVideo && IsAudio;
        }

        public bool IsNull
        {
            get => (rawInfo == null);
        }
        /// <summary>
        /// Equality differs from ordering. The same rawInfo is always equal, and two videos match
        /// on height, width and codec. Two audio streams match on bitrate and codec, not size,
        /// unless both bitrates are -1. List.IndexOf in MediaStreamsInfo relies on this.
        /// </summary>
        private bool IsEqualTo(Object otherObject)
        {
            if (otherObject == null || !(otherObject is StreamInfoObject))
            {
                return false;
            }

            StreamInfoObject that = otherObject as StreamInfoObject;
            // reference
            if (rawInfo == that.rawInfo) { return true; }
            
            // if both videos
            if (IsVideo && that.IsVideo)
            {
                return (Height == that.Height && Width == that.Width && VCodec == that.VCodec);
            }
            
            // if both audios
            if (IsAudio && that.IsAudio)
            {
                if (Bitrate == -1 && that.Bitrate == -1)
                {
                    return rawInfo == that.rawInfo;
                }
                return (Bitrate == that.Bitrate && ACodec == that.ACodec);
            }
            
            return false;
        }
        public bool Equals(StreamInfoObject other)
        {
            return IsEqualTo(other);
        }

        public int Height
        {
            get {
                if (rawInfo is VideoStreamInfo) { return (rawInfo as VideoStreamInfo).Resolution.Height; }
                if (rawInfo is MuxedStreamInfo) { return (rawInfo as MuxedStreamInfo).Resolution.Height; }
                return -1;
            }
        }
        public int Width
        {
            get {
                if (rawInfo is VideoStreamInfo) { return (rawInfo as VideoStreamInfo).Resolution.Width; }
                if (rawInfo is MuxedStreamInfo) { return (rawInfo as MuxedStreamInfo).Resolution.Width; }
                return -1;
            }
        }
        public long Bitrate
        {
            get
            {
                if (rawInfo is AudioStreamInfo) { return (rawInfo as AudioStreamInfo).Bitrate; }
                // Muxed info takes its bitrate from the itag table: itag 22 gives 192000 and an
                // unlisted itag gives -1.
                if (rawInfo is MuxedStreamInfo) { return ITags.getAudioBitrate((rawInfo as MuxedStreamInfo).Itag); }

                return -1;
            }
        }
        public VideoEncoding VCodec
        {
            get 
            { 
                if(rawInfo is VideoStreamInfo) { return (rawInfo as VideoStreamInfo).VideoEncoding; }
                if (rawInfo is MuxedStreamInfo) { return (rawInfo as MuxedStreamInfo).VideoEncoding; }

                // Non-video streams report Vp9, so VideoFileExtension of an audio-only stream
                // gives webm.
                return VideoEncoding.Vp9;
            }
        }
        public AudioEncoding ACodec
        {
            get {
                if (rawInfo is AudioStreamInfo) { return (rawInfo as AudioStreamInfo).AudioEncoding; }
                if (rawInfo is MuxedStreamInfo) { return (rawInfo as MuxedStreamInfo).AudioEncoding; }
                
                // Non-audio streams report Vorbis, so AudioFileExtension of a video-only stream
                // gives ogg.
                return AudioEncoding.Vorbis;
            }
        }
        public long Size
        {
            // Unlike the other getters, this one checks neither type nor null, so it throws on a
            // null rawInfo; CompareTo reaches it only after its null checks.
            get { return rawInfo.Size; }
        }
        public string VideoDescription
        {
            get
            {
                if (IsNull) { return "--- none ---"; }
                if (IsVideo) { 
                    // Gives text such as 1280x720 - H264; a muxed stream is described by its
                    // picture too.
                    return Width.ToString() + "x" + Height.ToString() + " - " + VCodec.ToString().ToUpper(); 
                }
                return "";
            }
        }
        public string AudioDescription
        {
            get
            {
                if (IsNull) { return "--- none ---"; }
                if (IsAudio) { 
                    long abr = Bitrate;

                    // Only positive values are scaled, so 128000 becomes 128kbps while the -1 of
                    // an unknown bitrate shows as -1kbps.
                    if (abr > 0)
                    {
                        abr /= 1000;
                    }
                    return abr.ToString() + "kbps - " + ACodec.ToString().ToUpper(); 
                }
                return "";
            }
        }
        public string AudioFileExtension
        {
            get 
            {
                // A muxed stream takes its extension from its video codec, e.g. H264 gives mp4
                // whatever its audio is.
                if (IsMuxed) { return VideoFileExtension; }

                string ext = "";
                switch (ACodec)
                {
                    case AudioEncoding.Aac:
                        ext = "m4a"; break;
                    case AudioEncoding.Opus:
                        ext = "opus"; break;
                    case AudioEncoding.Vorbis:
                        ext = "ogg"; break;
                    // Any other audio encoding yields an empty extension.
                    default: break;
                }

                return ext;
            }
        }

        public string VideoFileExtension
        {
            get
            {
                string ext = "";
                switch (VCodec)
                {
                    case VideoEncoding.Mp4V:
                    case VideoEncoding.H263:
                    case VideoEncoding.H264:
                        ext = "mp4"; break;
                    case VideoEncoding.Vp8:
                    case VideoEncoding.Vp9:
                    case VideoEncoding.Av1:
                        ext = "webm"; break;
                    default: break;
                }

                return ext;
            }
        }
    }
}
