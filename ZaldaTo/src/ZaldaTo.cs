/*
 * Drives one Modbus ASCII device chosen by ID. ZaldaToCore turns each parameter or reading request
 * into a transaction and queues it on a shared ModbusAsciiAsync. It decodes the replies into
 * 32-bit values, each built from two registers, and keeps connection and error state from the
 * bus's connect events for its own ID. ZaldaToUnit creates a core on a connector's Modbus, passes
 * on the core's PropertyChanged, and registers a poll that queues a reading request each interval
 * while the connector is connected. Init must run before any request, because modbus and core are
 * null until then.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ZaldaTo
{
    /// <summary>
    /// One instance per device ID. Several cores can share one ModbusAsciiAsync, and each one
    /// filters the bus events by its own ID.
    /// </summary>
    public class ZaldaToCore : IZaldaToCore, INotifyPropertyChanged
    {
        #region Properties
        /// <summary>
        /// Any non-empty ErrMsg counts as an error, so null and an empty string both read as no
        /// error.
        /// </summary>
        public bool IsError
        {
            get
            {
                return !string.IsNullOrEmpty(ErrMsg);
            }
        }

        public string ErrMsg { get; private set; }

        public int ErrCnt { get; private set; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Every transaction is addressed with ID, and connect events are matched against it.
        /// Setting it later changes both.
        /// </summary>
        public int ID { get; set; }
        #endregion

        #region Fields
        GeneralGommunication.ModbusAsciiAsync modbus;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region Init
        /// <summary>
        /// Must be called before any protocol method, since those dereference modbus.
        /// </summary>
        public void Init(GeneralGommunication.ModbusAsciiAsync modbus)
        {
            this.modbus = modbus;
            this.modbus.DeviceConnectEvent += Modbus_DeviceConnectEvent;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Events for other device numbers are ignored. ErrCnt counts changes to a new non-empty
        /// message, not repeated events. For example, "timeout" arriving twice counts once, but
        /// "timeout", then null, then "timeout" counts twice. Clearing the message never counts.
        /// </summary>
        private void Modbus_DeviceConnectEvent(object sender, GeneralGommunication.DeviceConnectEventArgs e)
        {
            if (e.deviceNo == ID)
            {
                this.IsConnected = e.isConnected;
                if (ErrMsg != e.errMsg)
                {
                    ErrMsg = e.errMsg;
                    if (IsError)
                    {
                        ErrCnt++;
                    }
                }
            }
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }
        #endregion

        #region Protocol Method
        /// <summary>
        /// Reads 12 holding registers from address 1 with function 03. The parser decodes six
        /// 32-bit values from register pairs at offsets 0, 2, 4, 6, 8 and 10, using the library's
        /// little-endian helper. The attribute names the type the callback receives.
        /// </summary>
        [GeneralGommunication.CallBack(typeof(GetParam_Response))]
        public void GetParam(GeneralGommunication.CallBackHandler asyncDelegate, object asyncContext)
        {
            GeneralGommunication.Modbus_Transaction tran = modbus.Do_03(ID,
                1,
                12,
                nameof(GetParam),
                (values) =>
                {
                    GetParam_Response resp = new GetParam_Response();

                    resp.HvSet = GeneralGommunication.ProtocolModbusCommon.U16ToU32_Little_Endian(values, 0);
                    resp.IanSet = GeneralGommunication.ProtocolModbusCommon.U16ToU32_Little_Endian(values, 2);
                    resp.IlimSet = GeneralGommunication.ProtocolModbusCommon.U16ToU32_Little_Endian(values, 4);

                    resp.HvMax = GeneralGommunication.ProtocolModbusCommon.U16ToU32_Little_Endian(values, 6);
                    resp.IanMax = GeneralGommunication.ProtocolModbusCommon.U16ToU32_Little_Endian(values, 8);
                    resp.IpreSet = GeneralGommunication.ProtocolModbusCommon.U16ToU32_Little_Endian(values, 10);

                    return resp;
                },
                asyncDelegate,
                asyncContext);
            modbus.AddTran(tran);
        }
        /// <summary>
        /// Packs the six values in the same order GetParam decodes them, two words per value, 12
        /// words in all. It writes them from register 1 with function 16 (0x10), so a later
        /// GetParam reads them back in the same fields. No reply parser is given.
        /// </summary>
        public void SetParam(uint hvSet, uint ianSet, uint ilimSet, uint hvMax, uint ianMax, uint ipreSet, GeneralGommunication.CallBackHandler asyncDelegate, object asyncContext)
        {
            List<ushort> writeValue = new List<ushort>();            
            writeValue.AddRange(GeneralGommunication.ProtocolModbusCommon.U32ToU16_Little_Endian(hvSet));
            writeValue.AddRange(GeneralGommunication.ProtocolModbusCommon.U32ToU16_Little_Endian(ianSet));
            writeValue.AddRange(GeneralGommunication.ProtocolModbusCommon.U32ToU16_Little_Endian(ilimSet));
            writeValue.AddRange(GeneralGommunication.ProtocolModbusCommon.U32ToU16_Little_Endian(hvMax));
            writeValue.AddRange(GeneralGommunication.ProtocolModbusCommon.U32ToU16_Little_Endian(ianMax));
            writeValue.AddRange(GeneralGommunication.ProtocolModbusCommon.U32ToU16_Little_Endian(ipreSet));

            GeneralGommunication.Modbus_Transaction tran = modbus.Do_10(ID,
                1,
                writeValue,
                nameof(SetParam),
                asyncDelegate,
                asyncContext);
            modbus.AddTran(tran);
        }
        /// <summary>
        /// Writes the single value 0x8000 into register 0 with function 06. No reply parser is
        /// given.
        /// </summary>
        public void SaveParam(GeneralGommunication.CallBackHandler asyncDelegate, object asyncContext)
        {
            GeneralGommunication.Modbus_Transaction tran = modbus.Do_06(ID,
                0, 0x8000,
                nameof(SaveParam),
                asyncDelegate,
                asyncContext);
            modbus.AddTran(tran);
        }
        /// <summary>
        /// Reads 4 input registers from address 1 with function 04 and decodes two 32-bit values
        /// from offsets 0 and 2.
        /// </summary>
        [GeneralGommunication.CallBack(typeof(GetCurrentValue_Response))]
        public void GetCurrentValue(GeneralGommunication.CallBackHandler asyncDelegate, object asyncContext)
        {
            GeneralGommunication.Modbus_Transaction tran = modbus.Do_04(ID,
                1,
                4,
                nameof(GetCurrentValue),
                (values) =>
                {
                    GetCurrentValue_Response resp = new GetCurrentValue_Response();

                    resp.HvCurrent = GeneralGommunication.ProtocolModbusCommon.U16ToU32_Little_Endian(values, 0);
                    resp.IanCurrent = GeneralGommunication.ProtocolModbusCommon.U16ToU32_Little_Endian(values, 2);

                    return resp;
                },
                asyncDelegate,
                asyncContext);
            // Logging is turned off only for this read, which OnUpdate queues on each poll tick.
            tran.EnableLog = false;
            modbus.AddTran(tran);
        }
        #endregion
    }
    #region ZaldaToUnit
    /// <summary>
    /// Bindable front for one ZaldaToCore that also polls the live readings. Before Init, core is
    /// null and the getters return false, null or 0.
    /// </summary>
    public class ZaldaToUnit : INotifyPropertyChanged
    {
        #region Properties
        public bool IsError
        {
            get
            {
                return core != null ? core.IsError : false;
            }
        }

        public string ErrMsg
        {
            get
            {
                return core != null ? core.ErrMsg : null;
            }
        }

        public int ErrCnt
        {
            get
            {
                return core != null ? core.ErrCnt : 0;
            }
        }

        public bool IsConnected
        {
            get
            {
                return core != null ? core.IsConnected : false;
            }
        }

        public int ID
        {
            get
            {
                return core != null ? core.ID : 0;
            }
            set
            {
                if (core != null)
                {
                    core.ID = value;
                }
            }
        }
        /// <summary>
        /// Starts at 0.5 s and is replaced by the interval passed to Init.
        /// </summary>
        public TimeSpan UpdateInterval { get; protected set; } = TimeSpan.FromSeconds(0.5);

        /// <summary>
        /// Set only from poll replies, so it stays 0 until the first reply arrives.
        /// </summary>
        public uint HvCurrent { get; private set; }

        public uint IanCurrent { get; private set; }

        public ZaldaToCore Core
        {
            get { return core; }
        }
        #endregion

        #region Fields
        ZaldaToCore core;
        GeneralGommunication.ModbusAsciiAsync modbus;
        GeneralGommunication.ModbusAsciiAsyncConnector connector;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region Init
        /// <summary>
        /// Creates and binds the core before registering the poll, so OnUpdate always finds core
        /// and modbus set. A new core has ID 0, and the ID setter does nothing before Init, so set
        /// ID after Init.
        /// </summary>
        public void Init(GeneralGommunication.ModbusAsciiAsyncConnector _connector, TimeSpan updateInterval)
        {
            this.connector = _connector;
            this.modbus = this.connector.Modbus;

            this.core = new ZaldaToCore();
            core.Init(this.modbus);

            core.PropertyChanged += Core_PropertyChanged;

            this.UpdateInterval = updateInterval;
            Misc.PollModule.Current.Poll_Config(OnUpdate, this.UpdateInterval);
        }

        /// <summary>
        /// Re-raises the core's notifications with this unit as sender, so bindings only need to
        /// observe the unit.
        /// </summary>
        private void Core_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Checks the connector's link, not the core's per-ID IsConnected. A disconnected device on
        /// a live link is therefore still polled.
        /// </summary>
        void OnUpdate()
        {
            if (!connector.IsConnected) return;
            // Skips queuing while a previous read for this ID is still pending, so requests do not
            // pile up when the device answers slower than the interval.
            if (modbus.Contain(ID, nameof(ZaldaToCore.GetCurrentValue))) return;

            this.core.GetCurrentValue(GetCurrentValueDelegate, this);
        }
        /// <summary>
        /// retData is expected to be the GetCurrentValue_Response built by the parser in
        /// GetCurrentValue.
        /// </summary>
        void GetCurrentValueDelegate(object asyncContext, object retData)
        {
            GetCurrentValue_Response resp = retData as GetCurrentValue_Response;

            this.HvCurrent = resp.HvCurrent;
            this.IanCurrent = resp.IanCurrent;
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }
        #endregion
    }
    #endregion
}
