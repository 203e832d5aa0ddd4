/*
 * Abstracts a byte transport selected by Addr: Start and Stop control it, Write sends bytes and
 * DataReceived delivers incoming ones, with error, connection and running state exposed for change
 * notification.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace GeneralGommunication
{
    public interface IGeneralComm : INotifyPropertyChanged
    {
        string Addr { get; set; }
        bool IsError { get; }
        string ErrMsg { get; }
        bool IsConnected { get; }
        bool IsRunning { get; }

        void Start();
        void Stop();
        void Write(IEnumerable<byte> buf);

        event IGeneralCommDataReceivedHandler DataReceived;

        void DiscardInBuffer();
    }
}
