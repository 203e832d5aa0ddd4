/*
 * Works on a pool of DateTimeUnit5 samples treated as one per millisecond, with the last sample
 * belonging to newestTime. A time t maps to index Count - (newestTime - t) in whole milliseconds,
 * clamped to [0, Count-1]. GetData slices the pool by time, while GetSpeed and GetPos read encoder
 * positions from it. AdLagCorr rewrites the pool in place to pull AD columns forward, and moves
 * the caller's end time back by the rows it trims. ToGrid averages AD values into position-based
 * grid cells and fills skipped cells. GetIStatusRange splits a window into runs of one input bit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriveNia
{
    public static class TimeGridAdvHelperExt
    {
        /// <summary>
        /// 小粒度
        /// </summary>
        /// <param name="dataPool"></param>
        /// <param name="newestTime"></param>
        /// <param name="begin"></param>
        /// <returns></returns>
        public static List<DateTimeUnit5> GetData(List<DateTimeUnit5> dataPool, DateTime newestTime, DateTime begin)
        {
            // With Count = 1000 and begin 200 ms before newestTime, i = 800 and GetRange(800, 200)
            // returns samples 800..999. A begin at or after newestTime clamps to the last sample
            // alone. An empty pool leaves i = -1, and GetRange then throws.
            int i = dataPool.Count() - (int)(newestTime - begin).TotalMilliseconds;
            if (i < 0) i = 0;
            if (i > dataPool.Count() - 1) i = dataPool.Count() - 1;
            return dataPool.GetRange(i, dataPool.Count() - 1 - i + 1);
        }
        /// <summary>
        /// Maps both times the same way. The swap below lets begin and end arrive in either order.
        /// </summary>
        public static List<DateTimeUnit5> GetData(List<DateTimeUnit5> dataPool, DateTime newestTime, DateTime begin, DateTime end, out DateTime response_endTime)
        {
            int bi = dataPool.Count() - (int)(newestTime - begin).TotalMilliseconds;
            if (bi < 0) bi = 0;
            if (bi > dataPool.Count() - 1) bi = dataPool.Count() - 1;

            int ei = dataPool.Count() - (int)(newestTime - end).TotalMilliseconds;
            if (ei < 0) ei = 0;
            if (ei > dataPool.Count() - 1) ei = dataPool.Count() - 1;
            if (bi > ei)
            {
                int t = bi;
                bi = ei;
                ei = t;
            }

            // Reports the time of sample ei rather than the requested end. With Count = 1000 and
            // end 100 ms before newestTime, ei = 900, so response_endTime = newestTime - 99 ms.
            response_endTime = newestTime - TimeSpan.FromMilliseconds(dataPool.Count() - 1 - ei);
            return dataPool.GetRange(bi, ei - bi + 1);
        }
        /// <summary>
        /// With ad1Lag = 2, ad2Lag = 5 and Count = 100, maxDelay = 5 and l = 94. Rows 0..94 take ad
        /// from row i+2 and ad2 from row i+5, then rows 95..99 are removed and endTime moves back 5
        /// ms. It returns false, leaving the pool and endTime untouched, when the pool has no more
        /// than maxDelay rows.
        /// </summary>
        public static bool AdLagCorr(List<DateTimeUnit5> dataPool, ref DateTime endTime, int ad1Lag, int ad2Lag)
        {
            int maxDelay = Math.Max(ad1Lag, ad2Lag);
            if (maxDelay == 0) return true;
            // Rows up to and including this index are rewritten; row l reads the last row.
            int l = dataPool.Count() - 1 - maxDelay;
            if (l < 0) return false;

            int rmv_end = maxDelay;
            // Walking forward is required: row i reads rows i+lag, which are later and not yet
            // overwritten.
            for (int i = 0; i <= l; i++)
            {
                int j_1 = i + ad1Lag;
                int j_2 = i + ad2Lag;
                if (j_1 > dataPool.Count() - 1) { continue; }
                else
                {
                    if (j_2 > dataPool.Count() - 1) continue;
                    // Copy, modify and store back, so the change lands in the list whether
                    // DateTimeUnit5 is a struct or a class.
                    DateTimeUnit5 d = dataPool[i];
                    d.ad = dataPool[j_1].ad;
                    d.ad2 = dataPool[j_2].ad2;
                    dataPool[i] = d;
                }
            }

            if (rmv_end > 0)
            {
                dataPool.RemoveRange(l + 1, rmv_end);
                endTime = endTime - TimeSpan.FromMilliseconds(rmv_end);
            }
            return true;
        }
        /// <summary>
        /// Returns position change per minute over the window. For example, bi = 0, ei = 500 and a
        /// position gain of 1000 give 1000 / (500 / 60000.0) = 120000 units per minute. posNo must
        /// be 1 or 2, or it throws.
        /// </summary>
        public static double GetSpeed(List<DateTimeUnit5> dataPool, DateTime newestTime,DateTime begin,DateTime end,int posNo)
        {
            if (posNo != 1 && posNo != 2) throw new Exception($"写错程序 GetSpeed posNo={posNo} 只能是1 或 2");
            int bi = dataPool.Count() - (int)(newestTime - begin).TotalMilliseconds;
            int ei = dataPool.Count() - (int)(newestTime - end).TotalMilliseconds;
            // Both indices are clamped to the pool; equal indices divide by zero and give
            // infinity or NaN.
            if (bi < 0) bi = 0;
            if (bi > dataPool.Count() - 1) bi = dataPool.Count() - 1;
            if (ei < 0) ei = 0;
            if (ei > dataPool.Count() - 1) ei = dataPool.Count() - 1;
            var d1 = dataPool[bi];
            var d2 = dataPool[ei];
            return (d2.GetPos( posNo) - d1.GetPos(posNo))/((ei - bi)/60000.0);
        }
        /// <summary>
        /// Returns the chosen encoder position of the sample nearest dt. A time outside the pool
        /// yields the first or last sample's position.
        /// </summary>
        public static int GetPos(List<DateTimeUnit5> dataPool, DateTime newestTime, DateTime dt, int posNo)
        {
            if (posNo != 1 && posNo != 2) throw new Exception($"写错程序 GetSpeed posNo={posNo} 只能是1 或 2");
            int bi = dataPool.Count() - (int)(newestTime - dt).TotalMilliseconds;
            if (bi < 0) bi = 0;
            if (bi > dataPool.Count() - 1) bi = dataPool.Count() - 1;

            var d = dataPool[bi];
            return d.GetPos(posNo);
        }

        /// <summary>
        /// 将轨迹 转化成 栅格
        /// </summary>
        /// <param name="dataPool"></param>
        /// <param name="posOfGrid"></param>
        /// <param name="grid_start"></param>
        /// <param name="grid_end"></param>
        /// <param name="gridsOfAd1"></param>
        /// <param name="gridsOfAd2"></param>
        /// <param name="isMiniGrid"></param>
        public static void ToGrid(
            List<DateTimeUnit5> dataPool, int posOfGrid, int gridLen, out int grid_start, out int grid_end,
            out int[] gridsOfAd1, out int[] gridsOfAd2,
            bool isMiniGrid = false)
        {
            // Per-cell running sums and counts, one pair per AD channel, each gridLen long.
            int[] grids_ad1_sum = new int[gridLen];
            int[] grids_ad1_cnt = new int[gridLen];

            int[] grids_ad2_sum = new int[gridLen];
            int[] grids_ad2_cnt = new int[gridLen];

            // -1 means no in-range sample has been seen yet, which disables gap filling for the
            // first sample.
            int pre_gp = -1;
            // Both stay NULL_VALUE until the first in-range sample, then track the lowest and
            // highest cell touched.
            grid_start = Misc.MyBase.NULL_VALUE;
            grid_end = Misc.MyBase.NULL_VALUE;
            for (int i = 0; i < dataPool.Count(); i++)
            {
                int ad = dataPool[i].ad;
                int ad2 = dataPool[i].ad2;
                int pos = dataPool[i].pos;
                // Integer division truncates toward zero: pos 250 with posOfGrid 100 gives cell 2,
                // pos -50 gives cell 0 and is kept, and pos -150 gives -1 and is skipped. A
                // posOfGrid of 0 throws DivideByZeroException.
                int gp = pos / posOfGrid;
                if (gp < 0 || gp >= gridLen) continue; // 这个是错误数据
                if (!Misc.MyBase.ISVALIDATA(grid_start))
                {
                    grid_start = gp;
                    grid_end = gp;
                }
                else
                {
                    if (gp < grid_start) grid_start = gp;
                    if (gp > grid_end) grid_end = gp;
                }
                if (pre_gp != -1 && Math.Abs(pre_gp - gp) > 1)
                {
                    // 增加缺失的
                    if (pre_gp < gp)
                    {
                        for (int missing_gp = pre_gp; missing_gp < gp; missing_gp++)
                        {
                            addToGrid(grids_ad1_sum, grids_ad1_cnt, gridLen, missing_gp, ad);
                            addToGrid(grids_ad2_sum, grids_ad2_cnt, gridLen, missing_gp, ad2);
                        }
                    }
                    else
                    {
                        for (int missing_gp = pre_gp; missing_gp > gp; missing_gp--)
                        {
                            addToGrid(grids_ad1_sum, grids_ad1_cnt, gridLen, missing_gp, ad);
                            addToGrid(grids_ad2_sum, grids_ad2_cnt, gridLen, missing_gp, ad2);
                        }
                    }

                }
                addToGrid(grids_ad1_sum, grids_ad1_cnt, gridLen, gp, ad);
                addToGrid(grids_ad2_sum, grids_ad2_cnt, gridLen, gp, ad2);
                // Updated only for in-range samples, because out-of-range ones hit continue first.
                pre_gp = gp;
            }
            for (int i = 0; i < gridLen; i++)
            {
                // Turns each sum array into the output in place. Averages use integer division (7
                // / 2 = 3), and cells that got no valid value become NULL_VALUE.
                if (grids_ad1_cnt[i] == 0) grids_ad1_sum[i] = Misc.MyBase.NULL_VALUE; else grids_ad1_sum[i] = grids_ad1_sum[i] / grids_ad1_cnt[i];
                if (grids_ad2_cnt[i] == 0) grids_ad2_sum[i] = Misc.MyBase.NULL_VALUE; else grids_ad2_sum[i] = grids_ad2_sum[i] / grids_ad2_cnt[i];
            }
            // Mini mode returns only cells grid_start..grid_end, or null for both arrays if no
            // sample fell in range. Otherwise it returns full gridLen arrays with NULL_VALUE in
            // empty cells.
            if (isMiniGrid)
            {
                if (Misc.MyBase.ISVALIDATA(grid_start))
                {
                    gridsOfAd1 = grids_ad1_sum.Skip(grid_start).Take(grid_end - grid_start + 1).ToArray();
                    gridsOfAd2 = grids_ad2_sum.Skip(grid_start).Take(grid_end - grid_start + 1).ToArray();
                }
                else
                {
                    gridsOfAd1 = null;
                    gridsOfAd2 = null;
                }
            }
            else
            {
                gridsOfAd1 = grids_ad1_sum;
                gridsOfAd2 = grids_ad2_sum;
            }
        }
        /// <summary>
        /// Drops out-of-range cells and AD values that ISVALIDATA rejects, so those values raise
        /// neither the sum nor the count.
        /// </summary>
        static void addToGrid(int[] grids_sum, int[] grids_cnt, int gridLen, int grid_idx, int ad)
        {
            if (grid_idx < 0 || grid_idx >= gridLen) return; // 这个是错误数据
            if (!Misc.MyBase.ISVALIDATA(ad)) return;  // 无效不记录
            grids_cnt[grid_idx]++;
            grids_sum[grid_idx] += ad;
        }
        /// <summary>
        /// 给出时间区间， 从dataPool 提取 istatusIndex 0/1 的 Range 集合
        /// </summary>
        /// <param name="dataPool"></param>
        /// <param name="istatusIndex"></param>
        /// <param name="beginTime"></param>
        /// <param name="endTime"></param>
        /// <param name="data0s"></param>
        /// <param name="data1s"></param>
        public static void GetIStatusRange(List<DateTimeUnit5> dataPool, DateTime newestTime, int istatusIndex, DateTime beginTime, DateTime endTime, out List<Misc.Range> data0s, out List<Misc.Range> data1s)
        {
            data0s = new List<Misc.Range>();
            data1s = new List<Misc.Range>();
            Misc.Range range = new Misc.Range();
            bool pre_IsValid = false;


            // Uses the same time-to-index mapping as GetData, without a swap. If beginTime maps
            // after endTime, the loop does not run and both lists stay empty.
            int bi = dataPool.Count() - (int)(newestTime - beginTime).TotalMilliseconds;
            if (bi < 0) bi = 0;
            if (bi > dataPool.Count() - 1) bi = dataPool.Count() - 1;

            int ei = dataPool.Count() - (int)(newestTime - endTime).TotalMilliseconds;
            if (ei < 0) ei = 0;
            if (ei > dataPool.Count() - 1) ei = dataPool.Count() - 1;

            for (int i = bi; i <= ei; i++)
            {
                var dt = dataPool[i];
                // Tests bit istatusIndex of the sample's input word.
                bool d = Misc.MyBase.CHECKBIT(dt.istatus, istatusIndex);
                if (!range.IsValid)
                {
                    range.Begin = i;
                    range.End = i;
                    pre_IsValid = d;

                    if (pre_IsValid) data1s.Add(range);
                    else data0s.Add(range);
                }
                else
                {
                    // A new range opens whenever the bit flips. For bits 0,0,1,1,1,0 over indices
                    // 0..5, data0s gets ranges starting at 0 and 5, and data1s gets one starting
                    // at 2. Begin and End hold pool indices, not times.
                    if (d == pre_IsValid)
                    {
                        range.End = i;
                    }
                    else
                    {
                        range = new Misc.Range();
                        range.Begin = i;
                        range.End = i;
                        pre_IsValid = d;

                        if (pre_IsValid) data1s.Add(range);
                        else data0s.Add(range);
                    }
                }
            }
        }
    }

    /// <summary>
    /// 主要用于传递
    /// </summary>
    public class Range_DateTime
    {
        // 总是升序被使用
        public DateTime Begin;
        /// <summary>
        /// Plain public time fields. The Misc.Range values from GetIStatusRange hold pool indices
        /// instead.
        /// </summary>
        public DateTime End;
    }
}
