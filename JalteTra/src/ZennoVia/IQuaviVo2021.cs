/*
 * Read-only contract for a data source that exposes its current time, five ushort readings, reset
 * and error counts, and two speed figures. It raises events for packets and time-grid batches, and
 * announces property changes through INotifyPropertyChanged.
 */
using System;
using System.ComponentModel;

namespace ZennoVia
{
    public interface IQuaviVo2021 : INotifyPropertyChanged
    {
        DateTime Now { get; }

        ushort AD { get; }
        ushort ENC1 { get; }
        ushort ENC2 { get; }
        ushort In { get; }
        ushort Out { get; }

        int ResetCnt { get; }

        /// <summary>
        /// Each raise carries its batch of ushort arrays and a timestamp in TimeGridEventArgs.
        /// </summary>
        event TimeGridEventHandler TimeGridEvent;

        double CommSpeed { get; }

        double PackSpeed { get; }

        int ErrCnt { get; }

        event PackEventHandler RecPackEvent; //接收有效包发生时
        event PackEventHandler FuncSendPackEvent;
        event PackEventHandler FuncRecPackEvent; //接收到主机功能包发生

    }

    public delegate void PackEventHandler(object sender, PackEventArgs e);
    public delegate void TimeGridEventHandler(object sender, TimeGridEventArgs e);
}
