/*
 * Contract for a byte-message transport. Addr sets the endpoint, Start and Stop control running,
 * SendMsg sends raw bytes, RecMsg delivers received bytes, and status properties report errors and
 * connection state.
 */
using System;
using System.ComponentModel;

namespace ZennoVia
{
    public interface IQuaviVo2021Comm : INotifyPropertyChanged
    {
        string Addr { get; set; }

        bool IsError { get; }

        string ErrMsg { get; }

        bool IsConnected { get; }

        bool IsRunning { get; }

        void Start();

        void Stop();

        void SendMsg(byte[] msg);

        event Action<byte[]> RecMsg;
    }
}
