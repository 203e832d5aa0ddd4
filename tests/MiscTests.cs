/*
 * Unit tests for the Misc helpers, none of which do any I/O. They cover CRC8, Range validity,
 * parsing "host:port" text into an IPEndPoint, text-to-bytes conversion with escapes and back, the
 * small property binding helper, and the bit helpers in MyBase. Each test calls a helper directly
 * and compares it with hand-worked values.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Misc;
using Xunit;

namespace Tests
{
    public class MiscTests
    {
        [Fact]
        public void Crc8_CheckValue()
        {
            // The nine ASCII digits are the usual check input, and 0xF4 is the value this CRC8
            // must give for them.
            Assert.Equal(0xF4, CRC.CRC8(Encoding.ASCII.GetBytes("123456789"), 0, 9));
            // start and len pick the bytes inside a larger buffer
            Assert.Equal(0xF4, CRC.CRC8(Encoding.ASCII.GetBytes("xx123456789yy").ToList(), 2, 9));
        }

        [Fact]
        public void NewRange_IsNotValid_UntilBothEndsSet()
        {
            // A new Range is invalid, and setting only Begin still leaves it invalid.
            var r = new Range();
            Assert.False(r.IsValid);
            r.Begin = 3;
            Assert.False(r.IsValid);
            r.End = 5;
            Assert.True(r.IsValid);
        }

        [Fact]
        public void ToIPEndPoint_PortDefaultAndBadPort()
        {
            var ep = "127.0.0.1:1502".ToIPEndPoint();
            Assert.Equal("127.0.0.1", ep.Address.ToString());
            Assert.Equal(1502, ep.Port);
            // With no port, 20006 is used. A non-numeric port, a port above 65535, or an empty
            // string yields null instead of an exception.
            Assert.Equal(20006, "127.0.0.1".ToIPEndPoint().Port);
            Assert.Null("127.0.0.1:abc".ToIPEndPoint());
            Assert.Null("127.0.0.1:70000".ToIPEndPoint());
            Assert.Null("".ToIPEndPoint());
        }

        [Fact]
        public void Str2Hex_Escapes()
        {
            // Worked through: "01" is one hex byte and \1(0x41) is one byte. \2(0x1234) gives two
            // bytes low first, 34 12, and \4(7) gives four, 07 00 00 00. \S(ab) gives the ASCII of
            // a and b, and "zz", not being hex, gives its ASCII bytes. Spaces only separate
            // tokens.
            Assert.True(HexAndStr.Str2Hex(@"01 \1(0x41) \2(0x1234) \4(7) \S(ab) zz", out List<byte> buf, out string err));
            Assert.Null(err);
            Assert.Equal(new byte[] { 0x01, 0x41, 0x34, 0x12, 7, 0, 0, 0, (byte)'a', (byte)'b', (byte)'z', (byte)'z' }, buf);

            // Each malformed escape makes Str2Hex return false with a message. An unknown escape
            // letter is quoted back in full, while a missing parenthesised value and a non-numeric
            // value each get their own message prefix.
            Assert.False(HexAndStr.Str2Hex(@"\X(1)", out buf, out err));
            Assert.Equal(@"不支持转义 \X(1)", err);
            Assert.False(HexAndStr.Str2Hex(@"\1", out buf, out err));
            Assert.StartsWith("转义格式出错", err);
            Assert.False(HexAndStr.Str2Hex(@"\1(zz)", out buf, out err));
            Assert.StartsWith("不支持转义数值无效", err);
        }

        [Fact]
        public void Hex2Str_Layouts()
        {
            // 0x41 is 'A' and 0x0A is a line feed, which the layouts that show characters print as
            // a blank.
            var buf = new byte[] { 0x41, 0x0A };
            Assert.Equal("41 0A", HexAndStr.Hex2Str2(buf));
            Assert.Equal("41 0A [41(A) 0A( )]", HexAndStr.Hex2Str(buf));
            // Here each byte takes a two-character cell and cells are joined by a space: " A", "
            // ", then two blanks for 0x0A, five characters in all.
            Assert.Equal(" A   ", HexAndStr.Hex2Str3(buf));
        }

        class Item : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            int value;
            public int Value
            {
                get => value;
                // PropertyChanged is raised only when the value really changes, so writing an
                // equal value notifies nobody.
                set { if (this.value == value) return; this.value = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value))); }
            }
        }

        [Fact]
        public void Binding_OneWayAndTwoWay()
        {
            var src = new Item { Value = 1 };
            var oneWay = new Item();
            // A one-way binding copies the source value at once and then follows it, but a write
            // to the target is not copied back.
            BindingOperations.SetBinding(src, nameof(Item.Value), oneWay, nameof(Item.Value));
            Assert.Equal(1, oneWay.Value);
            src.Value = 2;
            Assert.Equal(2, oneWay.Value);
            oneWay.Value = 9;
            Assert.Equal(2, src.Value);

            var twoWay = new Item();
            // Two-way: twoWay's change reaches src, and from src it also reaches the one-way
            // target.
            BindingOperations.SetBinding(src, nameof(Item.Value), twoWay, nameof(Item.Value), BindingOperations.BindingMode.TwoWay);
            Assert.Equal(2, twoWay.Value);
            twoWay.Value = 5;
            Assert.Equal(5, src.Value);
            Assert.Equal(5, oneWay.Value);

            var list = new List<object> { null };
            // A list slot can be a target, addressed by index instead of by property name.
            BindingOperations.SetBinding(src, nameof(Item.Value), list, 0);
            src.Value = 6;
            Assert.Equal(6, list[0]);
        }

        [Fact]
        public void MyBase_BitHelpers()
        {
            // BIT(n) is 1 shifted left n times. SIGNBIT and CLEARBIT set and clear that bit in
            // place through ref, with overloads for uint, byte and ushort.
            Assert.Equal(0x80u, MyBase.BIT(7));
            uint u = 0;
            MyBase.SIGNBIT(ref u, 3);
            Assert.Equal(8u, u);
            Assert.True(MyBase.CHECKBIT(u, 3));
            MyBase.CLEARBIT(ref u, 3);
            Assert.False(MyBase.CHECKBIT(u, 3));
            byte b = 0x81;
            MyBase.CLEARBIT(ref b, 7);
            Assert.Equal(1, b);
            ushort s = 0;
            MyBase.SIGNBIT(ref s, 15);
            Assert.Equal(0x8000, s);
            // ISVALIDATA is false for NULL_VALUE and true for 0.
            Assert.False(MyBase.ISVALIDATA(MyBase.NULL_VALUE));
            Assert.True(MyBase.ISVALIDATA(0));
        }
    }
}
