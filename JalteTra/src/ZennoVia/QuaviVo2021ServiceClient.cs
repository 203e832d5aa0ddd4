/*
 * Talks to a device over a serial port or TCP, chosen from Addr, and turns its byte stream into
 * readings. Received chunks are split into frames at each 0x7E byte, decoded by Pdu2Data and
 * CRC-checked. Each valid packet advances a device clock from its 7-bit tick and is routed to data
 * or ack handling. Data packets update the latest readings and collect samples that TimeGridEvent
 * publishes 200 at a time, while MeasureTask publishes byte and frame rates. QuaviVo2021JsonDb
 * keeps Addr in a JSON file that Init loads and every Addr change rewrites, and Send builds
 * outgoing packets in the reverse order of parsing.
 */
using Misc;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using NLog;
using System.Diagnostics;

namespace ZennoVia
{
    /// <summary>
    /// Save copies only the client's Addr into a new instance and writes it as indented JSON,
    /// replacing the file's contents.
    /// </summary>
    public class QuaviVo2021JsonDb
    {
        public string Addr { get; set; } = "COM1";
        public static bool Save(QuaviVo2021ServiceClient quaviVo2021, string filePath)
        {
            QuaviVo2021JsonDb jsonDb = new QuaviVo2021JsonDb();
            jsonDb.Addr = quaviVo2021.Addr;



            string configJsonData = JsonConvert.SerializeObject(jsonDb, Formatting.Indented);

            File.WriteAllText(filePath, configJsonData);

            return true;
        }

