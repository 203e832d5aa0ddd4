/*
 * Asynchronous Modbus ASCII master contract: requests are built as Modbus_Transaction objects,
 * outgoing frames leave through SendMsgEvent, and replies come back through RecMsg.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace GeneralGommunication
{
    public interface IModbusAsciiAsync : INotifyPropertyChanged
    {
        CommSpeedMeasuring Csm { get; }
        int ErrCnt { get; }

        event SendDataEventHandler SendMsgEvent;
        event DeviceConnectEventHander DeviceConnectEvent;

        bool IsBusy();
        bool Contain(int deviceNo, string desription);
        bool IsConnected(byte deviceNo);
        void RecMsg(byte[] recBuf);
        void ResetMsg();
        void AddTran(Modbus_Transaction tran);

        /// <summary>
        /// Standard function 03 reads holding registers; parseU16FuncPack receives the returned
        /// words and asyncDelegate is given asyncContext.
        /// </summary>
        Modbus_Transaction Do_03(int deviceNo, int addr, int cnt, string desription, Modbus_Transaction.ParseU16FuncPackHandler parseU16FuncPack, CallBackHandler asyncDelegate, object asyncContext);
        /// <summary>
        /// Standard function 04 reads input registers, using the same parse and callback parameters
        /// as Do_03.
        /// </summary>
        Modbus_Transaction Do_04(int deviceNo, int addr, int cnt, string desription, Modbus_Transaction.ParseU16FuncPackHandler parseU16FuncPack, CallBackHandler asyncDelegate, object asyncContext);
        /// <summary>
        /// Function 06 writes one register; function 10 writes a run of consecutive registers.
        /// </summary>
        Modbus_Transaction Do_06(int deviceNo, int addr, ushort value, string desription, CallBackHandler asyncDelegate, object asyncContext);
        Modbus_Transaction Do_10(int deviceNo, int addr, IEnumerable<ushort> datas, string desription, CallBackHandler asyncDelegate, object asyncContext);

        void ToSendBuf(Modbus_Transaction tran);
    }
}
