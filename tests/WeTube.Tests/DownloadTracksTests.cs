/*
 * Checks how MediaStreamsInfo splits a stream set into video, audio and muxed track lists, how
 * StreamInfoObject picks file extensions and descriptions, and how ProgressInfo adds up the
 * progress of its segments. The streams are built directly through the model constructors, so no
 * network call happens. The static fields are shared fixtures, and MakeInfo packs them into one
 * MediaStreamInfoSet with a chosen ValidUntil. The tests read the results back through rawInfo,
 * Bitrate, the description properties and the progress values.
 */
using System;
using System.Linq;
using WeTube.Core.Download;
using Xunit;
using YoutubeExplode.Models.MediaStreams;

namespace WeTube.Tests
{
    public class DownloadTracksTests
    {
        private static readonly VideoStreamInfo video1080 = new VideoStreamInfo(137, 5000, VideoEncoding.H264, new Resolution(1920, 1080));
        private static readonly VideoStreamInfo video720 = new VideoStreamInfo(136, 3000, VideoEncoding.H264, new Resolution(1280, 720));
        private static readonly VideoStreamInfo video720Vp9 = new VideoStreamInfo(247, 2900, VideoEncoding.Vp9, new Resolution(1280, 720));
        private static readonly AudioStreamInfo audioAac = new AudioStreamInfo(140, 700, AudioEncoding.Aac, 128000);
        private static readonly AudioStreamInfo audioOpus = new AudioStreamInfo(251, 800, AudioEncoding.Opus, 160000);
        // itag 22: 192 kbps, and the same picture as video720.
        private static readonly MuxedStreamInfo muxed720 = new MuxedStreamInfo(22, 4000, AudioEncoding.Aac, VideoEncoding.H264, new Resolution(1280, 720));
        // itag 59: 128 kbps AAC of the same size as audioAac.
        private static readonly MuxedStreamInfo muxed480 = new MuxedStreamInfo(59, 700, AudioEncoding.Aac, VideoEncoding.H264, new Resolution(854, 480));
        // An itag that the table does not know.
        private static readonly MuxedStreamInfo muxedUnknown = new MuxedStreamInfo(999, 100, AudioEncoding.Aac, VideoEncoding.Mp4V, new Resolution(176, 144));

        /// <summary>
        /// The lists go in out of order, with video720 ahead of video1080, so the orders asserted
        /// below must come from MediaStreamsInfo itself.
        /// </summary>
        private static MediaStreamsInfo MakeInfo(DateTimeOffset validUntil)
        {
            var set = new MediaStreamInfoSet(
                new[] { muxed720, muxed480, muxedUnknown },
                new[] { audioAac, audioOpus },
                new[] { video720, video1080, video720Vp9 },
                validUntil);
            return new MediaStreamsInfo("title", set);
        }

        [Fact]
        public void SortsTracksBestFirstAndKeepsMuxedOnlyWhereNoSeparateStreamIsEqual()
        {
            var info = MakeInfo(DateTimeOffset.Now.AddHours(1));

            // muxed720 is expected to drop out of the video tracks, because video720 and
            // video720Vp9 already give its 1280x720 picture. muxed480 and muxedUnknown stay after
            // the video-only streams, since no video-only stream is 854x480 or 176x144.
            Assert.Equal(new MediaStreamInfo[] { video1080, video720Vp9, video720, muxed480, muxedUnknown },
                info.videoStreams.Select(s => s.rawInfo));
            // The expected order is by bitrate: muxed720 at 192 kbps, audioOpus at 160000,
            // audioAac at 128000, then muxedUnknown. muxed480 drops out because its 128 kbps AAC
            // equals audioAac.
            Assert.Equal(new MediaStreamInfo[] { muxed720, audioOpus, audioAac, muxedUnknown },
                info.audioStreams.Select(s => s.rawInfo));
            // The muxed list keeps all three muxed streams, whether or not an equal separate
            // stream exists.
            Assert.Equal(new MediaStreamInfo[] { muxed720, muxed480, muxedUnknown },
                info.muxedStreams.Select(s => s.rawInfo));
            Assert.Equal(192000, info.audioStreams.First().Bitrate);
            // Itag 999 has no known bitrate, which reads as -1 and sorts last.
            Assert.Equal(-1, info.audioStreams.Last().Bitrate);
        }

