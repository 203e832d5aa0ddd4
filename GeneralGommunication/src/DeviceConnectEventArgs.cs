/*
 * Event data giving a device number, whether that device is connected, and an error message.
 */
namespace GeneralGommunication
{
    using System;

    public class DeviceConnectEventArgs : EventArgs
    {
        public int deviceNo;
        public bool isConnected;
        public string errMsg;

        public DeviceConnectEventArgs()
        {
            
        }
    }
}
