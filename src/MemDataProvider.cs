/*
 * Keeps one monitor group's scan records in memory, numbered on from an origin number. A record is
 * appended only under the next number, and its time is derived from the origin time, the number
 * and the interval, in whole ticks. Past the capacity the oldest records are dropped, except those
 * at or after the lowest open barricade, which a reader sets to hold the records it still needs.
 */
using System;
using System.Collections.Generic;

using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// 資料提供器
    /// </summary>
    public interface IDataProvider
    {
        /// <summary>
        /// 原始編號
        /// </summary>
        long OriginNo { get; }

        /// <summary>
        /// 原始編號的時間
        /// </summary>
        DateTime OriginTime { get; }

        /// <summary>
        /// 資料間隔(秒)
        /// </summary>
        double Interval { get; }

        /// <summary>
        /// 下一筆資料的編號
        /// </summary>
        long NextNo { get; }

        /// <summary>
        /// 追加資料
        /// </summary>
        /// <param name="no">資料編號，必須等於 NextNo</param>
        /// <param name="data">Scan資料</param>
        /// <returns>追加的資料筆數</returns>
        int AppendData(long no, byte[] data);

        /// <summary>
        /// 取得Data編號範圍，沒有資料時不改變傳入的值
        /// </summary>
        void GetDataRange(ref long startNo, ref long endNo);

        /// <summary>
        /// 根據Data編號得到Scan資料，沒有該筆資料時傳回空值
        /// </summary>
        byte[] GetScanData(long no);

        /// <summary>
        /// 取得Data編號的時間
        /// </summary>
        /// <returns>有該筆資料時傳回 true</returns>
        bool GetTime(long no, ref DateTime time);

        /// <summary>
        /// 建立障礙，從第一筆資料開始保留
        /// </summary>
        /// <returns>障礙編號</returns>
        long CreateBarricade();

        /// <summary>
        /// 把障礙移到Data編號
        /// </summary>
        void UpdateBarricade(long id, long no);

        /// <summary>
        /// 移除障礙
        /// </summary>
        void RemoveBarricade(long id);
    }

    /// <summary>
    /// 記憶體資料提供器
    /// </summary>
    public class MemDataProvider : IDataProvider
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="tagInfoList">各通道的標籤資訊</param>
        /// <param name="originNo">原始編號</param>
        /// <param name="originTime">原始編號的時間</param>
        /// <param name="interval">資料間隔(秒)</param>
        /// <param name="dataCount">保留的資料筆數</param>
        /// <param name="dropOldest">超過筆數時丟棄最舊的資料</param>
        /// <param name="readOnly">唯讀(不可追加資料)</param>
        public MemDataProvider(List<TagInfo> tagInfoList, long originNo, DateTime originTime, double interval, int dataCount, bool dropOldest, bool readOnly)
        {
            this.OriginNo = originNo;
            this.OriginTime = originTime;
            this.Interval = interval;
            this.NextNo = originNo;
            // The ticks that DateTime.AddSeconds adds for one interval, so that the time of a
            // record plus Interval is the time of the next record, to the tick.
            this.intervalTicks = (originTime.AddSeconds(interval) - originTime).Ticks;
            this.dataCount = dataCount;
            this.firstNo = originNo;
            this.datas = new List<byte[]>();
            this.barricades = new Dictionary<long, long>();
            this.nextBarricadeId = 0;
        }

        public long OriginNo { get; private set; }
        public DateTime OriginTime { get; private set; }
        public double Interval { get; private set; }
        public long NextNo { get; private set; }

        public int AppendData(long no, byte[] data)
        {
            int num = 0;
            if (no == this.NextNo)
            {
                this.datas.Add(data);
                this.NextNo++;
                num = 1;
                DropOldData();
            }
            return num;
        }

        public void GetDataRange(ref long startNo, ref long endNo)
        {
            if (this.datas.Count > 0)
            {
                startNo = this.firstNo;
                endNo = this.NextNo - 1;
            }
        }

        public byte[] GetScanData(long no)
        {
            byte[] data = null;
            if (no >= this.firstNo && no < this.NextNo)
                data = this.datas[(int)(no - this.firstNo)];
            return data;
        }

        public bool GetTime(long no, ref DateTime time)
        {
            bool held = no >= this.firstNo && no < this.NextNo;
            if (held)
                time = this.OriginTime.AddTicks((no - this.OriginNo) * this.intervalTicks);
            return held;
        }

        public long CreateBarricade()
        {
            long id = this.nextBarricadeId++;
            this.barricades[id] = this.firstNo;
            return id;
        }

        public void UpdateBarricade(long id, long no)
        {
            if (this.barricades.ContainsKey(id))
                this.barricades[id] = no;
        }

        public void RemoveBarricade(long id)
        {
            this.barricades.Remove(id);
        }

        /// <summary>
        /// 丟棄超過筆數的最舊資料，但不丟棄最低障礙之後的資料
        /// </summary>
        private void DropOldData()
        {
            long keepNo = long.MaxValue;
            foreach (long no in this.barricades.Values)
                keepNo = Math.Min(keepNo, no);

            long dropNum = Math.Min(this.datas.Count - this.dataCount, keepNo - this.firstNo);
            if (dropNum > 0)
            {
                this.datas.RemoveRange(0, (int)dropNum);
                this.firstNo += dropNum;
            }
        }

        private readonly long intervalTicks;
        private readonly int dataCount;
        private long firstNo;
        private List<byte[]> datas;
        private Dictionary<long, long> barricades;
        private long nextBarricadeId;
    }
}
