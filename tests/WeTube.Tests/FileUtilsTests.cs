/*
 * Exercises FileUtils against real ffmpeg runs in a temporary directory created for each
 * test-class instance. Test media are generated with ffmpeg's lavfi sources. execPluginBackground
 * is expected to merge a video file and an audio file while reporting progress between 0 and 1, to
 * return false when an input is missing, and to throw when handed an already-cancelled token. The
 * tests also check that unsafe file names are sanitised and that taken paths get a number. ffmpeg
 * must be reachable on the PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using WeTube.Core;
using Xunit;

namespace WeTube.Tests
{
    public class FileUtilsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own Guid-named folder
        /// and no test sees another's files.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            // The recursive delete removes the generated media and outputs along with the folder.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The lock lets Report be called from a thread other than the test's while the list is
        /// being written.
        /// </summary>
        private class ProgressRecorder : IProgress<double>
        {
            public readonly List<double> values = new List<double>();

            public void Report(double value)
            {
                lock (values) values.Add(value);
            }
        }

        private string MakeMedia(string name, string ffmpegInput)
        {
            var path = Path.Combine(dir, name);
            // -y overwrites an existing file and -v error limits ffmpeg's output to errors; the
            // target path is appended quoted as the last argument.
            using (var process = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + ffmpegInput + " \"" + path + "\"") { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
            return path;
        }

        /// <summary>
        /// The arguments DownloadItem.combineFiles builds for a separate video and audio stream.
        /// </summary>
        private static string CombineArgs(string videoFile, string audioFile, string outputFile)
        {
            // -c copy merges the streams without re-encoding, taking the first video stream of the
            // first input and the first audio stream of the second.
            return "-i \"" + videoFile + "\" -i \"" + audioFile + "\" -c copy -y -map 0:v:0 -map 1:a:0 \"" + outputFile + "\" ";
        }

        [Fact]
        public void CombinesVideoAndAudioWithFfmpegAndReportsProgress()
        {
            var video = MakeMedia("video.mp4", "-f lavfi -i testsrc=duration=2:size=160x120:rate=10 -c:v mpeg4");
            var audio = MakeMedia("audio.m4a", "-f lavfi -i sine=duration=2 -c:a aac");
            var output = Path.Combine(dir, "combined.mp4");
            var progress = new ProgressRecorder();

            // The program name is passed already quoted, and the output path and a label are
            // passed alongside the arguments.
            bool ok = FileUtils.execPluginBackground("\"ffmpeg\"", CombineArgs(video, audio, output), out string printed, output, progress, "combined", CancellationToken.None);

            // printed is the failure message, so ffmpeg's output appears when the call fails.
            Assert.True(ok, printed);
            Assert.True(new FileInfo(output).Length > 0);
            Assert.NotEmpty(progress.values);
            Assert.All(progress.values, value => Assert.InRange(value, 0, 1));
        }

        [Fact]
        public void CombiningFailsOnMissingInputAndThrowsWhenCancelled()
        {
            var audio = MakeMedia("audio.m4a", "-f lavfi -i sine=duration=1 -c:a aac");
            var output = Path.Combine(dir, "combined.mp4");
            var missingVideo = Path.Combine(dir, "missing.mp4");

            // ffmpeg cannot open the missing video, and the result is expected to be false rather
            // than an exception.
            Assert.False(FileUtils.execPluginBackground("\"ffmpeg\"", CombineArgs(missingVideo, audio, output), out _, output, null, "missing", CancellationToken.None));

            // The sine source has no duration and writes to the null muxer, so it would run
            // without end; only the cancelled token can end the call.
            var cancelled = new CancellationToken(true);
            Assert.Throws<OperationCanceledException>(() =>
                FileUtils.execPluginBackground("\"ffmpeg\"", "-f lavfi -i sine -f null -", out _, output, null, "cancelled", cancelled));
        }

        [Fact]
        public void SafeFileNamesReplaceInvalidCharactersAndUniquePathsAreNumbered()
        {
            // The slash becomes an underscore and the space is kept.
            Assert.Equal("AC_DC live", FileUtils.toSafeFileName("AC/DC live"));

            var shot = Path.Combine(dir, "shot.jpg");
            // An unused path comes back unchanged. Once shot.jpg exists the result is shot(1).jpg,
            // and once that exists too it is shot(2).jpg.
            Assert.Equal(shot, FileUtils.toUniqueFilePath(shot));
            File.WriteAllText(shot, "");
            Assert.Equal(Path.Combine(dir, "shot(1).jpg"), FileUtils.toUniqueFilePath(shot));
            File.WriteAllText(Path.Combine(dir, "shot(1).jpg"), "");
            Assert.Equal(Path.Combine(dir, "shot(2).jpg"), FileUtils.toUniqueFilePath(shot));
        }
    }
}
