/*
 * Looks up a fixed number per itag and scales it by 1000; StreamInfoObject.Bitrate uses it as the
 * audio bitrate of a muxed stream.
 */
using System.Collections.Generic;

namespace WeTube.Core.Download
{
    public class ITags
    {
        private static readonly Dictionary<int, int> itag2abr = new Dictionary<int, int> 
        {
            {5, 64},
            {6, 64},
            {17, 24},
            {18, 96},
            {22, 192},
            {34, 128},
            {35, 128},
            {37, 192},
            {38, 192},
            {43, 128},
            {44, 128},
            {45, 192},
            {46, 192},
            {59, 128},
            {78, 128},
            {82, 128},
            {83, 128},
            {84, 192},
            {85, 192},
            {100, 128},
            {101, 192},
            {102, 192},
            {91, 48},
            {92, 48},
            {93, 128},
            {94, 128},
            {95, 256},
            {96, 256},
            {132, 48},
            {151, 24},
        };

        /// <summary>
        /// An unlisted itag gives -1 rather than throwing, and AudioDescription then prints it
        /// unchanged as -1kbps. A listed one is scaled by 1000, so itag 18 maps 96 to 96000.
        /// </summary>
        public static int getAudioBitrate(int itag)
        {
            if (itag2abr.ContainsKey(itag))
            {
                return itag2abr[itag]*1000;
            }

            return -1;
        }
    }
}
