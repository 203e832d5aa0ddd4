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
                    Assert.True(modbus.Do_10(1, 2, new ushort[] { 0x1234, 0xABCD, 7 }), modbus.ErrMsg);
                    Assert.True(modbus.Do_03(1, 2, 3, out List<ushort> values), modbus.ErrMsg);
                    Assert.Equal(new ushort[] { 0x1234, 0xABCD, 7 }, values);
                    Assert.False(modbus.IsError);

                    Assert.True(modbus.Do_06(1, 3, 0x5555), modbus.ErrMsg);
                    Assert.Equal(new ushort[] { 0x1234, 0x5555, 7 }, device.Regs.Skip(2).Take(3));

                    Assert.False(modbus.Do_03(9, 0, 1, out values));
                    Assert.Equal(ErrorType.TimeOut, modbus.Error);
                    Assert.True(modbus.IsError);
                    Assert.Null(values);

                    // the master notices the device closing the link
                    device.Dispose();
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
                    Assert.False(modbus.Do_03(2, 0, 1, out values));
                    Assert.Equal(ErrorType.TimeOut, modbus.Error);

                    // the device side notices the master closing the link
                    client.Stop();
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
                var connector = new ModbusAsciiAsyncConnector(Path.GetTempFileName());
                connector.Init();
                var modbus = connector.Modbus;
                var events = new List<string>();
                var sent = new List<string>();
                modbus.DeviceConnectEvent += (s, e) => events.Add($"{e.deviceNo}:{e.isConnected}");
                modbus.SendMsgEvent += (s, buf) => sent.Add(Encoding.ASCII.GetString(buf));
                connector.Connect(device.Addr);
                try
                {
                    Assert.True(PumpHelper.Until(() => connector.IsConnected, 8000));

                    var answers = new List<string>();
                    modbus.AddTran(modbus.Do_10(1, 0, new ushort[] { 3, 4 }, "write", (ctx, ret) => answers.Add((string)ctx), "write"));
                    modbus.AddTran(modbus.Do_03(1, 0, 2, "read", values => values.ToArray(),
                        (ctx, ret) => answers.Add((string)ctx + string.Join(",", (ushort[])ret)), "read"));
                    Assert.True(PumpHelper.Until(() => answers.Count == 2));
                    Assert.Equal(new[] { "write", "read3,4" }, answers);
                    Assert.Equal(new[] { "1:True" }, events);
                    Assert.True(modbus.IsConnected(1));
                    Assert.False(modbus.IsBusy());

                    // station 5 answers once, then falls silent
                    device.Answers.Add(5);
                    modbus.AddTran(modbus.Do_06(5, 0, 1, "first", (ctx, ret) => answers.Add("first"), null));
                    Assert.True(PumpHelper.Until(() => events.Contains("5:True")));
                    device.Answers.Remove(5);
                    sent.Clear();
                    modbus.AddTran(modbus.Do_06(5, 0, 2, "second", (ctx, ret) => answers.Add("second"), null));
                    Assert.True(PumpHelper.Until(() => events.Contains("5:False")));
                    PumpHelper.For(300);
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
                    modbus.AddTran(modbus.Do_03(1, 3, 2, "read", values => values.ToArray(), (ctx, ret) => result = ret, null));
                    Assert.True(PumpHelper.Until(() => result != null));
                    Assert.Equal(new ushort[] { 0, 44 }, result);
                    Assert.True(modbus.IsConnected(1));
                }
                finally { client.Stop(); }
            }
        }

        [Fact]
        public void Connector_SaveThenLoad_RestoresAddr()
        {
            var path = Path.GetTempFileName();
            var connector = new ModbusAsciiAsyncConnector(path) { Addr = "127.0.0.1:1502" };
            connector.Save();
            var loaded = new ModbusAsciiAsyncConnector(path);
            Assert.True(loaded.Load());
            Assert.Equal("127.0.0.1:1502", loaded.Addr);
            Assert.False(new ModbusAsciiAsyncConnector(path + ".none").Load());
            File.Delete(path);
        }
    }
}
