/*
 * segments maps a bucket number to subtitle items. getSubItem picks the bucket by dividing the
 * query time by SubProcessor.SEGMENT_TIME, then scans only that list.
 */
using System.Collections.Generic;

namespace WeTube.Core.Subtitle
{
    // subtitles for a specific translation channel
    public class Subtitles
    {

        // subtitles to save mem
        public Dictionary<long, List<SubItem>> segments;

        public Subtitles()
        {
            this.segments = new Dictionary<long, List<SubItem>>();
        }

        /// <summary>
        /// Returns the first item in the query time's bucket whose start is at or before the time
        /// and whose nextStart is after it, or null. An item is found only from a bucket it was
        /// stored under.
        /// </summary>
        public SubItem getSubItem(long inTime)
        {
            long segNo = inTime / SubProcessor.SEGMENT_TIME;
            SubItem sub = null;
            if (segments.ContainsKey(segNo))
            {
                foreach (SubItem item in segments[segNo])
                {
                    if (item.start <= inTime && inTime < item.nextStart)
                    {
                        sub = item;
                        break;
                    }
                }
            }

            return sub;
        }
    }
}
