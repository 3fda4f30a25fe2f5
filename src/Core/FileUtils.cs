using System;
using System.IO;
using System.Linq;

namespace WeTube.Core
{
    class FileUtils
    {
        public static string toSafeFileName(String name)
        {
            // Each character that is invalid in a file name becomes '_', so "a:b?" gives "a_b_"; a
            // name with no such characters is returned unchanged.
            foreach(char c in Path.GetInvalidFileNameChars())
            {
                if (name.Contains(c))
                {
                    name = name.Replace(c, '_');
                }
            }
            return name;
        }

        public static string toUniqueFilePath(string path)
        {
            if (!File.Exists(path))
            {
                return path;
            }
            var filename = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            var dir = Path.GetDirectoryName(path);
            // Numbering starts at 1: if "shot.jpg" exists, try "shot(1).jpg", then "shot(2).jpg",
            // until a free name is found.
            var i = 1;
            do
            {
                path = Path.Combine(dir, filename + "(" + i + ")" + ext);
                i++;
            }
            while (File.Exists(path));
            return path;
        }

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

        public static String getDownloadsFolder()
        {
            // Downloads is taken as the sibling of the Documents folder, so "...\Documents" gives
            // "...\Downloads".
            return Path.Combine(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.Personal)), "Downloads");
        }

        public static String getLocalApplicationDataFolder()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            folder = Path.Combine(folder, "Talrelia");
            folder = Path.Combine(folder, "WeTube");
            // The folder is created on first use so callers can write into it directly.
            if (!Directory.Exists(folder)) { Directory.CreateDirectory(folder); }
            return folder;
        }

        public static void deleteFile(string filepath)
        {
            File.Delete(filepath);
        }

        public static void showFileInFolder(string filepath)
        {
            // The quotes keep a path with spaces as one argument to /select, which highlights the
            // file in Explorer.
            var param = "/select, \"" + filepath + "\"";
            System.Diagnostics.Process.Start("explorer.exe", param);
        }

        public static void openFileWithSystem(string filepath)
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo = new System.Diagnostics.ProcessStartInfo(filepath)
            {
                UseShellExecute = true
            };
            process.Start();
        }
    }
}
