/*
 * Holds one monitoring session's scan data, with one in-memory data provider for each monitor
 * group of a DeviceMonitorSetting, plus parallel lists for each group's device number offset and
 * open barricade ids. Data numbers inside a provider are local; adding the group's offset turns
 * them into the device's own numbering, and every comparison between sessions uses device numbers.
 * ConstructDataProvider must run for a group before AppendData or reads do anything for it. A
 * stopped session expires five minutes after StopSession once no barricade is open, and
 * CombineSession appends a later session's newer records onto this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;

namespace MelviRix.Device
{
    /// <summary>
    /// 監視Session
    /// </summary>
    class MonitorSession
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="monitorSetting">監視設定</param>
        public MonitorSession(DeviceMonitorSetting monitorSetting)
        {
            // -1 marks a session that has not been given a number yet.
            SessionNo = -1;
            this.MonitorSetting = monitorSetting;
            InitDataProviders();
            // The offsets and barricade sets get one slot per group, indexed like dataProviders;
            // all three lists must keep the same length.
            this.deviceDataNoOffsets = new List<long>();
            this.barricadeSets = new List<HashSet<long>>();
            for (int i = 0; i < MonitorSetting.GetMonitorGroupNum(); i++)
            {
                this.deviceDataNoOffsets.Add(0);
                this.barricadeSets.Add(new HashSet<long>());
            }

            validPeriod = new TimeSpan(0, 5, 0);
            isSessionStopped = false;
            stopReason = MonitorSessionStopReason.None;
        }

        #region 狀態

        /// <summary>
        /// Session是否已經停止
        /// </summary>
        public bool IsSessionStopped() { return isSessionStopped; }

        /// <summary>
        /// 停止原因
        /// </summary>
        public MonitorSessionStopReason GetStoppedReason() { return stopReason; }

        /// <summary>
        /// 停止監視
        /// </summary>
        /// <param name="reason">停止原因</param>
        public void StopSession(MonitorSessionStopReason reason)
        {
            isSessionStopped = true;
            stopReason = reason;
            // IsExpired measures the five minute validity from this time.
            stopTime = DateTime.Now;
        }

        /// <summary>
        /// 使否過期。
        /// </summary>
        public bool IsExpired()
        {
            // For example, a session stopped at 10:00 with no open barricades expires after 10:05,
            // while any open barricade keeps it alive however long ago it stopped.
            return isSessionStopped && (DateTime.Now - stopTime) > validPeriod && !IsInUse();
        }

        #endregion

        #region Data Provider

        /// <summary>
        /// Data提供器的數量
        /// </summary>
        public int GetDataProviderNum()
        {
            return MonitorSetting.GetMonitorGroupNum();
        }

        /// <summary>
        /// Data提供器的原始時間
        /// </summary>
        public DateTime GetOriginTime(int dataProviderIndex)
        {
            // MinValue is returned when the index is out of range or the group has no provider
            // yet.
            DateTime originTime = DateTime.MinValue;
            IDataProvider dataProvider = GetDataProvider(dataProviderIndex);

            if (dataProvider != null)
                originTime = dataProvider.OriginTime;

            return originTime;
        }

        /// <summary>
        /// Data提供器的原始Data編號
        /// </summary>
        public long GetOriginNo(int dataProviderIndex)
        {
            // -1 is returned when there is no provider for the index.
            long originNo = -1;
            IDataProvider dataProvider = GetDataProvider(dataProviderIndex);

            if (dataProvider != null)
                originNo = dataProvider.OriginNo;

            return originNo;
        }

        /// <summary>
        /// 取得Data編號範圍
        /// </summary>
        /// <param name="dataProviderIndex">提供器編號</param>
        /// <param name="startNo">最開始的編號</param>
        /// <param name="endNo">最後的編號</param>
        public void GetDataRange(int dataProviderIndex, out long startNo, out long endNo)
        {
            // (-1, -1) stays when there is no provider, which HasData treats as empty.
            startNo = -1;
            endNo = -1;
            IDataProvider dataProvider = GetDataProvider(dataProviderIndex);
            if (dataProvider != null)
            {
                dataProvider.GetDataRange(ref startNo, ref endNo);
            }
        }

        /// <summary>
        /// 目前是否有資料
        /// </summary>
        /// <param name="dataProviderIndex">提供器編號</param>
        /// <returns>是否有資料</returns>
        public bool HasData(int dataProviderIndex)
        {
            long startNo = -1, endNo = -1;
            GetDataRange(dataProviderIndex, out startNo, out endNo);
            // A range of (0, 0) holds one record and counts as data; the default (-1, -1) does
            // not.
            return startNo >= 0 && endNo >= startNo;
        }

        /// <summary>
        /// 建構Data Provider
        /// </summary>
        /// <param name="dataProviderIndex">提供器編號</param>
        /// <param name="originTime">最原始的日期時間</param>
        /// <param name="deviceDataNo">裝置上該監視組的的Data編號</param>
        public void ConstructDataProvider(int dataProviderIndex, DateTime originTime, long deviceDataNo)
        {
            // An out-of-range index is ignored without any error.
            if (dataProviderIndex >= 0 && dataProviderIndex < dataProviders.Count)
            {
                MonitorGroupSetting monitorGroupSetting = MonitorSetting.MonitorGroups[dataProviderIndex];
                List<TagInfo> tagInfoList = new List<TagInfo>();

                for (int i = 0; i < monitorGroupSetting.Channels.Count; i++)
                {
                    ChannelInfo channelInfo = monitorGroupSetting.Channels[i];
                    int dataType = 0;
                    ChannelTypeConvertor.ConvertChTypeToDataType(channelInfo.type, out dataType);
                    // The tag index and the device channel number are both the channel's position
                    // within the group.
                    TagInfo tagInfo = new TagInfo()
                    {
                        index = (short)i,
                        tagNo = channelInfo.tagNo,
                        tagComment = channelInfo.tagComment,
                        decimalPoint = (short)channelInfo.decimalPoint,
                        devChNo = i,
                        devIndex = 0,
                        dataType = dataType,
                        channelInfo = channelInfo
                    };
                    tagInfoList.Add(tagInfo);
                }

                // The provider's record count scales with 1000 over the monitor interval, but
                // never below 10000. An interval of 0.05 gives 20000, while an interval of 1 gives
                // 1000, which is raised to 10000.
                int dataCount = Math.Max((int)Math.Round(1000d / monitorGroupSetting.MonitorInterval), 10000);
                dataProviders[dataProviderIndex] = new MemDataProvider(
                    tagInfoList, 0, originTime, monitorGroupSetting.MonitorInterval, dataCount, true, false);

                // From now on, data number 0 of this provider maps to deviceDataNo.
                deviceDataNoOffsets[dataProviderIndex] = deviceDataNo;
            }
        }

        /// <summary>
        /// Data編號轉換為Device Data編號
        /// </summary>
        /// <param name="dataProviderIndex">提供器編號</param>
        /// <param name="dataNo">Data編號</param>
        public long ConvertToDeviceDataNo(int dataProviderIndex, long dataNo)
        {
            long deviceDataNo = 0;
            if (dataProviderIndex >= 0 && dataProviderIndex < deviceDataNoOffsets.Count)
                deviceDataNo = deviceDataNoOffsets[dataProviderIndex] + dataNo;

            return deviceDataNo;
        }

        /// <summary>
        /// 根據Data編號得到Scan資料
        /// </summary>
        public void GetScanData(int dataProviderIndex, long dataNo, out byte[] data)
        {
            // data stays null when the group has no provider.
            data = null;
            IDataProvider dataProvider = GetDataProvider(dataProviderIndex);
            if (dataProvider != null)
                data = dataProvider.GetScanData(dataNo);
        }

        
        /// <summary>
        /// 建立障礙
        /// </summary>
        /// <param name="dataProviderIndex">提供器編號</param>
        /// <returns>障礙編號</returns>
        public long CreateBarricade(int dataProviderIndex)
        {
            long id = -1;
            IDataProvider dataProvider = GetDataProvider(dataProviderIndex);
            if (dataProvider != null)
            {
                id = dataProvider.CreateBarricade();
                // The id is also recorded here so that IsInUse keeps the session from expiring; -1
                // is returned and nothing is recorded when there is no provider.
                barricadeSets[dataProviderIndex].Add(id);
            }
            return id;
        }

        /// <summary>
        /// 更新障礙編號
        /// </summary>
        /// <param name="dataProviderIndex">提供器編號</param>
        /// <param name="id">障礙編號</param>
        /// <param name="dataNo">Data編號(需要轉換)</param>
        public void UpdateBarricade(int dataProviderIndex, long id, long dataNo)
        {
            IDataProvider dataProvider = GetDataProvider(dataProviderIndex);
            if (dataProvider != null)
                dataProvider.UpdateBarricade(id, dataNo);
        }

        /// <summary>
        /// 移除障礙
        /// </summary>
        /// <param name="dataProviderIndex">提供器編號</param>
        /// <param name="id">障礙編號</param>
        public void RemoveBarricade(int dataProviderIndex, long id)
        {
            IDataProvider dataProvider = GetDataProvider(dataProviderIndex);
            if (dataProvider != null)
            {
                dataProvider.RemoveBarricade(id);
                // Removing the last id of every group lets IsExpired become true.
                barricadeSets[dataProviderIndex].Remove(id);
            }
        }

        /// <summary>
        /// 追加資料
        /// </summary>
        /// <param name="dataProviderIndex">Data提供器的編號</param>
        /// <param name="scanData">Scan資料</param>
        /// <returns>該筆資料的編號</returns>
        public long AppendData(int dataProviderIndex, byte[] scanData)
        {
            long no = 0;
            // 0 is returned when the index is invalid or the group has no provider.
            if (dataProviderIndex >= 0 && dataProviderIndex < dataProviders.Count)
            {
                IDataProvider dataProvider = dataProviders[dataProviderIndex];
                if (dataProvider != null)
                    no = dataProvider.AppendData(dataProvider.NextNo, scanData);
            }
            return no;
        }

        /// <summary>
        /// 取得下一個Data的時間時戳
        /// </summary>
        /// <param name="dataProviderIndex">Data提供器編號</param>
        /// <returns>時間時戳</returns>
        public DateTime GetNextDataTime(int dataProviderIndex)
        {
            DateTime nextDataTime = DateTime.MinValue;
            IDataProvider dataProvider = GetDataProvider(dataProviderIndex);
            if (dataProvider != null)
            {
                // This takes the time of the last stored record (NextNo - 1) and adds one
                // interval. A last record at 10:00:00 with an interval of 0.5 gives 10:00:00.5; if
                // no record time can be read, MinValue is returned.
                if (dataProvider.GetTime((dataProvider.NextNo - 1), ref nextDataTime))
                    nextDataTime = nextDataTime.AddSeconds(dataProvider.Interval);
                else
                    nextDataTime = DateTime.MinValue;
            }

            return nextDataTime;
        }

        #endregion

        #region Comparision

        /// <summary>
        /// Provider的時間是否與另外一個 MonitorSession一致
        /// </summary>
        /// <param name="session">另外一個session</param>
        /// <returns>一致就回傳TRUE</returns>
        public bool IsDataTimeConsistentWith(MonitorSession session)
        {
            bool isConsistent = false;
            // Sessions with different group counts are never consistent.
            if (dataProviders.Count == session.dataProviders.Count)
            {
                isConsistent = true;
                // The loop stops at the first group found not consistent.
                for (int i = 0; i < dataProviders.Count && isConsistent; i++)
                {
                    // Groups without a provider or data on both sides, or with different
                    // intervals, are not compared.
                    if (dataProviders[i] != null && session.dataProviders[i] != null
                        && dataProviders[i].Interval == session.dataProviders[i].Interval
                        && HasData(i) && session.HasData(i))
                    {
                        DateTime timeA = GetOriginTime(i);
                        DateTime timeB = session.GetOriginTime(i);
                        long originNoA = GetOriginNo(i);
                        originNoA = ConvertToDeviceDataNo(i, originNoA);
                        long originNoB = session.GetOriginNo(i);
                        originNoB = session.ConvertToDeviceDataNo(i, originNoB);

                        // The time gap in intervals must equal the gap in device numbers. Origins
                        // at 10:00:10 (device no 110) and 10:00:00 (device no 100) with a 1 s
                        // interval give 10 == 10, so they are consistent.
                        isConsistent = (long)Math.Round((timeA - timeB).TotalSeconds / dataProviders[i].Interval) == originNoA - originNoB;
                    }
                }
            }
            return isConsistent;
        }

        /// <summary>
        /// Data編號是否連續
        /// </summary>
        /// <param name="newSession">新的Session</param>
        /// <returns>連續就回傳true</returns>
        public bool IsDataNoContinuousWith(MonitorSession newSession)
        {
            bool isContinuous = false;
            if (dataProviders.Count == newSession.dataProviders.Count)
            {
                isContinuous = true;
                // The loop stops at the first group found not continuous.
                for (int i = 0; i < dataProviders.Count && isContinuous; i++)
                {
                    if (HasData(i) && newSession.HasData(i))
                    {
                        isContinuous = false;

                        long startNoOld, endNoOld;
                        GetDataRange(i, out startNoOld, out endNoOld);
                        startNoOld = ConvertToDeviceDataNo(i, startNoOld);
                        endNoOld = ConvertToDeviceDataNo(i, endNoOld);

                        long startNoNew, endNoNew;
                        newSession.GetDataRange(i, out startNoNew, out endNoNew);
                        startNoNew = newSession.ConvertToDeviceDataNo(i, startNoNew);
                        endNoNew = newSession.ConvertToDeviceDataNo(i, endNoNew);

                        // If the old session ends at device no 200, a new start of 201 is
                        // continuous, as is any overlap, while 203 leaves a gap and fails.
                        isContinuous = startNoNew <= endNoOld + 1;
                    }
                }
            }
            return isContinuous;
        }

        /// <summary>
        /// 把MonitorSession接起來
        /// </summary>
        /// <param name="newSession">新的Session</param>
        public void CombineSession(MonitorSession newSession)
        {
            // Both checks must pass, otherwise this session is left unchanged.
            if (IsDataTimeConsistentWith(newSession) && IsDataNoContinuousWith(newSession))
            {
                for (int i = 0; i < dataProviders.Count; i++)
                {
                    if (HasData(i) && newSession.HasData(i))
                    {
                        long startNoOld, endNoOld;
                        GetDataRange(i, out startNoOld, out endNoOld);
                        long deviceStartNoOld = ConvertToDeviceDataNo(i, startNoOld);
                        long deviceEndNoOld = ConvertToDeviceDataNo(i, endNoOld);

                        long startNoNew, endNoNew;
                        newSession.GetDataRange(i, out startNoNew, out endNoNew);
                        long deviceStartNoNew = newSession.ConvertToDeviceDataNo(i, startNoNew);
                        long deviceEndNoNew = newSession.ConvertToDeviceDataNo(i, endNoNew);

                        // Records are copied only when the new session reaches past this session's
                        // last device number.
                        if (deviceEndNoNew > deviceEndNoOld)
                        {
                            IDataProvider oldDataProvider = GetDataProvider(i);
                            IDataProvider newDataProvider = newSession.GetDataProvider(i);

                            // Only the tail beyond the old end is copied. With an old device end
                            // of 200, a new device end of 205 and a new local end of 50, j runs
                            // from 46 to 50, which are device numbers 201 to 205.
                            for (long j = (endNoNew - (deviceEndNoNew - deviceEndNoOld) + 1); j <= endNoNew; j++)
                            {
                                byte[] srcData = newDataProvider.GetScanData(j);
                                oldDataProvider.AppendData(oldDataProvider.NextNo, srcData);
                            }
                        }
                    }
                    else if (newSession.HasData(i))
                    {
                        // When this group has no data, the new session's provider object itself is
                        // taken over rather than copied, with its device number offset.
                        dataProviders[i] = newSession.GetDataProvider(i);
                        deviceDataNoOffsets[i] = newSession.deviceDataNoOffsets[i];
                    }
                }
            }
        }

        /// <summary>
        /// 計算兩個Session的資料遺失數量
        /// </summary>
        /// <param name="nextSession">Session</param>
        /// <param name="dataProviderIndex">資料提供器編號</param>
        /// <param name="num">遺失數量</param>
        /// <returns>是否計算成功</returns>
        public bool GetDataLackNum(MonitorSession nextSession, int dataProviderIndex, out long num)
        {
            bool ret = false;
            num = 0;
            // Consistent origins and data in both sessions for this group are required.
            if (IsDataTimeConsistentWith(nextSession) && HasData(dataProviderIndex) && nextSession.HasData(dataProviderIndex))
            {
                long startNoOld, endNoOld;
                GetDataRange(dataProviderIndex, out startNoOld, out endNoOld);
                endNoOld = ConvertToDeviceDataNo(dataProviderIndex, endNoOld);

                long startNoNew, endNoNew;
                nextSession.GetDataRange(dataProviderIndex, out startNoNew, out endNoNew);
                startNoNew = nextSession.ConvertToDeviceDataNo(dataProviderIndex, startNoNew);

                // An old end of 200 and a new start of 204 give num 3 (201 to 203); an overlap
                // returns false with num 0, and adjacent ranges return true with 0.
                if (startNoNew > endNoOld)
                {
                    num = startNoNew - endNoOld - 1;
                    ret = true;
                }
            }
            return ret;
        }

        #endregion

        #region 監視群組資料

        /// <summary>
        /// 是否具有所有監視群組的資料
        /// </summary>
        /// <returns>傳回真表示所有具有通道的監視群組都已具有資料提供器</returns>
        public bool HasAllMonitorGroupData()
        {
            bool result = true;
            if (dataProviders != null && MonitorSetting != null)
            {
                for (int i = 0; i < dataProviders.Count && result; i++)
                {
                    // Groups without channels need no provider; an empty setting yields true.
                    if (this.MonitorSetting.MonitorGroups[i].Channels.Count > 0)
                        result = dataProviders[i] != null;
                }
            }
            return result;
        }

        #endregion

        #region 該類別的私有函數

        /// <summary>
        /// 初始化Data提供器
        /// </summary>
        private void InitDataProviders()
        {
            dataProviders = new List<IDataProvider>();
            // The group count is read once, so the list has exactly one null slot per group until
            // ConstructDataProvider fills it.
            for (int n = MonitorSetting.GetMonitorGroupNum(), i = 0; i < n; i++)
                dataProviders.Add(null);
        }

        /// <summary>
        /// 回傳特定編號的資料提供器
        /// </summary>
        /// <param name="dataProviderIndex">資料提供器的編號</param>
        /// <returns>資料提供器</returns>
        private IDataProvider GetDataProvider(int dataProviderIndex)
        {
            IDataProvider provider = null;
            // This bounds check is what makes the public getters return their defaults for a bad
            // index instead of throwing.
            if (dataProviderIndex >= 0 && dataProviderIndex < dataProviders.Count)
                provider = dataProviders[dataProviderIndex];
            return provider;
        }

        /// <summary>
        /// 使否使用中
        /// </summary>
        private bool IsInUse()
        {
            bool isInUse = false;
            // 障礙還存在 
            foreach (HashSet<long> barricadeSet in barricadeSets)
            {
                // An open barricade on any single group is enough to mark the session in use.
                if (barricadeSet.Count > 0)
                {
                    isInUse = true;
                    break;
                }
            }
            return isInUse;
        }

        #endregion

        #region 私有變數

        /// <summary>
        /// Fixed at five minutes in the constructor.
        /// </summary>
        private readonly TimeSpan validPeriod;
        private List<IDataProvider> dataProviders;
        private List<long> deviceDataNoOffsets;
        private bool isSessionStopped;
        private MonitorSessionStopReason stopReason;
        private DateTime stopTime;

        /// <summary>
        /// 各資料提供器的障礙編號集合
        /// </summary>
        private List<HashSet<long>> barricadeSets;
        #endregion

        #region 公開屬性

        /// <summary>
        /// Session編號(由ProviderContainer所指定)
        /// </summary>
        public long SessionNo { get; set; }

        /// <summary>
        /// 監視設定
        /// </summary>
        public DeviceMonitorSetting MonitorSetting { get; set; }

        #endregion
    }
}
