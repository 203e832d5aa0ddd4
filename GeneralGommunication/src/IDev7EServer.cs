/*
 * Server-side protocol contract: SendMsgEvent carries no data, so the outgoing bytes are fetched
 * through GetSendMsg.
 */
using System;
using System.ComponentModel;

namespace GeneralGommunication
{
    public interface IDev7EServer : INotifyPropertyChanged, IDisposable
    {
        CommSpeedMeasuring Csm { get; }
	    int ErrCnt { get; }

        event SendMsgEventHander SendMsgEvent;

        void RecMsg(byte[] recBuf);
		byte[] GetSendMsg();
    }
}
