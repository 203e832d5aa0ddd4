using System.Collections.Generic;
using System.Linq;

namespace Misc
{
    public static class CRC
    {
        /// <summary>
        /// CRC-8 over len bytes from start: polynomial 0x07, initial 0x00, not reflected, no final
        /// XOR ("123456789" gives 0xF4).
        /// </summary>
        public static byte CRC8(IEnumerable<byte> buf, int start, int len)
        {
            byte crc = 0;
            foreach (byte b in buf.Skip(start).Take(len))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 0x80) != 0)
                        crc = (byte)((crc << 1) ^ 0x07);
                    else
                        crc <<= 1;
                }
            }
            return crc;
        }
    }
}
