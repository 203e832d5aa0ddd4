/*
 * Holds one Modbus request through to its reply: the function code, address and count, the
 * outgoing bytes, and the expected reply length. It also holds a delegate that turns decoded
 * register or coil values into an object, a field for the result, and an optional callback with
 * caller context.
 */
namespace GeneralGommunication
{
    using System;
    using System.Collections.Generic;

    public class Modbus_Transaction
    {
        public string desription;
        public int deviceNo;
        public byte func;
        public int addr;
        public int cnt;
        public List<byte> sendBuf = new List<byte>();
        public List<byte> funcData = new List<byte>();
        public int expRecBytes;
        public ParseU16FuncPackHandler parse16FuncPack; // for func 0x03,0x04
        public ParseBoolFuncPackHandler parseBoolFuncPack; // for func 0x01,0x02
        public object retData;
        public bool EnableLog = true;
        public CallBackHandler asyncDelegate;

        public object asyncContext = null;

        public delegate object ParseU16FuncPackHandler(List<UInt16> values); // for func 0x03,0x04
        public delegate object ParseBoolFuncPackHandler(List<Boolean> values); // for func 0x01,0x02
    }
}
