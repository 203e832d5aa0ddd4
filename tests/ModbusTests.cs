/*
 * Tests the Modbus masters and slaves, both over TCP and over an in-memory scripted link. The
 * blocking masters (ModbusAscii, ModbusRtu) and the queued ones (ModbusAsciiAsync, ModbusRtuAsync,
 * the connector) run against ModbusDevice. Its register array lets a test check writes directly,
 * and its Answers set decides which station numbers get replies. ScriptedComm answers each write
 * at once through a function, and AsciiFrame and RtuFrame build well-formed replies, so parsing,
 * resends and partial frames can be tested without sockets. Unserved stations and dropped frames
 * drive the timeout and retry paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GeneralGommunication;
using Xunit;

namespace Tests
{
    public class ModbusTests
    {
        /// <summary>
        /// Starts a client and waits up to 8000 for the connection; on failure client.ErrMsg
        /// becomes the assertion message.
        /// </summary>
        static GComm_TcpClient Connect(string addr)
        {
            var client = new GComm_TcpClient { Addr = addr };
            client.Start();
            Assert.True(PumpHelper.Until(() => client.IsConnected, 8000), client.ErrMsg);
            return client;
        }

        [Fact]
        public void Ascii_WriteThenReadBack_AndRefusedDevice()
        {
            using (var device = new ModbusDevice(() => new ModbusAsciiServer()))
            {
                // the listener still accepts after more than a second without a connection
                PumpHelper.For(1500);
                var client = Connect(device.Addr);
                var modbus = new ModbusAscii();
                modbus.Init(client);
                Assert.True(modbus.IsCommConnected);
                try
                {
                    // Do_10 writes 0x1234, 0xABCD and 7 into registers 2 to 4 of station 1, and
                    // Do_03 reads the same three back.
                    Assert.True(modbus.Do_10(1, 2, new ushort[] { 0x1234, 0xABCD, 7 }), modbus.ErrMsg);
                    Assert.True(modbus.Do_03(1, 2, 3, out List<ushort> values), modbus.ErrMsg);
                    Assert.Equal(new ushort[] { 0x1234, 0xABCD, 7 }, values);
                    Assert.False(modbus.IsError);

                    // Do_06 changes register 3 alone, which shows in the device array as the
                    // middle of registers 2 to 4.
                    Assert.True(modbus.Do_06(1, 3, 0x5555), modbus.ErrMsg);
                    Assert.Equal(new ushort[] { 0x1234, 0x5555, 7 }, device.Regs.Skip(2).Take(3));

                    // Station 9 is not in Answers, so the device handler refuses it and no reply
                    // comes. The master reports TimeOut, IsError is set, and the out list is null.
                    Assert.False(modbus.Do_03(9, 0, 1, out values));
                    Assert.Equal(ErrorType.TimeOut, modbus.Error);
                    Assert.True(modbus.IsError);
                    Assert.Null(values);

                    // the master notices the device closing the link
                    device.Dispose();
                    // Waits until both the TCP client and the master see the link closed.
                    Assert.True(PumpHelper.Until(() => !client.IsConnected && !modbus.IsCommConnected));
                }
                finally { client.Stop(); }
            }
        }

        [Fact]
        public void Rtu_WriteThenReadBack()
        {
            using (var device = new ModbusDevice(() => new ModbusRtuServer()))
            {
                var client = Connect(device.Addr);
                var modbus = new ModbusRtu();
                modbus.Init(client);
                try
                {
                    // both ends of the link stay connected through more than a second of silence
                    PumpHelper.For(1500);

                    Assert.True(modbus.Do_10(1, 0, new ushort[] { 10, 20 }), modbus.ErrMsg);
                    Assert.True(modbus.Do_03(1, 0, 2, out List<ushort> values), modbus.ErrMsg);
                    Assert.Equal(new ushort[] { 10, 20 }, values);
                    Assert.True(modbus.Do_06(1, 1, 21), modbus.ErrMsg);
                    Assert.Equal(21, device.Regs[1]);
                    // Station 2 is not served, so this read also ends in TimeOut.
                    Assert.False(modbus.Do_03(2, 0, 1, out values));
                    Assert.Equal(ErrorType.TimeOut, modbus.Error);

                    // the device side notices the master closing the link
                    client.Stop();
                    // device.Servers holds the server made for each accepted socket, so every one
                    // of them must report disconnected.
                    Assert.True(PumpHelper.Until(() => device.Servers.All(server => !server.IsConnected)));
                }
                finally { client.Stop(); }
            }
        }

        [Fact]
        public void AsciiAsync_QueuedInOrder_ThenSilentDeviceGivenUp()
        {
            using (var device = new ModbusDevice(() => new ModbusAsciiServer()))
            {
                // The temp file path is where this connector's Save and Load keep its settings.
                var connector = new ModbusAsciiAsyncConnector(Path.GetTempFileName());
                connector.Init();
                var modbus = connector.Modbus;
                var events = new List<string>();
                var sent = new List<string>();
                // DeviceConnectEvent reports each station's connection change as "station:state".
                // Sent frames are kept as ASCII text so they can be counted per station.
                modbus.DeviceConnectEvent += (s, e) => events.Add($"{e.deviceNo}:{e.isConnected}");
                modbus.SendMsgEvent += (s, buf) => sent.Add(Encoding.ASCII.GetString(buf));
                connector.Connect(device.Addr);
                try
                {
                    Assert.True(PumpHelper.Until(() => connector.IsConnected, 8000));

                    var answers = new List<string>();
                    // AddTran queues transactions, which run in queue order. The read therefore
                    // sees the 3 and 4 just written, and the answers arrive as write, then
                    // read3,4.
                    modbus.AddTran(modbus.Do_10(1, 0, new ushort[] { 3, 4 }, "write", (ctx, ret) => answers.Add((string)ctx), "write"));
                    modbus.AddTran(modbus.Do_03(1, 0, 2, "read", values => values.ToArray(),
                        (ctx, ret) => answers.Add((string)ctx + string.Join(",", (ushort[])ret)), "read"));
                    Assert.True(PumpHelper.Until(() => answers.Count == 2));
                    Assert.Equal(new[] { "write", "read3,4" }, answers);
                    // Station 1 is reported connected only once, on its first reply.
                    Assert.Equal(new[] { "1:True" }, events);
                    Assert.True(modbus.IsConnected(1));
                    Assert.False(modbus.IsBusy());

                    // station 5 answers once, then falls silent
                    device.Answers.Add(5);
                    modbus.AddTran(modbus.Do_06(5, 0, 1, "first", (ctx, ret) => answers.Add("first"), null));
                    Assert.True(PumpHelper.Until(() => events.Contains("5:True")));
                    // Station 5 loses its entry after the first reply, and sent is cleared so only
                    // frames for the next request are counted.
                    device.Answers.Remove(5);
                    sent.Clear();
                    modbus.AddTran(modbus.Do_06(5, 0, 2, "second", (ctx, ret) => answers.Add("second"), null));
                    Assert.True(PumpHelper.Until(() => events.Contains("5:False")));
                    PumpHelper.For(300);
                    // ASCII frames start with ':' followed by the station as two hex digits, so
                    // ":05" counts station 5's frames. The request goes out three times before the
                    // master gives up, reports 5:False and skips the callback, and the 300 pause
                    // shows no further resend.
                    Assert.Equal(3, sent.Count(m => m.StartsWith(":05")));
                    Assert.DoesNotContain("second", answers);
                    Assert.False(modbus.IsConnected(5));
                    Assert.False(modbus.IsBusy());
                }
                finally { connector.Disconnect(); }
            }
        }

        [Fact]
        public void RtuAsync_ReadAnsweredThroughCallback()
        {
            using (var device = new ModbusDevice(() => new ModbusRtuServer()))
            {
                device.Regs[4] = 44;
                var client = Connect(device.Addr);
                var modbus = new ModbusRtuAsync();
                modbus.SendMsgEvent += (s, buf) => client.Write(buf);
                client.DataReceived += (s, buf) => modbus.RecMsg(buf);
                object result = null;
                try
                {
                    // Reading two registers from address 3 makes register 4, set to 44, the second
                    // value. The lambda turns the list into the array handed to the callback,
                    // giving {0, 44}.
                    modbus.AddTran(modbus.Do_03(1, 3, 2, "read", values => values.ToArray(), (ctx, ret) => result = ret, null));
                    Assert.True(PumpHelper.Until(() => result != null));
                    Assert.Equal(new ushort[] { 0, 44 }, result);
                    Assert.True(modbus.IsConnected(1));
                }
                finally { client.Stop(); }
            }
        }

        /// <summary>
        /// A link whose far end is a function: each write is answered at once with its result.
        /// </summary>
        class ScriptedComm : IGeneralComm
        {
            /// <summary>
            /// Maps each written frame to the reply that comes back.
            /// </summary>
            readonly Func<byte[], byte[]> answer;
            public ScriptedComm(Func<byte[], byte[]> answer) { this.answer = answer; }
            public string Addr { get; set; }
            public bool IsError => false;
            public string ErrMsg => null;
            public bool IsConnected => true;
            public bool IsRunning => true;
            public event IGeneralCommDataReceivedHandler DataReceived;
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged { add { } remove { } }
            public void Start() { }
            public void Stop() { }
            public void DiscardInBuffer() { }
            /// <summary>
            /// The reply is raised synchronously inside Write, before Write returns.
            /// </summary>
            public void Write(IEnumerable<byte> buf) => DataReceived?.Invoke(this, answer(buf.ToArray()));
        }

        /// <summary>
        /// Builds an ASCII frame: ':' then the data and its LRC8 as hex text, then CR LF.
        /// </summary>
        static byte[] AsciiFrame(params byte[] data) =>
            new byte[] { 0x3A }.Concat(ProtocolModbusCommon.HexToAscii(data.Concat(new[] { ProtocolModbusCommon.LRC8(data, 0, data.Length) }).ToArray()))
                .Concat(new byte[] { 0x0D, 0x0A }).ToArray();

        /// <summary>
        /// Builds an RTU frame: the data, then its CRC16 low byte first.
        /// </summary>
        static byte[] RtuFrame(params byte[] data) =>
            data.Concat(ProtocolModbusCommon.GetBytes_Little_Endian(ProtocolModbusCommon.CRC16(data, 0, data.Length))).ToArray();

        [Fact]
        public void CoilWrites_TakeTheirReplies_AndNonHexReplyFails()
        {
            // 05 is echoed; 0F is answered with address, function, start and count
            var ascii = new ModbusAscii();
            // In an ASCII request, index 4 is the second hex digit of the function code, so '5'
            // picks function 05, which is echoed. Otherwise the 12 hex characters after ':' decode
            // to six bytes (station, function, start, count), which are reframed as the reply.
            ascii.Init(new ScriptedComm(req => req[4] == (byte)'5' ? req : AsciiFrame(ProtocolModbusCommon.Ascii2Hex(req, 1, 12))));
            Assert.True(ascii.Do_05(1, 7, true), ascii.ErrMsg);
            Assert.True(ascii.Do_0F(1, 7, new List<bool> { true, false, true }), ascii.ErrMsg);

            var rtu = new ModbusRtu();
            // RTU byte 1 is the function code. For 0F, the first six request bytes come back with
            // a fresh CRC.
            rtu.Init(new ScriptedComm(req => req[1] == 0x05 ? req : RtuFrame(req.Take(6).ToArray())));
            Assert.True(rtu.Do_05(1, 7, true), rtu.ErrMsg);
            Assert.True(rtu.Do_0F(1, 7, new List<bool> { true, false, true }), rtu.ErrMsg);

            var noisy = AsciiFrame(1, 3, 2, 0, 5);
            // After ':' and the pairs 01, 03, 02, index 7 is the high digit of the register value
            // 0x0005. 'G' is not hex, so parsing fails with ErrorType.Unknown rather than timing
            // out.
            noisy[7] = (byte)'G';
            ascii = new ModbusAscii();
            ascii.Init(new ScriptedComm(req => noisy));
            Assert.False(ascii.Do_03(1, 0, 1, out _));
            Assert.Equal(ErrorType.Unknown, ascii.Error);
        }

        [Fact]
        public void AsciiAsync_PartialReplyBeforeResend_IsDropped()
        {
            var modbus = new ModbusAsciiAsync();
            int sent = 0;
            object answer = null;
            modbus.SendMsgEvent += (s, buf) => { if (buf != null) sent++; };
            modbus.DeviceConnectEvent += (s, e) => { };
            modbus.AddTran(modbus.Do_03(1, 0, 1, "read", values => values.ToArray(), (ctx, ret) => answer = ret, null));
            Assert.True(PumpHelper.Until(() => sent == 1));
            var reply = AsciiFrame(1, 3, 2, 0, 5);
            // Only five characters of the reply arrive before the master resends. The full reply
            // sent after the resend is parsed on its own, so the fragment was dropped rather than
            // joined to it.
            modbus.RecMsg(reply.Take(5).ToArray());
            Assert.True(PumpHelper.Until(() => sent == 2));
            modbus.RecMsg(reply);
            Assert.True(PumpHelper.Until(() => answer != null));
            Assert.Equal(new ushort[] { 5 }, answer);
        }

        [Fact]
        public void Slaves_FrameAfterPause_AndSplitRequest_Answered()
        {
            var replies = new List<byte[]>();
            ModbusRegReadWriteHandler access = (device, addr, values) => true;

            var ascii = new ModbusAsciiServer();
            ascii.Init(access, access, buf => replies.Add(buf.ToArray()), out var asciiRec);
            // a longer frame broken off, then after a pause a shorter one
            asciiRec(AsciiFrame(1, 0x10, 0, 0, 0, 3, 6, 0, 1, 0, 2, 0, 3).Take(30));
            // After more than a second, the complete read frame gets the only reply, so the
            // broken-off write fragment was thrown away, not joined to it.
            System.Threading.Thread.Sleep(1100);
            asciiRec(AsciiFrame(1, 3, 0, 0, 0, 1));
            Assert.Single(replies);

            var rtu = new ModbusRtuServer();
            rtu.Init(access, access, buf => { lock (replies) replies.Add(buf.ToArray()); }, out var rtuRec);
            var request = RtuFrame(1, 3, 0, 0, 0, 2);
            // The RTU request is fed in two chunks split at byte 5 and still gets one reply, with
            // function code 03 at index 1. The list already holds the ASCII reply, hence a count
            // of 2. The extra 100 pause checks that no second reply follows.
            rtuRec(request.Take(5));
            rtuRec(request.Skip(5));
            Assert.True(PumpHelper.Until(() => replies.Count == 2, 8000));
            PumpHelper.For(100);
            Assert.Equal(2, replies.Count);
            Assert.Equal(0x03, replies[1][1]);
        }

        [Fact]
        public void RtuAsync_GoodReplyResetsRetries()
        {
            var modbus = new ModbusRtuAsync();
            var slave = new ModbusRtuServer();
            ModbusRegReadWriteHandler access = (device, addr, values) => true;
            slave.Init(access, access, buf => modbus.RecMsg(buf.ToArray()), out var slaveRec);
            int drop = 1;
            // The first send after drop is set to 1 takes it to 0 and is lost. The resend takes it
            // below 0 and reaches the slave, whose reply goes straight back into RecMsg.
            modbus.SendMsgEvent += (s, buf) => { if (buf != null && System.Threading.Interlocked.Decrement(ref drop) < 0) slaveRec(buf); };
            int answers = 0;
            modbus.AddTran(modbus.Do_03(1, 0, 1, "first", values => values.ToArray(), (ctx, ret) => answers++, null));
            Assert.True(PumpHelper.Until(() => answers == 1, 8000));
            // one more lost request is sent again, not given up
            drop = 1;
            // The second request also loses its first send, and it must still be answered after
            // its resend.
            modbus.AddTran(modbus.Do_03(1, 0, 1, "second", values => values.ToArray(), (ctx, ret) => answers++, null));
            Assert.True(PumpHelper.Until(() => answers == 2, 8000));
        }

        [Fact]
        public void Connector_SaveThenLoad_RestoresAddr()
        {
            var path = Path.GetTempFileName();
            var connector = new ModbusAsciiAsyncConnector(path) { Addr = "127.0.0.1:1502" };
            // Save writes Addr to the file given to the constructor. A new connector on the same
            // path reads it back with Load, and Load on a missing file returns false.
            connector.Save();
            var loaded = new ModbusAsciiAsyncConnector(path);
            Assert.True(loaded.Load());
            Assert.Equal("127.0.0.1:1502", loaded.Addr);
            Assert.False(new ModbusAsciiAsyncConnector(path + ".none").Load());
            File.Delete(path);
        }
    }
}
