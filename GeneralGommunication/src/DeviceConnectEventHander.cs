/*
 * Delegate for device connection events, passing the sender and a DeviceConnectEventArgs.
 */
namespace GeneralGommunication
{
    public delegate void DeviceConnectEventHander(object sender, DeviceConnectEventArgs e);
}
