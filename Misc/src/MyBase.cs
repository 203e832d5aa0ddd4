/*
 * Provides a sentinel that marks an integer as not yet set, plus small helpers that build, set,
 * clear and test single bits in uint, ushort and byte values passed by reference.
 */
namespace Misc
{
    public class MyBase
    {
        /// <summary>
        /// 整形变量毫初始化标志位，用于日后判断是否是否已经赋值(int.tryParse和dobule.tryParse会因为数据不合法修改传入的引用任意变量的值，因此在这个过程中，不利于检测用户输入是否有效)
        /// </summary>
        public static int NULL_VALUE = 99999998;


        /// <summary>
        /// 整形数据是否已毫初始化,用于判断数据是否有效
        /// </summary>
        /// <param name="x">变量</param>
        public static bool ISVALIDATA(int x)
        {
            // Only the exact sentinel counts as unset; every other value, including 0 and
            // negatives, is reported valid.
            if (x == NULL_VALUE)
                return false;
            else
                return true;
        }

        /// <summary>
        /// 整形数据是否已毫初始化,用于判断数据是否有效
        /// </summary>
        /// <param name="x">变量</param>
        public static bool ISVALIDATA(long x)
        {
            return ISVALIDATA((int)x);
        }


        /// <summary>
        /// 返回位变量任意第b位的值
        /// </summary>
        /// <param name="b">>=0</param>
        public static uint BIT(int b)
        {
            // C# masks a uint shift count to its low 5 bits, so BIT(32) gives 1 and BIT(33) gives
            // 2 rather than 0.
            return ((uint)1) << b;
        }


        /// <summary>
        /// 返回位变量任意第b位的值
        /// </summary>
        /// <param name="b">>=0</param>
        public static uint BIT(ushort b)
        {
            return ((uint)1) << b;
        }

        /// <summary>
        /// 将变量v的第b位赋值为1
        /// </summary>
        public static void SIGNBIT(ref uint v, int b)
        {
            v |= ((uint)1) << b;
        }

        public static void SIGNBIT(ref ushort v, int b)
        {
            // The shift is done as an int and then cast down, so for b of 16 or more the mask
            // becomes 0 and v is unchanged.
            v |= (ushort)(1 << b);
        }

        public static void SIGNBIT(ref byte v, int b)
        {
            v |= (byte)(1 << b);
        }


        /// <summary>
        /// 将变量v的第b位赋值为0
        /// </summary>
        public static void CLEARBIT(ref uint v, int b)
        {
            v &= ~(((uint)1) << b);
        }


        public static void CLEARBIT(ref ushort v, int b)
        {
            v &= (ushort)~(1 << b);
        }
        public static void CLEARBIT(ref byte v, int b)
        {
            // ~(1 << b) is a negative int; the cast keeps its low 8 bits, so b = 3 gives 0xF7,
            // which clears only bit 3.
            v &= (byte)~(1 << b);
        }

        /// <summary>
        /// 检查位变量temps的第b位是否为1
        /// </summary>
        public static bool CHECKBIT(uint temps, int b)
        {
            if ((temps & BIT(b)) != 0) return true;
            else return false;
        }

    }
}
