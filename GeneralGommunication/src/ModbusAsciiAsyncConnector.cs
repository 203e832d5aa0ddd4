/*
 * Owns one ModbusAsciiAsync and ties it to a serial or TCP transport chosen from the address text.
 * Init routes the protocol's outgoing frames to the transport's Write, Connect creates or reuses
 * the transport and starts it, and received bytes go straight to RecMsg. When the transport
 * reports it is no longer connected, all pending Modbus work is reset. Settings are saved to and
 * loaded from a JSON file whose path can be given in the constructor.
 */
using System;
using System.ComponentModel;

namespace GeneralGommunication
{
    public class ModbusAsciiAsyncConnector : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Handed to each transport when it is created, so it must be set before that.
        /// </summary>
        public NLog.Logger comm_logger;

        public string Addr { get; set; } = "192.168.251.60:1502";

        /// <summary>
        /// Copied from the transport on creation and on each IsConnected change it reports; cleared
        /// when the transport is replaced.
        /// </summary>
        public bool IsConnected { get; private set; }

        ModbusAsciiAsync modbus;
        public ModbusAsciiAsync Modbus { get { return modbus; } }

        IGeneralComm comm;


        /// <summary> easy for test </summary>
        public ModbusAsciiAsyncConnector()
        {
            modbus = new ModbusAsciiAsync();
        }

        public ModbusAsciiAsyncConnector(string filePath) : this()
        {
            this.filePath = filePath;
        }

        /// <summary> Start </summary>
        public void Init()
        {
            // Each call adds another SendMsgEvent handler, so every extra call makes each frame be
            // written once more. Frames raised while no transport exists are dropped.
            modbus.Csm.StartMeasure();

            modbus.SendMsgEvent += new SendDataEventHandler((object s, byte[] msg) =>
            {
                comm?.Write(msg);
            });
        }

        #region connect / disconnect

        public void Disconnect()
        {
            if (comm != null)
            {
                comm.Stop();
            }
        }

        public void Connect()
        {
            Connect(Addr);
        }

        /// <summary>
        /// must call it in main UI
        /// </summary>
        public void Connect(string addr)
        {
            Addr = addr;
            if (comm == null)
            {
                createComm();
            }
            else
            {
                comm.Stop();
                // An address starting with "com" in any case means serial. A transport of the
                // matching kind is reused after Stop; otherwise it is detached and replaced.
                if ((Addr.ToLower().StartsWith("com") && comm is GComm_SerialPort) ||
                    (!Addr.ToLower().StartsWith("com") && comm is GComm_TcpClient) )
                {
                    //no need create gcomm
                }
                else
                {
                    disposeComm();
                    createComm();
                }

            }
            //restart
            comm.Addr = addr;
            comm.Start();
        }

        private void createComm()
        {
            if (Addr.ToLower().StartsWith("com"))
            {
                GComm_SerialPort c = new GComm_SerialPort();
                c.Init(new System.IO.Ports.SerialPort()
                {
                    BaudRate = 19200,
                    DataBits = 8,
                    Parity = System.IO.Ports.Parity.None,
                    StopBits = System.IO.Ports.StopBits.One
                });
                c.logger = comm_logger;
                comm = c;
            }
            else
            {
                GComm_TcpClient c = new GComm_TcpClient();
                c.logger = comm_logger;
                comm = c;
            }

            comm.DataReceived += Comm_DataReceived;
            comm.PropertyChanged+= Comm_PropertyChanged;

            // Takes the new transport's state at once, before Start runs in Connect.
            IsConnected = comm.IsConnected;
        }

        private void Comm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
     
            if (e.PropertyName == "IsConnected")
            {
                IsConnected = comm.IsConnected;
                // A lost link abandons all queued and in-flight transactions and raises
                // disconnected events for each device that had answered.
                if(IsConnected == false)
                {
                    modbus.ResetMsg();
                }
            }
        }


        private void disposeComm()
        {
            // Unhooks only this object's handlers and clears IsConnected; createComm then
            // overwrites the field with the new transport.
            comm.DataReceived -= Comm_DataReceived;
            comm.PropertyChanged -= Comm_PropertyChanged;
            IsConnected = false;
        }
        #endregion


        private void Comm_DataReceived(IGeneralComm sender, byte[] buf)
        {
            modbus.RecMsg(buf);
        }


        public void ReConnect()
        {
            Connect();
        }

        #region Save / Load
        /// <summary>
        /// The default file name, replaced when the path constructor is used.
        /// </summary>
        string filePath = "modbusAscii.json";
        /// <summary>
        /// 保存数据
        /// </summary>
        public void Save()
        {
            ModbusAsciiAsyncConnectorJsonDb.Save(filePath, this);
        }

        /// <summary>
        /// 加载数据
        /// </summary>
        public bool Load()
        {
            return ModbusAsciiAsyncConnectorJsonDb.Load(filePath, this);
        }
        #endregion

    }
}
