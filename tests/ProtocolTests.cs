using System.Collections.Generic;
using System.Linq;
using System.Text;
using GeneralGommunication;
using Xunit;

namespace Tests
{
    public class ProtocolTests
    {
        static byte[] A(string s) => Encoding.ASCII.GetBytes(s);

        [Fact]
        public void Crc16_CheckValueAndFrameOrder()
        {
            Assert.Equal(0x4B37, ProtocolModbusCommon.CRC16(A("123456789"), 0, 9));
            // read holding register 0 of device 1: 01 03 00 00 00 01 84 0A (CRC low byte first)
            var frame = new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01 };
            var crc = ProtocolModbusCommon.CRC16(frame, 0, 6);
            Assert.Equal(new byte[] { 0x84, 0x0A }, ProtocolModbusCommon.GetBytes_Little_Endian(crc));
        }

        [Fact]
        public void Lrc8_OfModbusFrame()
        {
            // the Modbus ASCII example frame :1103006B00037E
            var bin = new byte[] { 0x11, 0x03, 0x00, 0x6B, 0x00, 0x03 };
            Assert.Equal(0x7E, ProtocolModbusCommon.LRC8(bin, 0, 6));
            Assert.Equal(0x00, ProtocolModbusCommon.LRC8(bin.Concat(new byte[] { 0x7E }), 0, 7));
        }

        [Fact]
        public void AsciiHexConversions_AndNullOnBadInput()
        {
            Assert.Equal((byte)0x1A, ProtocolModbusCommon.Ascii2Hex(A(":1a"), 1));
            Assert.Null(ProtocolModbusCommon.Ascii2Hex(A("1G"), 0));
            Assert.Null(ProtocolModbusCommon.Ascii2Hex(A(" 1"), 0));
            Assert.Equal(new byte[] { 0x01, 0xFF }, ProtocolModbusCommon.Ascii2Hex(A(":01FF\r\n"), 1, 4));
            Assert.Null(ProtocolModbusCommon.Ascii2Hex(A("01F"), 0, 3));
            Assert.Null(ProtocolModbusCommon.Ascii2Hex(A("01FZ"), 0, 4));

            Assert.Equal(A("1AFF"), ProtocolModbusCommon.HexToAscii(new List<byte> { 0x1A, 0xFF }));
            Assert.Equal(A("FF"), ProtocolModbusCommon.HexToAscii(new byte[] { 0x1A, 0xFF, 0x00 }, 1, 1));
            Assert.Equal(A("0B"), ProtocolModbusCommon.HexToAscii((byte)0x0B));
            Assert.Equal("3A 41", ProtocolModbusCommon.ToString_Bytes2Hex(A(":A")));
            Assert.Equal(":A", ProtocolModbusCommon.ToString_Bytes2Ascii(A(":A")));
            Assert.Equal("41 [41(A)]", ProtocolModbusCommon.ToString_Bytes2HexAndAscii(A("A")));
        }

        [Fact]
        public void ByteOrder_AndU16U32RoundTrip()
        {
            Assert.Equal(new byte[] { 0x12, 0x34 }, ProtocolModbusCommon.GetBytes_Big_endian(0x1234));
            Assert.Equal(0x1234, ProtocolModbusCommon.ToUInt16_Big_Endian(new byte[] { 0, 0x12, 0x34 }, 1));
            Assert.Equal(0x3412, ProtocolModbusCommon.ToUInt16_Little_Endian(new byte[] { 0x12, 0x34 }, 0));

            var words = ProtocolModbusCommon.U32ToU16_Little_Endian(0x12345678).ToList();
            Assert.Equal(new ushort[] { 0x5678, 0x1234 }, words);
            Assert.Equal(0x12345678u, ProtocolModbusCommon.U16ToU32_Little_Endian(new List<ushort> { 0, 0x5678, 0x1234 }, 1));
        }

        [Fact]
        public void Protocol7E_EscapeRoundTrip_AndBadEscape()
        {
            var data = new byte[] { 0x7E, 0x01, 0x7D, 0x02 };
            Protocol7ECommon.Data2Pdu(data, out var pdu);
            Assert.Equal(new byte[] { 0x7E, 0x7D, 0x5E, 0x01, 0x7D, 0x5D, 0x02 }, pdu);
            Assert.True(Protocol7ECommon.Pdu2Data(pdu, out var back));
            Assert.Equal(data, back);
            Assert.False(Protocol7ECommon.Pdu2Data(new byte[] { 0x7E, 0x7D, 0x01 }, out back));
            Assert.False(Protocol7ECommon.Pdu2Data(new byte[] { 0x7E, 0x01, 0x7D }, out back));
        }

        [Fact]
        public void ZennoViaProtocol_EscapeRoundTrip_AndBadEscape()
        {
            var data = new byte[] { 0x7D, 0x7E, 0x80 };
            ZennoVia.ProtocolCommon.Data2Pdu(data, out var pdu);
            Assert.Equal(new byte[] { 0x7E, 0x7D, 0x5D, 0x7D, 0x5E, 0x80 }, pdu);
            Assert.True(ZennoVia.ProtocolCommon.Pdu2Data(pdu, out var back));
            Assert.Equal(data, back);
            Assert.False(ZennoVia.ProtocolCommon.Pdu2Data(new byte[] { 0x7E, 0x7D, 0x11 }, out back));
        }
    }
}
