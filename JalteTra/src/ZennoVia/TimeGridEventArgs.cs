/*
 * Carries the payload of TimeGridEvent: five ushort arrays and a timestamp. All of them are
 * settable, and the arrays stay null until they are assigned.
 */
using System;

namespace ZennoVia
{
    public class TimeGridEventArgs : EventArgs
    {
        public TimeGridEventArgs()
        {
        }

        public ushort[] ADs { get; set; }
        public ushort[] AD2s { get; set; }
        public ushort[] ENC1s { get; set; }
        public ushort[] ENC2s { get; set; }
        public ushort[] Ins { get; set; }
        public DateTime Time { get; set; }
    }
}
