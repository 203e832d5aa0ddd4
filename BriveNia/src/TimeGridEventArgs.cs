/*
 * Two EventArgs subclasses: one pairs an end time and direction with a list of entries; the other
 * holds a time and two integer arrays.
 */
using System;
using System.Collections.Generic;
using Misc;

namespace BriveNia
{
    public class TimeGridAdv2EventArgs:EventArgs
    {
        public DateTime EndTime;
        public DIRECTION Direction;
        public List<DateTimeUnit5> DataList;
    }

    public class TimeGridEventArgs : EventArgs
    {
        /// <summary>
        /// Leaves Time at DateTime.MinValue and both arrays null until they are assigned.
        /// </summary>
        public TimeGridEventArgs()
        {

        }
        public TimeGridEventArgs(DateTime time, int[] ad1s, int[] ad2s)
        {
            Time = time;
            Ad1s = ad1s;
            Ad2s = ad2s;
        }
        public int[] Ad1s { get; set; }

        public int[] Ad2s { get; set; }

        public DateTime Time { get; set; }
    }
}
