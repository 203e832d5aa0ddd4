using System;
using System.IO;
using Devices;
using GeneralGommunication;
using Xunit;
using ZaldaTo;

namespace Tests
{
    public class ZaldaToTests
    {
        static SourceDevice StartSource(out string addr)
        {
            int port = ModbusDevice.FreePort();
            addr = "127.0.0.1:" + port;
            var source = new SourceDevice(port, 1);
            source.Start();
            return source;
        }

        static ModbusAsciiAsyncConnector Connect(string addr)
        {
            var connector = new ModbusAsciiAsyncConnector(Path.GetTempFileName());
            connector.Init();
            connector.Connect(addr);
            Assert.True(PumpHelper.Until(() => connector.IsConnected, 8000));
            return connector;
        }

        [Fact]
        public void Core_SetParamThenGetParam_AndSaveParam()
        {
            var source = StartSource(out string addr);
            var connector = Connect(addr);
            try
            {
                var core = new ZaldaToCore { ID = 1 };
                core.Init(connector.Modbus);
                var other = new ZaldaToCore { ID = 2 };
                other.Init(connector.Modbus);

                bool set = false, saved = false;
                GetParam_Response got = null;
                core.SetParam(60000, 70000, 3, 0x12345678, 5, 6, (ctx, ret) => set = true, null);
                core.GetParam((ctx, ret) => got = (GetParam_Response)ret, null);
                core.SaveParam((ctx, ret) => saved = true, null);
                Assert.True(PumpHelper.Until(() => saved));
                Assert.True(set);
                Assert.Equal(new uint[] { 60000, 70000, 3, 0x12345678, 5, 6 },
                    new[] { got.HvSet, got.IanSet, got.IlimSet, got.HvMax, got.IanMax, got.IpreSet });
                Assert.Equal(0x8000, source.Regs[0]);
                Assert.True(core.IsConnected);

                // the event for station 1 leaves the core of station 2 as it was
                Assert.False(other.IsConnected);
                Assert.Null(other.ErrMsg);
                Assert.Equal(0, other.ErrCnt);
            }
            finally
            {
                connector.Disconnect();
                source.Stop();
            }
        }

        [Fact]
        public void Unit_PollsLiveValues_AndUnansweredUnitStaysOffline()
        {
            var source = StartSource(out string addr);
            var connector = Connect(addr);
            try
            {
                var unit = new ZaldaToUnit();
                unit.Init(connector, TimeSpan.FromMilliseconds(100));
                unit.ID = 1;
                var silent = new ZaldaToUnit();
                silent.Init(connector, TimeSpan.FromMilliseconds(100));
                silent.ID = 7;
                Assert.Equal(TimeSpan.FromMilliseconds(100), unit.UpdateInterval);

                unit.Core.SetParam(25000, 80000, 0, 0, 0, 0, null, null);
                Assert.True(PumpHelper.Until(() => unit.HvCurrent == 25000 && unit.IanCurrent == 80000, 8000));
                Assert.True(unit.IsConnected);

                unit.Core.SetParam(100, 200, 0, 0, 0, 0, null, null);
                Assert.True(PumpHelper.Until(() => unit.HvCurrent == 100 && unit.IanCurrent == 200, 8000));
                Assert.False(silent.IsConnected);
                Assert.Equal(0u, silent.HvCurrent);
            }
            finally
            {
                connector.Disconnect();
                source.Stop();
            }
        }
    }
}
