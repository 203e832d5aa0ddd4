/*
 * Contract for a device protocol that takes received bytes through RecMsg and emits outgoing bytes
 * through SendMsgEvent, exposing speed, error count and connection state.
 */
using System.ComponentModel;

namespace GeneralGommunication
{
    public interface IDev7E : INotifyPropertyChanged
    {
        void RecMsg(byte[] recBuf);
        void ResetMsg();
        CommSpeedMeasuring Csm { get; }
        int ErrCnt { get; }
        bool IsConnected { get; }
        event SendDataEventHandler SendMsgEvent;
    }
    public delegate void IGeneralCommDataReceivedHandler(IGeneralComm sender, byte[] buf);
}
