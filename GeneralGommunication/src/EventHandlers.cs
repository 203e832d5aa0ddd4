/*
 * Delegates for outgoing-data, outgoing-message and timeout notifications, each passing the
 * raising sender.
 */
namespace GeneralGommunication
{
    public delegate void SendDataEventHandler(object sender, byte[] data);

    public delegate void SendMsgEventHander(object sender);

    public delegate void TimeOutEventHandler(object sender);
}
