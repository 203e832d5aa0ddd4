/*
 * Buffers scan samples (two AD readings, two positions and a status word) on a one-millisecond
 * grid, plus timestamped drive-status records. DataPool entries carry no time of their own: the
 * last is at NewestTime and each earlier one is taken as 1 ms before. So AddData fills gaps by
 * repeating the previous sample, and restarts the pool when time jumps back more than 2 ms or
 * forward more than 0.5 s. When a position changes, the samples since its previous change are
 * rewritten as a straight line. LimitPool bounds both pools, GetLastRunningTime finds the last
 * finished RUNNING span, and GetData hands pool and NewestTime to TimeGridAdvHelperExt.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriveNia
{
    /// <summary>
    /// 处理仰俯摇扫描数据；
    /// 对于飞检软件到光栅位置的，计算方法：
    /// 1. 计算采集卡到数据的时间戳，
    /// 2. 计算光栅到数据的时间戳；
    /// </summary>
    public class TimeGridAdvHelper
    {
        NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();


        public List<DateTimeUnit5> DataPool = new List<DateTimeUnit5>();
        /// <summary>
        /// Kept in ascending dt order by AddDriveStatus, which LimitSimplePool relies on when it
        /// trims from the front.
        /// </summary>
        public List<DateTimeUnit4> DriveStatusPool = new List<DateTimeUnit4>();

        public DateTime NewestTime = DateTime.MinValue;

        /// <summary>
        /// 要保留数据的个数
        /// </summary>
        public const int POOL_SIZE_SECOND = 120;
        public void Init()
        {
            Clear();
        }
        /// <summary>
        /// Tells the caller which channels differ from the sample before the one just added;
        /// ichanged holds the status bits that flipped.
        /// </summary>
        public class AddDataResponse
        {
            public bool isPosChanged;
            public bool isPos2Changed;
            public bool isIstatusChanged;
            public ushort ichanged;

            public bool isChanged => isPosChanged || isPos2Changed || isIstatusChanged;
        }

        /// <summary>
        /// Time of each channel's last change, used by LinearInterpolation as the start of the span
        /// to smooth; a restart sets all three to the new sample's time.
        /// </summary>
        public DateTime positionChangedTime;
        public DateTime position2ChangedTime;
        public DateTime istatusChangedTime;
        public AddDataResponse AddData(DateTime dt, int ad, int ad2, int postion,int postion2, ushort istatus)
        {
            // An empty pool (first call, or after Clear) just records the sample and reports no
            // change.
            if (DataPool.Count() == 0)
            {
                //第一次
                NewestTime = dt;
                DataPool.Add(new DateTimeUnit5
                {
                    ad = ad,
                    ad2 = ad2,
                    pos = postion,
                    pos2 = postion2,
                    istatus = istatus,
                });
                this.positionChangedTime = NewestTime;
                this.position2ChangedTime = NewestTime;
                this.istatusChangedTime = NewestTime;
                return new AddDataResponse();
            }

            // Example: NewestTime 10.000 s and dt 9.997 s is 3 ms earlier, so the pool restarts;
            // 9.999 s instead falls through to the overwrite branch below.
            if(dt < NewestTime && this.NewestTime - dt > TimeSpan.FromMilliseconds(2))
            {//新来的数据，比最新的数据早了2个毫秒，舍弃所有历史数据；
                Clear();
                NewestTime = dt;
                DataPool.Add(new DateTimeUnit5
                {
                    ad = ad,
                    ad2 = ad2,
                    pos = postion,
                    pos2 = postion2,
                    istatus = istatus,
                });

                this.positionChangedTime = NewestTime;
                this.position2ChangedTime = NewestTime;
                this.istatusChangedTime = NewestTime;
                return new AddDataResponse();
            }

            if (dt > NewestTime && dt - NewestTime > TimeSpan.FromSeconds(0.5))
            {//新来的数据，比上一个数据客户的时间了，舍弃所有历史数据；
                Clear();
                NewestTime = dt;
                DataPool.Add(new DateTimeUnit5
                {
                    ad = ad,
                    ad2 = ad2,
                    pos = postion,
                    pos2 = postion2,
                    istatus = istatus,
                });

                this.positionChangedTime = NewestTime;
                this.position2ChangedTime = NewestTime;
                this.istatusChangedTime = NewestTime;
                return new AddDataResponse();
            }

            // Reached only for dt up to 2 ms before, or equal to, NewestTime: the last entry is
            // replaced and NewestTime moves back to dt.
            if (dt <= NewestTime)
            {//如果比历史数据近或相等；
                DataPool.RemoveAt(DataPool.Count() - 1);//删除最后一个数据
                DataPool.Add(new DateTimeUnit5
                {
                    ad = ad,
                    ad2 = ad2,
                    pos = postion,
                    pos2 = postion2,
                    istatus = istatus,
                });
                NewestTime = dt;
            }
            else
            {
                //采用循环，来，补充数据，直到数据的时间满足最小间隔为1ms
                var it = NewestTime;
                // Steps forward 1 ms at a time: previous NewestTime t and dt = t+3.4 ms give
                // copies at t+1, t+2 and t+3, then the new sample at t+4, which becomes
                // NewestTime; dt = t+3 ms gives two copies and the sample at t+3.
                while (true)
                {
                    it = it + TimeSpan.FromTicks(TimeSpan.TicksPerMillisecond);
                    if (it < dt)
                    {
                        DataPool.Add(DataPool.Last());
                    }
                    else
                    {
                        DataPool.Add(new DateTimeUnit5
                        {
                            ad = ad,
                            ad2 = ad2,
                            pos = postion,
                            pos2 = postion2,
                            istatus = istatus,
                        });
                        NewestTime = it;
                        break;
                    }
                }
            }
            LimitPool();

            var rls = new AddDataResponse();
            // Only the overwrite branch can arrive here with a single entry, and then no change is
            // reported.
            if (DataPool.Count > 1)
            {
                var prev = DataPool[DataPool.Count - 2];
                // XOR marks flipped bits: 0x0005 followed by 0x0004 gives ichanged 0x0001.
                rls.ichanged = (ushort)(prev.istatus ^ istatus);
                if (rls.ichanged != 0)
                {
                    rls.isIstatusChanged = true;
                    this.istatusChangedTime = NewestTime;
                }
                if (prev.pos != postion)
                {
                    rls.isPosChanged = true;
                    // Called before positionChangedTime is updated, so the smoothed span runs from
                    // the previous change up to this sample.
                    LinearInterpolation(1, this.positionChangedTime);
                    this.positionChangedTime = NewestTime;
                }
                if (prev.pos2 != postion2)
                {
                    rls.isPos2Changed = true;
                    LinearInterpolation(2, this.position2ChangedTime);
                    this.position2ChangedTime = NewestTime;
                }
            }

            return rls;
        }

        /// <summary>
        /// Rewrites the entries strictly between the one count steps back and the newest one as a
        /// straight line between their values, where count is the milliseconds since keyTime; both
        /// end entries keep their values. Example: count 4, start 100, newest 120 gives 105, 110,
        /// 115 in the three entries before the newest.
        /// </summary>
        private void LinearInterpolation(int posNo, DateTime keyTime)
        {
            if (posNo != 1 && posNo != 2)
                throw new Exception($"写错程序, posNo={posNo} 只能是 1或2");

            int count = (int)(this.NewestTime - keyTime).TotalMilliseconds;
            // An overwritten late sample can move NewestTime before keyTime.
            if (count < 0) count = 0;
            // Caps the span at 150 entries and then at what the pool holds, so dstart is always a
            // valid index.
            if (count > 150) count = 150;
            if (count > DataPool.Count - 1) count = DataPool.Count - 1;
            var dend = DataPool[DataPool.Count - 1];
            var dstart = DataPool[DataPool.Count - count - 1];
            int start;
            int length;
            if(posNo == 1)
            {
                start = dstart.pos;
                length = dend.pos - dstart.pos;
            }
            else
            {
                start = dstart.pos2;
                length = dend.pos2 - dstart.pos2;
            }

            for (int index02 = 0; index02 < count - 1; index02++)
            {
                var index = DataPool.Count - count + index02;
                var newpos = ((length * (index02 + 1)) / count)+start;
                DateTimeUnit5 ut1 = DataPool[index];
                if(posNo == 1)
                    ut1.pos = newpos;
                else
                    ut1.pos2 = newpos;

                DataPool[index] = ut1;
            }
        }

        private void LimitPool()
        {
            if (this.NewestTime == DateTime.MinValue) return;
            // Runs only once the pool reaches 1250*120 = 150000 entries, then cuts it back to the
            // newest 120000 (120 s at 1 ms each), so trimming happens in batches.
            if (this.DataPool.Count() < 1250 * POOL_SIZE_SECOND) return;

            int count = this.DataPool.Count() - 1000 * POOL_SIZE_SECOND;
            this.DataPool.RemoveRange(0, count);

            // Status records more than 150 s older than NewestTime are dropped.
            var limitTime = this.NewestTime - TimeSpan.FromSeconds(POOL_SIZE_SECOND + 30);

            LimitSimplePool(this.DriveStatusPool, limitTime);
        }
        /// <summary>
        /// Counts the leading entries older than limitTime, stopping at the first newer one, and
        /// removes them; if every entry is old the last is kept, so three old entries lose two and
        /// a single old entry loses none.
        /// </summary>
        private void LimitSimplePool<T>(List<T> pool, DateTime limitTime)where T: IDateTimeUnit
        {
            int idRemove = 0;
            for (int index01 = 0; index01 < pool.Count(); index01++)
            {
                if (pool[index01].dt < limitTime)
                {
                    idRemove = index01 + 1;
                }
                else
                {
                    break;
                }
            }

            if (idRemove > 0)
            {
                if(idRemove == pool.Count())
                {//想要删除数组的全部数据
                    --idRemove;
                    if (!(idRemove > 0)) return;
                }

                pool.RemoveRange(0, idRemove);
            }

        }

        /// <summary>
        /// 新增运动流程状态的协议数据，返回真的话表示状态改变；
        /// </summary>
        /// <param name="driveStatus"></param>
        /// <returns></returns>
        public bool AddDriveStatus(DateTime time,DRIVE_MAN_ORDER order, DRIVE_MAN_STATUS driveStatus)
        {
            var dsp = this.DriveStatusPool;
            if (dsp.Count > 0)
            {
                var last = dsp.Last();
                if (last.dt > time)
                {//有比较大的时间，要求清除所有数据
                    dsp.Clear();
                }
                else
                {
                    if (last.dt == time)
                    {
                        dsp.RemoveAt(dsp.Count() - 1);
                    }
                }
            }

            dsp.Add(new DateTimeUnit4
            {
                dt = time,
                order = order,
                driveStatus = driveStatus
            });

            if (dsp.Count() > 1)
            {
                return dsp[dsp.Count() - 2].driveStatus != driveStatus;
            }
            return false;
        }

        /// <summary>
        /// 清空历史数据；
        /// </summary>
        public void Clear()
        {
            DataPool.Clear();
            DriveStatusPool.Clear();
        }

        /// <summary>
        /// Scanning back from the end, the end index settles on the first non-RUNNING record after
        /// the last RUNNING run that has ended; a trailing RUNNING run is skipped. Example:
        /// statuses [S, R, R, S, S, R] give end index 3 and begin index 1, and order comes from
        /// record 3.
        /// </summary>
        public bool GetLastRunningTime(out DateTime begin, out DateTime end,out DRIVE_MAN_ORDER order)
        {
            begin = DateTime.MinValue;
            end = DateTime.MinValue;
            order = DRIVE_MAN_ORDER.IDLE;
            int idxRunningEnd = -1;
            for (int index01 = DriveStatusPool.Count() - 1; index01 >= 0; index01--)
            {
                if (DriveStatusPool[index01].driveStatus != DRIVE_MAN_STATUS.RUNNING)
                {
                    idxRunningEnd = index01;
                    continue;
                }
                if (idxRunningEnd != -1) break;
            }
            // Empty pool, or only RUNNING records.
            if (idxRunningEnd == -1)
            {//没有控制
                return false;
            }
            int idxRunningBegin = -1;
            for (int index02 = idxRunningEnd - 1; index02 >= 0; index02--)
            {
                if (DriveStatusPool[index02].driveStatus == DRIVE_MAN_STATUS.RUNNING)
                {
                    idxRunningBegin = index02;
                }
                else
                {
                    break;
                }
            }
            // A non-RUNNING record with no RUNNING run before it, such as an all-idle pool, gives
            // false.
            if (idxRunningBegin == -1)
            {
                return false;
            }

            begin = DriveStatusPool[idxRunningBegin].dt;
            end = DriveStatusPool[idxRunningEnd].dt;
            order = DriveStatusPool[idxRunningEnd].order;
            return true;
        }

        public List<DateTimeUnit5> GetData(DateTime begin, DateTime end, out DateTime response_endTime)
        {
            // NewestTime is passed with the pool because pool entries carry no timestamps.
            return TimeGridAdvHelperExt.GetData(this.DataPool, this.NewestTime, begin, end,out response_endTime);
        }
        public List<DateTimeUnit5> GetData(DateTime begin)
        {
            return TimeGridAdvHelperExt.GetData(this.DataPool, this.NewestTime, begin);
        }
    }
    public struct DateTimeUnit:IDateTimeUnit
    {
        public DateTime dt { get;set; }
        public Int32 data;

        public override string ToString()
        {
            return $"{this.dt.Ticks} | {this.data}";
        }
    }

    public struct DateTimeUnit4 : IDateTimeUnit
    {
        public DateTime dt { get; set; }
        public DRIVE_MAN_ORDER order;
        public DRIVE_MAN_STATUS driveStatus;
        public Int32 marker;

        public override string ToString()
        {
            return $"{this.dt.Ticks} | {order} | {driveStatus} | {marker}";
        }
    }

    /// <summary>
    /// No timestamp: a sample's time comes only from its index in DataPool relative to NewestTime.
    /// </summary>
    public struct DateTimeUnit5 
    {
        public Int32 ad;
        public Int32 ad2;
        public Int32 pos;
        public Int32 pos2;
        public UInt16 istatus;

        public Int32 GetPos(int no)
        {
            if (no == 1) return this.pos;
            else
                return this.pos2;
        }

        public override string ToString()
        {
            return $"ad={ad} | ad2={ad2} | p={pos} | p2={pos2} | i={istatus:X4}";
        }
    }

    public struct DateTimeUnit2 : IDateTimeUnit
    {
        public DateTime dt { get; set; }
        public UInt16 istatus;
        public Boolean isPosValid;
        public Int32 pos;
        public Int32 pos2;


        public override string ToString()
        {
            // Positions are printed only when isPosValid is set.
            if (isPosValid)
                return $"{dt.Ticks} | ({istatus:X2}) | 1={pos} | 2={pos2}";
            else
                return $"{dt.Ticks} | ({istatus:X2})";
        }
    }

}
