using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Devices;
using Misc;
using Xunit;
using ZennoVia;

namespace Tests
{
    public class BoardClientTests
    {
        [Fact]
        public void ReadsPackets_TimeGrid_FunctionPacketsAndStop()
        {
            int port = ModbusDevice.FreePort();
            var listen = Dev7EHost.Listen<BoardDevice>(port, d => d.Step());
            var client = new QuaviVo2021ServiceClient { Addr = "127.0.0.1:" + port };
            TimeGridEventArgs grid = null;
            PackEventArgs sentPack = null, recPack = null;
            int rawPacks = 0, escapedPacks = 0;
            // Only the first grid is kept, so later events cannot replace the one under check.
            client.TimeGridEvent += (s, e) => grid = grid ?? e;
            client.FuncSendPackEvent += (s, e) => sentPack = e;
            client.FuncRecPackEvent += (s, e) => recPack = e;
            client.RecPackEvent += (s, e) => { rawPacks++; if (e.Pack.Contains((byte)0x7D)) escapedPacks++; };
            try
            {
                client.Start();
                Assert.True(PumpHelper.Until(() => grid != null && client.CommSpeed > 0, 8000));
                Assert.True(client.IsRunning);
                foreach (var channel in new[] { grid.ADs, grid.AD2s, grid.ENC1s, grid.ENC2s, grid.Ins })
                    Assert.Equal(200, channel.Length);
                for (int i = 1; i < 200; i++)
                {
                    Assert.Equal((ushort)(grid.ADs[i - 1] + 37), grid.ADs[i]);
                    Assert.Equal((ushort)(grid.ENC1s[i - 1] + 1), grid.ENC1s[i]);
                }
                // ENC2 is sent as 1000 - ENC1, so their ushort sum is 1000 at each point.
                Assert.All(Enumerable.Range(0, 200), i => Assert.Equal((ushort)1000, (ushort)(grid.ENC1s[i] + grid.ENC2s[i])));
                Assert.True(escapedPacks > 0);
                Assert.Equal(0x00F0, client.Out);
                Assert.NotEqual(DateTime.MinValue, client.Now);
                // The first packet counts as one reset, and ErrCnt 0 means no packet failed its
                // checks.
                Assert.Equal(1, client.ResetCnt);
                Assert.Equal(0, client.ErrCnt);
                Assert.True(client.PackSpeed > 0);

                // Str2Hex reads hex pairs and \S(...) as literal text, giving 01 02 'a' 'b'.
                Assert.True(HexAndStr.Str2Hex(@"01 02 \S(ab)", out var payload, out _));
                client.Send(payload);
                var expected = new byte[] { 0x80, 0x01, 0x02, (byte)'a', (byte)'b' };
                // The client sends the payload behind a 0x80 lead byte and appends the CRC-8 of
                // those five bytes.
                Assert.Equal(expected.Concat(new[] { CRC.CRC8(expected, 0, 5) }), sentPack.Pack);
                Assert.True(PumpHelper.Until(() => recPack != null));
                // The answer's lead byte has bit 7 set, its next four bytes echo the payload, and
                // its last byte is the CRC-8 of the first five.
                Assert.True(MyBase.CHECKBIT(recPack.Pack[0], 7));
                Assert.Equal(expected.Skip(1), recPack.Pack.Skip(1).Take(4));
                Assert.Equal(recPack.Pack.Last(), CRC.CRC8(recPack.Pack, 0, 5));

                client.Stop();
                Assert.False(client.IsRunning);
                // After Stop, 200 ms lets packets already in flight drain; the count must then
                // stay the same for 300 ms more.
                PumpHelper.For(200);
                int count = rawPacks;
                PumpHelper.For(300);
                Assert.Equal(count, rawPacks);
            }
            finally { listen.Stop(); }
        }

        /// <summary>
        /// Builds a board frame: CRC-8 appended (inverted with 0xFF when badCrc), escaped by
        /// Data2Pdu, then closed by 0x7E.
        /// </summary>
        static byte[] Frame(byte[] data, bool badCrc = false)
        {
            var withCrc = data.Concat(new[] { (byte)(CRC.CRC8(data, 0, data.Length) ^ (badCrc ? 0xFF : 0)) });
            ProtocolCommon.Data2Pdu(withCrc, out var pdu);
            pdu.Add(0x7E);
            return pdu.ToArray();
        }

        [Fact]
        public void BadCrc_ShortPacket_AndTickJump()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new QuaviVo2021ServiceClient { Addr = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port };
            try
            {
                client.Start();
                var board = listener.AcceptSocket();
                // AD is read whatever the flags say; flag 0x40 adds ENC1, so this frame carries AD
                // 100 and ENC1 5 as little-endian words.
                board.Send(Frame(new byte[] { 1, 0x40, 100, 0, 5, 0 }));
                Assert.True(PumpHelper.Until(() => client.AD == 100 && client.ENC1 == 5));
                Assert.Equal(1, client.ResetCnt);

                board.Send(Frame(new byte[] { 2, 0x00, 200, 0 }, badCrc: true));
                // Inverting the CRC makes this frame count as one error.
                Assert.True(PumpHelper.Until(() => client.ErrCnt == 1));
                // In and ENC1 flagged, but only AD sent
                board.Send(Frame(new byte[] { 3, 0xC0, 44, 1 }));
                Assert.True(PumpHelper.Until(() => client.ErrCnt == 2));
                // Neither rejected frame changed the values or the reset count.
                Assert.Equal(100, client.AD);
                Assert.Equal(5, client.ENC1);
                Assert.Equal(1, client.ResetCnt);

                // The tick jumps from 3 to 63, which the client counts as a reset while still
                // taking the frame: AD = 144 + 1 * 256 = 400.
                board.Send(Frame(new byte[] { 3 + 60, 0x00, 144, 1 }));
                Assert.True(PumpHelper.Until(() => client.ResetCnt == 2));
                Assert.Equal(400, client.AD);
                board.Close();
            }
            finally
            {
                client.Stop();
                listener.Stop();
            }
        }

        [Fact]
        public void Init_SavesAddrAndReadsItBack()
        {
            // With a fresh temporary directory as the current directory, quavivo2021.json is
            // absent and Init starts from the default address.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            var old = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = dir;
                var first = new QuaviVo2021ServiceClient();
                first.Init();
                Assert.Equal("COM14", first.Addr);
                // Setting Addr writes the file at once, with no separate save call.
                first.Addr = "127.0.0.1:20006";
                Assert.Contains("127.0.0.1:20006", File.ReadAllText("quavivo2021.json"));

                // A second client reads back the address the first one saved.
                var second = new QuaviVo2021ServiceClient();
                second.Init();
                Assert.Equal("127.0.0.1:20006", second.Addr);
            }
            finally { Environment.CurrentDirectory = old; }
        }
    }
}
