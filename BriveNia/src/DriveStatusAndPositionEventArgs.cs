/*
 * Two EventArgs subclasses carry timestamped public fields: drive order, status and marker in one,
 * an integer position in the other.
 */
using System;

namespace BriveNia
{
    public class DriveStatusChangedEventArgs : EventArgs
    {
        public DateTime Time;
        public DRIVE_MAN_ORDER DriveOrder;
        public DRIVE_MAN_STATUS DriveStatus;
        public int Marker;
    }
    public class PositionChangedEventArgs : EventArgs
    {
        public DateTime Time;
        public int Position;
    }
}
