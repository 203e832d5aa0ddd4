/*
 * Synchronous Modbus master contract attached to an IGeneralComm through Init; each Do_ call
 * reports success as a bool, with read results in out parameters and diagnostics such as Error,
 * ErrMsg, RXDs and timing exposed as properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace GeneralGommunication
{
    public interface IModbusBase : INotifyPropertyChanged
    {
        bool IsInComm { get; }
        TimeSpan Elapsed { get; }
        int MaxElapsedms10s { get; }
        ErrorType Error { get; }
        bool IsError { get; }
        string ErrMsg { get; }
        bool IsCommConnected { get; }
        string CommErrMsg { get; }
        byte[] RXDs { get; }
        int PackIntervalms { get; }

        void Init(IGeneralComm serial);

        /// <summary>
        /// Standard Modbus functions: 01 reads coils, 03 holding registers, 05 writes a coil, 06 a
        /// register, 0F several coils, 10 several registers.
        /// </summary>
        bool Do_01(byte device_no, int addr, int cnt, out IEnumerable<bool> values);
        bool Do_03(byte device_no, int addr, int cnt, out List<ushort> values);
        bool Do_05(byte device_no, int addr, bool dat);
        bool Do_06(byte device_no, int addr, ushort dat);
        bool Do_0F(byte device_no, int addr, List<bool> datas);
        bool Do_10(byte device_no, int addr, IEnumerable<ushort> datas);
    }
}