        [Fact]
        public void MuxedStreamsAmongTheAudioTracksSortByTheirBitrate()
        {
            // itag 36 has no known bitrate and itag 17 has 24 kbps, though 36 has the larger picture.
            var muxed240 = new MuxedStreamInfo(36, 200, AudioEncoding.Aac, VideoEncoding.Mp4V, new Resolution(320, 240));
            var muxed144 = new MuxedStreamInfo(17, 100, AudioEncoding.Aac, VideoEncoding.Mp4V, new Resolution(176, 144));
            var set = new MediaStreamInfoSet(new[] { muxed720, muxed240, muxed144 }, new[] { audioAac },
                new VideoStreamInfo[0], DateTimeOffset.Now.AddHours(1));
            var info = new MediaStreamsInfo("title", set);

            // The expected bitrates are 192000, 128000, 24000, then -1 for itag 36, so the larger
            // 320x240 picture sorts after 176x144.
            Assert.Equal(new MediaStreamInfo[] { muxed720, audioAac, muxed144, muxed240 },
                info.audioStreams.Select(s => s.rawInfo));
            // The loop walks a copy made by ToList, so removing from audioStreams does not change
            // the sequence being enumerated. Each Remove must report true.
            Assert.All(info.audioStreams.ToList(), s => Assert.True(info.audioStreams.Remove(s)));
        }

        [Fact]
        public void IsExpiredFollowsValidUntil()
        {
            Assert.False(MakeInfo(DateTimeOffset.Now.AddHours(1)).IsExpired());
            // A ValidUntil one second in the past already counts as expired.
            Assert.True(MakeInfo(DateTimeOffset.Now.AddSeconds(-1)).IsExpired());
        }

        [Fact]
        public void FileExtensionsFollowTheCodecsAndMuxedStreamsTakeTheirVideos()
        {
            Assert.Equal("mp4", new StreamInfoObject(video1080).VideoFileExtension);
            Assert.Equal("webm", new StreamInfoObject(video720Vp9).VideoFileExtension);
            Assert.Equal("m4a", new StreamInfoObject(audioAac).AudioFileExtension);
            Assert.Equal("opus", new StreamInfoObject(audioOpus).AudioFileExtension);
            Assert.Equal("ogg", new StreamInfoObject(new AudioStreamInfo(171, 1, AudioEncoding.Vorbis, 128000)).AudioFileExtension);
            // This muxed VP8 and Vorbis stream gets webm even for its audio, where Vorbis alone
            // gives ogg, so the video codec decides.
            var webmMuxed = new MuxedStreamInfo(43, 1, AudioEncoding.Vorbis, VideoEncoding.Vp8, new Resolution(640, 360));
            Assert.Equal("webm", new StreamInfoObject(webmMuxed).AudioFileExtension);
        }

        [Fact]
        public void DescriptionsShowResolutionBitrateAndCodecOrTheNoneEntry()
        {
            Assert.Equal("1920x1080 - H264", new StreamInfoObject(video1080).VideoDescription);
            // A stream with no picture gets an empty video description, not the none entry.
            Assert.Equal("", new StreamInfoObject(audioOpus).VideoDescription);
            Assert.Equal("160kbps - OPUS", new StreamInfoObject(audioOpus).AudioDescription);
            // 160000 bits per second prints as 160kbps, but the -1 of an unknown bitrate prints
            // unchanged as -1kbps.
            Assert.Equal("-1kbps - AAC", new StreamInfoObject(muxedUnknown).AudioDescription);
            var none = new StreamInfoObject(null);
            Assert.True(none.IsNull);
            Assert.Equal("--- none ---", none.VideoDescription);
            Assert.Equal("--- none ---", none.AudioDescription);
        }

        [Fact]
        public void ProgressSumsItsSegmentsAndRemovingOneTakesBothDown()
        {
            var progress = new ProgressInfo();
            // AddSegment returns an id for later updates and removal, and each segment adds 1 to
            // Maximum.
            int audio = progress.AddSegment();
            int video = progress.AddSegment();
            Assert.Equal(2, progress.Maximum);

            progress.UpdateProgress(audio, 1);
            progress.UpdateProgress(video, 0.5);
            // Value is the sum over the segments, 1 + 0.5 = 1.5, and ValueString is 1.5 / 2, or 75
            // percent.
            Assert.Equal(1.5, progress.Value);
            // The expected text goes through the same N2 format, so the check holds whatever
            // decimal separator the current culture uses.
            Assert.Equal(string.Format("{0:N2}%", 75.0), progress.ValueString);

            // Removing the audio segment takes its 1 off Maximum and its 1 off Value, which leaves
            // 1 and 0.5.
            progress.RemoveSegment(audio);
            Assert.Equal(1, progress.Maximum);
            Assert.Equal(0.5, progress.Value);

            // A late report from a removed segment does not bring it back.
            progress.UpdateProgress(audio, 1);
            Assert.Equal(0.5, progress.Value);
        }
    }
}
