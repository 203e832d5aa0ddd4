/*
 * Turns two channel positions, each stamped with the time it last changed, into speeds in pulses
 * per second. SetPos1 and SetPos2 store the latest position and change time. Cal compares those
 * with the snapshot taken at its previous accepted call, then refreshes that snapshot. After
 * construction or Reset, the first call only records the snapshot and returns false.
 */
using System;

namespace BriveNia
{
    class CalSpeed
    {
        DateTime last_now = DateTime.MinValue;

        DateTime pos1_changed_time = DateTime.MinValue;
        DateTime pos2_changed_time = DateTime.MinValue;

        DateTime last_pos1_changed_time = DateTime.MinValue;
        DateTime last_pos2_changed_time = DateTime.MinValue;
        int last_pos1 = 0;
        int last_pos2 = 0;

        int pos1 = 0;
        int pos2 = 0;

        /// <summary>
        /// 计算速度.两次调用间,如果各通道位置都不同,则计算其速度.如果有任一通道位置相同,则返回false;
        /// </summary>
        /// <param name="now"></param>
        /// <param name="speed1">脉冲/秒</param>
        /// <param name="speed2">脉冲/秒</param>
        /// <returns></returns>
        public bool Cal(DateTime now, out int speed1, out int speed2)
        {
            speed1 = 0;
            speed2 = 0;

            // With no earlier call there is nothing to compare with, so at least two calls are
            // needed before a speed is produced.
            if (last_now == DateTime.MinValue && now != DateTime.MinValue)
            {
                last_now = now;
                last_pos1_changed_time = pos1_changed_time;
                last_pos2_changed_time = pos2_changed_time;
                last_pos1 = pos1;
                last_pos2 = pos2;
                return false;
            }
            
            // Calls less than 0.5 s apart return false without touching the snapshot, so the next
            // accepted call still measures from the older baseline.
            if (now - last_now < TimeSpan.FromSeconds(0.5))
                return false;

            bool err = false;
            // A speed is computed only when the change time has moved since the last snapshot and
            // an earlier change time exists; otherwise the speed is 0. For example, a position
            // going from 100 to 400 with change times 1.5 s apart gives 300 / 1.5 = 200.
            if (pos1_changed_time != last_pos1_changed_time && last_pos1_changed_time != DateTime.MinValue)
            {
                int s = (int)((pos1 - last_pos1) / (pos1_changed_time - last_pos1_changed_time).TotalSeconds);
                // A magnitude over 100000 sets err and leaves this channel's speed at 0.
                if (Math.Abs(s) > 100000) //不会发生的值 
                {
                    err = true;
                }
                else
                {
                    speed1 = s;
                }
            }
            else
            {
                speed1 = 0;
            }

            
            if (pos2_changed_time != last_pos2_changed_time && last_pos2_changed_time != DateTime.MinValue)
            {
                int s = (int)((pos2 - last_pos2) / (pos2_changed_time - last_pos2_changed_time).TotalSeconds);
                if (Math.Abs(s) > 100000) //不会发生的值 
                {
                    err = true;
                }
                else
                {
                    speed2 = s;
                }
            }
            else
            {
                speed2 = 0;
            }

            // The snapshot is refreshed even when err is set, so the next call measures from here.
            last_now = now;
            last_pos1_changed_time = pos1_changed_time;
            last_pos2_changed_time = pos2_changed_time;
            last_pos1 = pos1;
            last_pos2 = pos2;

            if (err) return false;
            return true;
        }


        public void SetPos1(DateTime changedTime, int pos)
        {
            pos1_changed_time = changedTime;
            pos1 = pos;
        }

        public void SetPos2(DateTime changedTime, int pos)
        {
            pos2_changed_time = changedTime;
            pos2 = pos;
        }

        public void Reset()
        {
            this.last_now = DateTime.MinValue;

            this.pos1_changed_time = DateTime.MinValue;
            this.pos1 = 0;
            this.last_pos1_changed_time = DateTime.MinValue;
            this.last_pos1 = 0;

            this.pos2_changed_time = DateTime.MinValue;
            this.pos2 = 0;
            this.last_pos2_changed_time = DateTime.MinValue;
            this.last_pos2 = 0;
        }
    }
}