        /// <summary>
        /// Returns false without touching the client when the file is absent. Otherwise the JSON is
        /// populated onto the client itself, not onto a QuaviVo2021JsonDb, so its Addr key lands on
        /// the client's Addr; read and JSON errors are not caught here.
        /// </summary>
        public static bool Load(QuaviVo2021ServiceClient quaviVo2021, string filePath)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }
            else
            {
                // 从文件中读取

                string configJsonData = File.ReadAllText(filePath);

                // 反序列化并重新赋值
                JsonConvert.PopulateObject(configJsonData, quaviVo2021);



                return true;
            }
        }
    }

    public class QuaviVo2021ServiceClient : IQuaviVo2021, INotifyPropertyChanged
    {

        /// <summary>
        /// A value starting with "com" in any letter case selects the serial port, and anything
        /// else selects the TCP client; Load can replace this default.
        /// </summary>
        public string Addr { get; set; } = "COM14";
        /// <summary>
        /// Device time is set from the wall clock on the first valid packet and after a tick jump;
        /// otherwise each packet advances it by its tick step, one millisecond per step.
        /// </summary>
        public DateTime Now { get; private set; }
        public ushort AD { get; private set; }
        public ushort AD2 { get; private set; }
        public ushort ENC1 { get; private set; }
        public ushort ENC2 { get; private set; }
        public ushort In { get; private set; }
        public ushort Out { get; private set; }

        /// <summary>
        /// Counts how often Now has been re-anchored to the wall clock.
        /// </summary>
        public int ResetCnt { get; private set; }

        public event TimeGridEventHandler TimeGridEvent;

        public double CommSpeed { get; private set; }
        public double PackSpeed { get; private set; }

        /// <summary>
        /// Counts decoded packets that have a one-byte payload, a bad CRC or too few bytes for
        /// their flagged fields; frames that Pdu2Data rejects are not counted.
        /// </summary>
        public int ErrCnt { get; private set; }



        /// <summary>
        /// RecPackEvent gets each frame still encoded, with its leading 0x7E. DataRecPackEvent and
        /// FuncRecPackEvent get decoded packets, tick and CRC bytes included, and FuncSendPackEvent
        /// gets outgoing packets before encoding.
        /// </summary>
        public event PackEventHandler RecPackEvent;
        public event PackEventHandler FuncSendPackEvent;
        public event PackEventHandler FuncRecPackEvent;
        public event PackEventHandler DataRecPackEvent;
        public bool IsRunning { get; private set; }




        CancellationTokenSource cancellationTokenSource;

        IQuaviVo2021Comm comm;

        /// <summary>
        /// Tick of the previous valid packet, with bit 7 cleared; it is not reset by Start.
        /// </summary>
        byte last_systick = 0;
        /// <summary>
        /// Frame and byte counts since MeasureTask last sampled them; they are written on the
        /// receive thread and swapped to zero by MeasureTask with Interlocked.
        /// </summary>
        int packCnt = 0;
        int recCnt = 0;

        /// <summary>
        /// Parallel sample buffers that are appended together for each data packet, so all have the
        /// same length; Out is not buffered.
        /// </summary>
        List<ushort> ADs = new List<ushort>();
        List<ushort> AD2s = new List<ushort>();
        List<ushort> ENC1s = new List<ushort>();
        List<ushort> ENC2s = new List<ushort>();
        List<ushort> Ins = new List<ushort>();

        /// <summary>
        /// Bytes of the frame being assembled; it survives across chunks, so a frame split over two
        /// reads is joined.
        /// </summary>
        List<byte> currPack = new List<byte>();

        string filePath = "quavivo2021.json";
        public event PropertyChangedEventHandler PropertyChanged;

        public void Init()
        {
            // Load runs before the handler below is attached, so the handler does not react to
            // what Load sets.
            Load();

            // Every later Addr change is written back to quavivo2021.json. The relative path
            // resolves against the current directory.
            this.PropertyChanged += QuaviVo2021ServiceClient_PropertyChanged;
        }

        private void QuaviVo2021ServiceClient_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(this.Addr))
            {
                Save();
            }
        }

        private bool Save()
        {
            return QuaviVo2021JsonDb.Save(this, filePath);

        }

        private bool Load()
        {
            return QuaviVo2021JsonDb.Load(this, filePath);
        }


        private void createComm()
        {
            // Example: "Com3" lowercases to "com3" and selects the serial port, while any other
            // text selects the TCP client.
            if (Addr.ToLower().StartsWith("com"))
                comm = new QuaviVo2021Comm_SerialPort();
            else
                comm = new QuaviVo2021Comm_TcpClient();

            comm.RecMsg += Comm_RecMsg;
            BindingOperations.SetBinding(comm, nameof(comm.IsRunning), this, nameof(IsRunning));
        }

        /// <summary>
        /// Runs on the comm's receive thread, either in the serial DataReceived handler or in the
        /// TCP receive loop.
        /// </summary>
        private void Comm_RecMsg(byte[] recBuf)
        {
            Interlocked.Add(ref recCnt, recBuf.Count());

            Parse(recBuf);
        }

        public void Start()
        {
            if (comm != null && comm.IsRunning)
                return;



            if (comm == null)
            {
                createComm();
            }
            else
            {
                // An existing comm is reused only while its type still matches Addr. Example: Addr
                // changed from "COM3" to a network address while a serial port exists, so a TCP
                // client is created.
                if ((Addr.ToLower().StartsWith("com") && comm is QuaviVo2021Comm_SerialPort) || (!Addr.ToLower().StartsWith("com") && comm is QuaviVo2021Comm_TcpClient))
                {

                }
                else
                {
                    createComm();
                }
            }

            comm.Addr = Addr;
            comm.Start();


            cancellationTokenSource = new CancellationTokenSource();
            packCnt = 0;
            recCnt = 0;
            // Each measure loop gets its own token, so an old loop still in its delay ends.
            var token = cancellationTokenSource.Token;
            Task.Factory.StartNew(() => MeasureTask(token), token);
        }

        /// <summary>
        /// Uses comm and cancellationTokenSource as Start left them, so Start must have run first.
        /// </summary>
        public void Stop()
        {
            comm.Stop();
            cancellationTokenSource.Cancel();

        }

        /// <summary>
        /// About every 100 ms, checks whether more than 1 s has passed. If so, it publishes
        /// per-second rates and restarts its own stopwatch. Example: 46080 bytes over 1.2 s gives
        /// CommSpeed 38400. The counters are read and zeroed at once, so no count from the
        /// receive thread is lost.
        /// </summary>
        private async void MeasureTask(CancellationToken token)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            while (!token.IsCancellationRequested)
            {

                if (stopwatch.Elapsed > TimeSpan.FromSeconds(1.0))
                {
                    this.CommSpeed = Interlocked.Exchange(ref recCnt, 0) / stopwatch.Elapsed.TotalSeconds;
                    this.PackSpeed = Interlocked.Exchange(ref packCnt, 0) / stopwatch.Elapsed.TotalSeconds;

                    stopwatch.Restart();
                }

                // The delay is not given the token, so after Stop the loop can run one more step
                // of up to 100 ms before it ends.
                await Task.Delay(100);
            }

            stopwatch.Stop();
        }

        /// <summary>
        /// Each 0x7E emits the frame gathered so far and then becomes the first byte of the next
        /// frame. Example: 7E 01 02 7E 7E 03 7E emits [7E 01 02], [7E] and [7E 03], and leaves [7E]
        /// pending until the next flag.
        /// </summary>
        private void Parse(byte[] recBuf)
        {
            for (int i = 0; i < recBuf.Count(); i++)
            {
                if (recBuf[i] == 0x7E)
                {
                    if (currPack.Count > 0)
                    {
                        var pack = currPack.ToArray();
                        RecPackEvent?.Invoke(this, new PackEventArgs() { Time = DateTime.Now, Pack = pack });
                        ParsePack(pack);

                        currPack.Clear();

                        Interlocked.Increment(ref packCnt);
                    }
                }
                currPack.Add(recBuf[i]);
            }
        }

        private void ParsePack(byte[] pack)
        {

            // A lone 0x7E comes from two flags in a row and carries nothing.
            if (pack.Count() == 1)
            {//单独7E包

            }
            else
            {//非空包

                if (!ProtocolCommon.Pdu2Data(pack, out List<byte> datas))
                {//协议解析出错

                    // Frames that cannot be decoded are dropped without counting an error.
                    return;
                }



                if (datas.Count() == 1)
                {
                    ErrCnt++;
                }
                else
                {//不止一个字节

                    // The last decoded byte is a CRC8 over all the bytes before it, the same
                    // layout that Send builds.
                    var crc = CRC.CRC8(datas, 0, datas.Count() - 1);
                    if (datas.Last() != crc)
                    {//CRC出错
                        ErrCnt++;
                    }
                    else
                    {//CRC正确
                        var systick = datas[0];
                        // Bit 7 of the first byte, as read by CHECKBIT, routes the packet, and
                        // CLEARBIT leaves the 7-bit tick.
                        var isAck = MyBase.CHECKBIT(systick, 7);

                        var org_systick = systick;
                        MyBase.CLEARBIT(ref org_systick, 7);

                        if (Now == DateTime.MinValue)
                        {
                            Now = DateTime.Now;
                            ResetCnt++;
                        }
                        else
                        {
                            var systickInc = CalSystickInc(org_systick);
                            // A step of more than 50 ticks is treated as lost sync, so buffered
                            // samples are dropped and Now is re-anchored.
                            if (systickInc > 50)
                            {
                                Clear();
                                Now = DateTime.Now;
                                ResetCnt++;
                            }
                            else
                            {
                                Now += TimeSpan.FromMilliseconds(systickInc);
                            }

                        }


                        // Updated on every valid packet, including after a re-anchor, so the next
                        // step is measured from here.
                        last_systick = org_systick;

                        if (!isAck)
                        {
                            ParseDataPack(datas);
                        }
                        else
                        {
                            ParseFuncPack(datas);
                        }


                    }
                }

            }
        }

        /// <summary>
        /// Forward distance on a tick that wraps at 128. Example: a last tick of 120 and a new tick
        /// of 5 give 5 - 120 = -115, and adding 128 gives 13.
        /// </summary>
        private int CalSystickInc(byte systick)
        {
            int inc = systick - last_systick;
            if (inc < 0)
                inc += 128;
            return inc;
        }

        /// <summary>
        /// After the tick comes a state byte whose bits 7 to 3 flag In, ENC1, ENC2, Out and AD2.
        /// Then come AD, always present, and the flagged fields in the order ENC1, ENC2, In, Out,
        /// AD2, each two bytes in host byte order through BitConverter, and finally the CRC.
        /// </summary>
        private void ParseDataPack(List<byte> datas)
        {
            DataRecPackEvent?.Invoke(this, new PackEventArgs() { Time = DateTime.Now, Pack = datas.ToArray() });


            var buf = datas.ToArray();
            // ParsePack calls this only with more than one byte, so index 1 exists.
            var state = datas[1];
            var hasIn = MyBase.CHECKBIT(state, 7);
            var hasENC1 = MyBase.CHECKBIT(state, 6);
            var hasENC2 = MyBase.CHECKBIT(state, 5);
            var hasOut = MyBase.CHECKBIT(state, 4);
            var hasAD2 = MyBase.CHECKBIT(state, 3);

            int index = 2;

            // fieldCnt counts AD plus each flagged field. Example: state 0xC0 flags In and ENC1,
            // giving 3 fields, so the packet needs 2 + 6 bytes before its CRC, at least 9 bytes in
            // all.
            int fieldCnt = 1;
            if (hasENC1) fieldCnt++;
            if (hasENC2) fieldCnt++;
            if (hasIn) fieldCnt++;
            if (hasOut) fieldCnt++;
            if (hasAD2) fieldCnt++;

            //最后一个字节为CRC
            if (index + fieldCnt * 2 > buf.Length - 1)
            {//数据长度不足
                ErrCnt++;
                return;
            }

            AD = BitConverter.ToUInt16(buf, index);
            index += 2;

            if (hasENC1)
            {
                ENC1 = BitConverter.ToUInt16(buf, index);
                index += 2;
            }
            if (hasENC2)
            {
                ENC2 = BitConverter.ToUInt16(buf, index);
                index += 2;
            }
            if (hasIn)
            {
                In = BitConverter.ToUInt16(buf, index);
                index += 2;
            }
            if (hasOut)
            {
                Out = BitConverter.ToUInt16(buf, index);
                index += 2;
            }
            if (hasAD2)
            {
                AD2 = BitConverter.ToUInt16(buf, index);
                index += 2;
            }


            // Fields absent from this packet keep their previous value, so the buffers repeat that
            // value.
            ADs.Add(AD);
            AD2s.Add(AD2);
            ENC1s.Add(ENC1);
            ENC2s.Add(ENC2);
            Ins.Add(In);

            // Each batch of 200 samples is handed over as array copies, then the buffers start
            // again empty.
            if (ADs.Count >= 200)
            {

                this.TimeGridEvent?.Invoke(this, new TimeGridEventArgs()
                {
                    ADs = ADs.ToArray(),
                    AD2s = AD2s.ToArray(),
                    ENC1s = ENC1s.ToArray(),
                    ENC2s = ENC2s.ToArray(),
                    Ins = Ins.ToArray()
                });


                ADs.Clear();
                AD2s.Clear();
                ENC1s.Clear();
                ENC2s.Clear();
                Ins.Clear();
            }

        }

        /// <summary>
        /// Called on a tick jump; it drops a partial batch so the batch does not mix samples from
        /// before and after the jump.
        /// </summary>
        private void Clear()
        {
            this.Now = DateTime.MinValue;


            ADs.Clear();
            AD2s.Clear();
            ENC1s.Clear();
            ENC2s.Clear();
            Ins.Clear();
        }

        private void ParseFuncPack(List<byte> datas)
        {
            FuncRecPackEvent?.Invoke(this, new PackEventArgs() { Time = DateTime.Now, Pack = datas.ToArray() });
        }

        /// <summary>
        /// Changes the caller's list in place: 0x80 goes in front and a CRC8 over all the bytes is
        /// appended. Example: [01 02] becomes [80 01 02 crc] before encoding.
        /// </summary>
        public void Send(List<byte> datas)
        {
            // 0x80 has bit 7 set, the bit that ParsePack reads as isAck on incoming packets, and a
            // tick of zero.
            datas.Insert(0, 0x80);


            var crc = CRC.CRC8(datas, 0, datas.Count);
            datas.Add(crc);


            // Raised before the comm check, so listeners see the packet even when nothing is sent.
            FuncSendPackEvent?.Invoke(this, new PackEventArgs() { Time = DateTime.Now, Pack = datas.ToArray() });



            //hdlc
            ProtocolCommon.Data2Pdu(datas, out List<byte> buf);
            buf.Add(0x7E);


            if (this.comm == null)
                return;

            // Both comm types drop the bytes while not connected.
            this.comm.SendMsg(buf.ToArray());
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }


    }


}
