/*
 * Helpers for file names and paths, program folders, and launching external programs.
 * toSafeFileName and toUniqueFilePath are meant to be chained: first make a title legal as a file
 * name, then add a "(n)" suffix until the path is free. execPluginBackground runs a tool such as
 * ffmpeg hidden and gathers its output from both streams. While the tool runs, it turns that
 * output into progress and lets a cancellation token kill the tool. The last three methods hand a
 * path to the operating system to delete, reveal in Explorer, or open.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace WeTube.Core
{
    class FileUtils
    {
        /// <summary>
        /// Replaces each character the platform forbids in file names with '_', one character type
        /// at a time. For example, "a:b?c" becomes "a_b_c" on Windows. A null name throws at the
        /// first Contains call.
        /// </summary>
        public static string toSafeFileName(String name)
        {
            foreach(char c in Path.GetInvalidFileNameChars())
            {
                if (name.Contains(c))
                {
                    name = name.Replace(c, '_');
                }
            }
            return name;
        }

        /// <summary>
        /// Returns the path unchanged if no file exists there. Otherwise it tries "clip(1).jpg",
        /// "clip(2).jpg" and so on in the same folder until the name is unused. Only files are
        /// checked, not directories.
        /// </summary>
        public static string toUniqueFilePath(string path)
        {
            if (!File.Exists(path))
            {
                return path;
            }
            var filename = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            var dir = Path.GetDirectoryName(path);
            var i = 1;
            do
            {
                path = Path.Combine(dir, filename + "(" + i + ")" + ext);
                i++;
            }
            while (File.Exists(path));
            return path;
        }

        /// <summary>
        /// Draws a new GUID name until no file with that name exists in Downloads. The ext value is
        /// appended as given, so it must include its dot. No file is created.
        /// </summary>
        public static String generateUniqueDownloadFile(string ext)
        {
            var downloads_folder = getDownloadsFolder();
            string path;
            do
            {
                var filename = Guid.NewGuid().ToString() + ext;
                path = Path.Combine(downloads_folder, filename);
            } while (File.Exists(path));
            return path;
        }

        /// <summary>
        /// Takes the parent of the Documents (Personal) folder and adds "Downloads", so it assumes
        /// the two sit side by side in the user profile. The folder is not created.
        /// </summary>
        public static String getDownloadsFolder()
        {
            return Path.Combine(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.Personal)), "Downloads");
        }

        /// <summary>
        /// CreateDirectory also creates any missing parent folder, so both levels appear on first
        /// use.
        /// </summary>
        public static String getLocalApplicationDataFolder()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            folder = Path.Combine(folder, "Talrelia");
            folder = Path.Combine(folder, "WeTube");
            if (!Directory.Exists(folder)) { Directory.CreateDirectory(folder); }
            return folder;
        }

        /// <summary>
        /// The full path of a file that ships in the running program's folder.
        /// </summary>
        public static string getExeDir(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        /// <summary>
        /// Runs a program hidden and waits for it; exe may come wrapped in quotes. Progress is
        /// reported from 0 to 1 as ffmpeg's "time=" over its input's "Duration:". Cancelling kills
        /// the program and throws OperationCanceledException. True only when the program exits with
        /// 0 and outputFile exists.
        /// </summary>
        public static bool execPluginBackground(string exe, string args, out string output, string outputFile, IProgress<double> reporter, string title, CancellationToken ct)
        {
            // printed is written from both output and error events, which may fire on different
            // threads, so every access is made under lock(printed).
            var printed = new StringBuilder();
            double duration = 0;
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(exe.Trim('"'), args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                DataReceivedEventHandler onLine = (sender, e) =>
                {
                    if (e.Data == null) return;
                    lock (printed)
                    {
                        printed.AppendLine(e.Data);
                        // The progress ratio needs ffmpeg's input length first, so "time=" lines
                        // that come before any "Duration:" line report nothing.
                        var match = Regex.Match(e.Data, @"Duration: (\d+:\d+:\d+\.\d+)");
                        if (match.Success)
                        {
                            duration = TimeSpan.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture).TotalSeconds;
                        }
                        match = Regex.Match(e.Data, @"time=(\d+:\d+:\d+\.\d+)");
                        if (match.Success && duration > 0)
                        {
                            // Example: Duration 00:01:40.00 is 100 s, so time=00:00:25.00 reports
                            // 0.25. Math.Min keeps the value at 1 if time runs past the stated
                            // duration.
                            reporter?.Report(Math.Min(1, TimeSpan.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture).TotalSeconds / duration));
                        }
                    }
                };
                // Handlers are attached before Start, and reading begins only after Start, because
                // BeginOutputReadLine and BeginErrorReadLine need a running process.
                process.OutputDataReceived += onLine;
                process.ErrorDataReceived += onLine;
                Log.i("Processing " + title);
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Cancelling kills the process, which ends WaitForExit early. If the process has
                // already exited, Kill throws InvalidOperationException, which is ignored here.
                using (ct.Register(() =>
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // already exited
                    }
                }))
                {
                    // The overload without a timeout also waits for both redirected streams to be
                    // fully read, so printed is complete afterwards.
                    process.WaitForExit();
                }
                lock (printed)
                {
                    output = printed.ToString();
                }
                // The registration is disposed before this line, so a cancel that arrives after
                // exit still throws here. Output is not passed to the caller in that case, because
                // the method throws.
                ct.ThrowIfCancellationRequested();
                Log.i(title + " ended with exit code " + process.ExitCode);
                return process.ExitCode == 0 && File.Exists(outputFile);
            }
        }

        public static void deleteFile(string filepath)
        {
            // File.Delete does not throw when the file is missing.
            File.Delete(filepath);
        }

        public static void showFileInFolder(string filepath)
        {
            // Explorer's "/select," switch opens the containing folder with the file highlighted.
            // The path is quoted so spaces do not split it.
            var param = "/select, \"" + filepath + "\"";
            System.Diagnostics.Process.Start("explorer.exe", param);
        }

        public static void openFileWithSystem(string filepath)
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            // With shell execute on, the file opens in the application associated with its type.
            process.StartInfo = new System.Diagnostics.ProcessStartInfo(filepath)
            {
                UseShellExecute = true
            };
            process.Start();
        }
    }
}
