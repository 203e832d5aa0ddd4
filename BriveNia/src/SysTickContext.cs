/*
 * Turns the controller's one-byte millisecond counter into wall-clock times by anchoring the first
 * value seen to DateTime.Now and then advancing by each later counter difference; Reset drops the
 * anchor.
 */
using System;

namespace BriveNia
{
    /// <summary>
    /// 用来描述扫描控制器上的毫秒计数值(八位),
    /// 软件收集 SysTick 的方法；
    /// </summary>
    class SysTickContext
    {
        byte systick_1st = 0;
        DateTime dt_1st = DateTime.MinValue;

        public event Action BeReseted;

        public void Reset()
        {
            dt_1st = DateTime.MinValue;
        }

        public DateTime ToDateTime(byte systick)
        {
            if (dt_1st == DateTime.MinValue)
            {
                dt_1st = DateTime.Now;
                systick_1st = systick;
                return dt_1st;
            }
            else
            {
                var subGap = SystickSub(systick, systick_1st);
                if(subGap > 2)
                {
                    // A step of more than 2 ms raises BeReseted, but the time still advances by
                    // the full gap.
                    BeReseted?.Invoke();
                }
                var dt = dt_1st.AddMilliseconds(subGap);
                systick_1st = systick;
                dt_1st = dt;
                return dt;
            }
        }

        private int SystickSub(byte systick1, byte systick2)
        {
            if (systick1 >= systick2) return systick1 - systick2;
            else
            {
                // Wrap is taken as modulo 128: systick1=3 and systick2=125 give 3+128-125=6.
                return systick1 + 128 - systick2;
            }
        }

    }


}
