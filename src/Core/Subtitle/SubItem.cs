/*
 * One subtitle line with its start and duration. nextStart bounds lookups and defaults to
 * Int64.MaxValue, which leaves the line open-ended.
 */
using System;

namespace WeTube.Core.Subtitle
{
    public class SubItem
    {
        public string text;
        public long start;
        public long dur;

        public long nextStart = Int64.MaxValue;

        public SubItem()
        {

        }

        public SubItem(long start, string text)
        {
            this.start = start;
            this.text = text;
        }
    }
}
