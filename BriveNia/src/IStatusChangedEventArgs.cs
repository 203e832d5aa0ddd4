/*
 * An EventArgs subclass carrying a time, two 16-bit words and two integer positions in public
 * fields that stay writable after construction.
 */
using System;

namespace BriveNia
{    public class IStatusChangedEventArgs : EventArgs
    {
        public DateTime Time;
        public ushort IStatus;
        public ushort IChanged;
        public int Position;
        public int Position2;

        /// <summary>
        /// Copies each argument unchanged into the field of the same position; nothing is
        /// validated.
        /// </summary>
        public IStatusChangedEventArgs(DateTime time, ushort istatus, ushort ichanged, int pos, int pos2)
        {
            Time = time;
            IStatus = istatus;
            IChanged = ichanged;
            Position = pos;
            Position2 = pos2;
        }
    }

}
