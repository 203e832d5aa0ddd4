/*
 * Modbus slave wiring: Init takes register read and write callbacks plus a send action, and
 * returns through recMsg the action that accepts incoming bytes.
 */
using System;
using System.Collections.Generic;

namespace GeneralGommunication
{
    public interface IModbusServer
    {
        void Init(ModbusRegReadWriteHandler regRead, ModbusRegReadWriteHandler regWrite, Action<IEnumerable<byte>> sendMsg, out Action<IEnumerable<byte>> recMsg);
    }

    public delegate bool ModbusRegReadWriteHandler(int deviceNo, ushort regAddr, ushort[] regValues);
}
