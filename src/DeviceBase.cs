/*
 * Abstract base for a monitored device. It owns one communication port, a list of committed
 * monitor sessions and one pending temporary session. Start allocates the port, wires its scan,
 * open and close events and starts it. On open, the device logs in and loads its configuration,
 * which creates a temporary session. Each port scan then reads data per monitor group into the
 * temporary or the newest session. Once every group has data, the temporary session is merged into
 * the last session or added as a new one. Public query methods look up sessions by number under
 * lockObject. Stop logs out, unwires the port and marks the newest session stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Log;

namespace MelviRix.Device
{
    //##########################################################################
    public abstract class DeviceBase : IMonitorDevice
    {
        //**********************************************************************
        public long ID { get; set; }
        /// <summary>
        /// This is raised from OnCommOpen and OnPortScan. It is null-checked before each call, so
        /// leaving it unset simply drops the errors.
        /// </summary>
        public MonitorErrorEventHandler OnMonitorError { get; set; }

        //**********************************************************************
        public DeviceBase()
        {
            // OnPortScan runs ClearExpiredSessions at most once per five minutes.
            this.clearSessionInterval = new TimeSpan(0, 5, 0);

            this.commPort = null;
            this.monitorSessions = new List<MonitorSession>();
            this.lockObject = new object();

            // This stays true until the first OnCommOpen callback, so a failure on that first
            // callback is reported as FirstConnectFailed instead of ConnectFailed.
            this.firstTimeConnect = true;
            // This gates OnPortScan. No data is read until login and the configuration load
            // succeed.
            this.isReadyToRequireData = false;
            this.temporarySession = null;
            // The cleanup timer starts at construction, so the first cleanup comes at least five
            // minutes after the device is created.
            this.lastTimeClearSessions = DateTime.Now;
        }

        //#####################################################################
        //# 实现IMonitorDevice
        //#####################################################################
        #region IMonitorDevice 成员

        //====================================================================
        //== 监测管理
        //====================================================================
        //*********************************************************************
        public bool Start()
        {
            bool result = false;
            // A second Start while a port exists does nothing and returns false. Start also
            // returns false when the subclass allocates no port.
            if (this.commPort == null)
            {
                this.firstTimeConnect = true;
                this.commPort = AllocCommPort();
                if (this.commPort != null)
                {
                    // Handlers and InternalSetupComm come before commPort.Start, so the port is
                    // configured and its events wired when it begins running.
                    this.commPort.OnPortScan += OnPortScan;
                    this.commPort.OnOpenEvent += OnCommOpen;
                    this.commPort.OnCloseEvent += OnCommClose;
                    InternalSetupComm(this.commPort.Comm);
                    this.commPort.Start();
                    result = true;
                }
            }
            return result;
        }

        //*********************************************************************
        public void Stop()
        {
            if (this.commPort != null)
            {
                // Logout is sent only while the link is Normal. Otherwise the port is just
                // stopped.
                if (this.commPort.CommStatus == CommStatus.Normal)
                {
                    InternalLogout();
                }
                this.commPort.Stop();

                // Unhooking before dropping the reference keeps the old port from calling into
                // this device after a later Start allocates a new one.
                this.commPort.OnPortScan -= OnPortScan;
                this.commPort.OnOpenEvent -= OnCommOpen;
                this.commPort.OnCloseEvent -= OnCommClose;
                this.commPort = null;
            }
            // This runs even when no port existed, marking the newest session as ManualStop.
            // Readers then see IsSessionStopped return true for it.
            StopLastSession(MonitorSessionStopReason.ManualStop);
        }

        //====================================================================
        //== 数学运算
        //====================================================================
        //*********************************************************************
        public bool StartMath()
        {
            bool result = false;
            // The work runs through the port's SyncExecute. With no port the delegate never runs,
            // so each of these math and record calls returns false before Start or after Stop.
            SyncExecute(delegate()
            {
                result = InternalStartMath();
            });
            return result;
        }

        //*********************************************************************
        public bool StopMath()
        {
            bool result = false;
            SyncExecute(delegate()
            {
                result = InternalStopMath();
            });
            return result;
        }

        //*********************************************************************
        public bool ResetMath()
        {
            bool result = false;
            SyncExecute(delegate()
            {
                result = InternalResetMath();
            });
            return result;
        }

        //====================================================================
        //== 纪录
        //====================================================================
        //*********************************************************************
        public bool StartRecord()
        {
            bool result = false;
            SyncExecute(delegate()
            {
                result = InternalStartRecord();
            });
            return result;
        }

        //*********************************************************************
        public bool StopRecord()
        {
            bool result = false;
            SyncExecute(delegate()
            {
                result = InternalStopRecord();
            });
            return result;
        }

        //*********************************************************************
        /// <summary>
        /// 获取当前纪录间隔(单位：秒)
        /// </summary>
        public virtual bool GetRecordInterval(int monitorGroupIndex, out double recordInterval)
        {
            // The default reports failure with 0, so a subclass must override it to expose real
            // intervals.
            recordInterval = 0;
            return false;
        }

        //*********************************************************************
        /// <summary>
        /// 获取当前扫描间隔(单位：秒)
        /// </summary>
        public virtual bool GetMonitorInterval(int monitorGroupIndex, out double monitorInterval)
        {
            monitorInterval = 0;
            return false;
        }

        //====================================================================
        //== 监测过程获取数据
        //====================================================================
        //*********************************************************************
        public bool IsMonitorSessionStarted()
        {
            bool result = false;
            lock (this.lockObject)
            {
                // Only committed sessions count. A temporary session still waiting for all groups'
                // data does not make this true.
                result = this.monitorSessions.Count > 0;
            }
            return result;
        }

        //*********************************************************************
        public long GetNewestSessionNo()
        {
            // This returns -1 when nothing is committed. Numbers only grow as sessions are
            // appended, so the last entry is the newest.
            long sessionNo = -1;
            lock (this.lockObject)
            {
                if (this.monitorSessions.Count > 0)
                {
                    sessionNo = this.monitorSessions[this.monitorSessions.Count - 1].SessionNo;
                }
            }
            return sessionNo;
        }

        //*********************************************************************
        public DeviceMonitorSetting GetSetting(long sessionNo)
        {
            DeviceMonitorSetting setting = null;
            lock (this.lockObject)
            {
                // Session numbers need not match list positions, because ClearExpiredSessions
                // removes entries from the front. Lookup is always by number.
                MonitorSession session = GetSessionWithoutLock(sessionNo);
                if (session != null)
                {
                    setting = session.MonitorSetting;
                }
            }
            return setting;
        }

        //*********************************************************************
        public bool GetNextSessionNo(long sessionNo, out long nextSessionNo)
        {
            bool result = false;
            nextSessionNo = -1;
            lock (this.lockObject)
            {
                MonitorSession session = GetSessionWithoutLock(sessionNo);
                if (session != null)
                {
                    // For example, with sessions 3 and 4 in the list, asking for 3 gives 4 and
                    // true. Asking for 4 gives false with -1.
                    int index = this.monitorSessions.IndexOf(session) + 1;
                    if (index < this.monitorSessions.Count)
                    {
                        nextSessionNo = this.monitorSessions[index].SessionNo;
                        result = true;
                    }
                }
            }
            return result;
        }

        //*********************************************************************
        public bool IsSessionStopped(long sessionNo)
        {
            // A number not in the list, such as one already cleared as expired, is reported as
            // stopped.
            bool stopped = true;
            lock (this.lockObject)
            {
                MonitorSession session = GetSessionWithoutLock(sessionNo);
                if (session != null)
                {
                    stopped = session.IsSessionStopped();
                }
            }
            return stopped;
        }

        //*********************************************************************
        public bool GetSessionStopReason(long sessionNo, out MonitorSessionStopReason reason)
        {
            bool result = false;
            reason = MonitorSessionStopReason.None;
            lock (this.lockObject)
            {
                MonitorSession session = GetSessionWithoutLock(sessionNo);
                // A reason is returned only for a session that is both present and stopped. A
                // running session gives false with None.
                if (session != null && session.IsSessionStopped())
                {
                    reason = session.GetStoppedReason();
                    result = true;
                }
            }
            return result;
        }

        //*********************************************************************
        public bool GetDataLackNum(long preSessionNo, long nextSessionNo, int dataProviderIndex, out long num)
        {
            bool result = false;
            num = 0;
            lock (this.lockObject)
            {
                MonitorSession preSession = GetSessionWithoutLock(preSessionNo);
                MonitorSession nextSession = GetSessionWithoutLock(nextSessionNo);
                // Both sessions must still be in the list. Otherwise the result is false with num
                // 0.
                if (preSession != null && nextSession != null)
                {
                    result = preSession.GetDataLackNum(nextSession, dataProviderIndex, out num);
                }
            }
            return result;
        }

        //*********************************************************************
        public int GetDataProviderNum(long sessionNo)
        {
            int num = 0;
            lock (this.lockObject)
            {
                MonitorSession session = GetSessionWithoutLock(sessionNo);
                if (session != null)
                {
                    num = session.GetDataProviderNum();
                }
            }
            return num;
        }

        //*********************************************************************
        public DateTime GetOriginTime(long sessionNo, int dataProviderIndex)
        {
            // This returns DateTime.MinValue when the session is unknown.
            DateTime originTime = DateTime.MinValue;
            lock (this.lockObject)
            {
                MonitorSession session = GetSessionWithoutLock(sessionNo);
                if (session != null)
                {
                    originTime = session.GetOriginTime(dataProviderIndex);
                }
            }
            return originTime;
        }

        //*********************************************************************
        public long GetOriginNo(long sessionNo, int dataProviderIndex)
        {
            // This returns -1 when the session is unknown.
            long originNo = -1;
            lock (this.lockObject)
            {
                MonitorSession session = GetSessionWithoutLock(sessionNo);
                if (session != null)
                {
                    originNo = session.GetOriginNo(dataProviderIndex);
                }
            }
            return originNo;
        }

        //*********************************************************************
        public void GetDataRange(long sessionNo, int dataProviderIndex, out long startNo, out long endNo)
        {
            // -1/-1 marks an unknown session. Otherwise the session fills the inclusive range it
            // holds for that group.
            startNo = -1;
            endNo = -1;
            lock (this.lockObject)
            {
                MonitorSession session = GetSessionWithoutLock(sessionNo);
                if (session != null)
                {
                    session.GetDataRange(dataProviderIndex, out startNo, out endNo);
                }
            }
        }

        //*********************************************************************
        public void GetScanData(long sessionNo, int dataProviderIndex, long dataNo, out byte[] data)
        {
            data = null;
            lock (this.lockObject)
            {
                MonitorSession session = GetSessionWithoutLock(sessionNo);
                if (session != null)
                {
                    session.GetScanData(dataProviderIndex, dataNo, out data);
                }
            }
        }

        //*********************************************************************
        public long GetMultiScanData(long sessionNo, int dataProviderIndex, long startDataNo, long maxDataNum, out byte[] data)
        {
            data = null;
            long num = 0;
            lock (this.lockObject)
            {
                MonitorSession session = GetSessionWithoutLock(sessionNo);
                if (session != null)
                {
                    long startNo = -1;
                    long endNo = -1;
                    session.GetDataRange(dataProviderIndex, out startNo, out endNo);
                    // The start number must lie inside the stored inclusive range, or nothing is
                    // returned. For example, with a range of 10..19, a start of 15 and a maximum
                    // of 100, the count is min(100, 19-15+1) = 5.
                    if (startDataNo >= startNo && startDataNo <= endNo)
                    {
                        num = Math.Min(maxDataNum, endNo - startDataNo + 1);
                        // A single record is returned as is, without copying into a new buffer.
                        if (num == 1)
                        {
                            session.GetScanData(dataProviderIndex, startDataNo, out data);
                        }
                        else
                        {
                            for (int i = 0; i < num; i++)
                            {
                                byte[] temp = null;
                                session.GetScanData(dataProviderIndex, startDataNo + i, out temp);
                                if (data == null)
                                {
                                    // The buffer is sized from the first record's length times the
                                    // count, and each record goes to offset i*temp.Length. This
                                    // concatenation relies on every record having the same length
                                    // as the first.
                                    data = new byte[temp.Length * num];
                                }
                                Array.Copy(temp, 0, data, temp.Length * i, temp.Length);
                            }
                        }
                    }
                }
            }
            return num;
        }

        //*********************************************************************
        public long CreateBarricade(long sessionNo, int dataProviderIndex)
        {
            long barricadeId = -1;
            lock (this.lockObject)
            {
                // No null check is made here, so sessionNo must name a session that is still in
                // the list. The same holds for UpdateBarricade and RemoveBarricade.
                barricadeId = GetSessionWithoutLock(sessionNo).CreateBarricade(dataProviderIndex);
            }
            return barricadeId;
        }

        //*********************************************************************
        public void UpdateBarricade(long sessionNo, int dataProviderIndex, long id, long dataNo)
        {
            lock (this.lockObject)
            {
                GetSessionWithoutLock(sessionNo).UpdateBarricade(dataProviderIndex, id, dataNo);
            }
        }

        //*********************************************************************
        public void RemoveBarricade(long sessionNo, int dataProviderIndex, long id)
        {
            lock (this.lockObject)
            {
                GetSessionWithoutLock(sessionNo).RemoveBarricade(dataProviderIndex, id);
            }
        }

        //*********************************************************************
        public virtual string GetDeviceSerialNo()
        {
            return "";
        }

        //*********************************************************************
        public CommStatus GetCommStatus()
        {
            // This returns None when no port is allocated, that is, before Start or after Stop.
            CommStatus status = CommStatus.None;
            lock (this.lockObject)
            {
                if (this.commPort != null)
                {
                    status = this.commPort.CommStatus;
                }
            }
            return status;
        }

        #endregion


        //#####################################################################
        //# 实现
        //#####################################################################
        #region 设备逻辑实现

        //*********************************************************************
        protected ICommPort AllocCommPort(CommType commType, string host, UInt16 port)
        {
            // Subclasses can call this from their AllocCommPort override to get a port from the
            // shared CommPortMgr.
            return CommPortMgr.GetInstance().AllocCommPort(commType, host, port);
        }

        //*********************************************************************
        private bool OnPortScan(ICommPort comm, DateTime time, bool dataLack)
        {
            // This returns false when the device is not ready or a read fails, and true after a
            // config or time change. Reads are done per monitor group, with the list index i used
            // as the group index.
            bool result = false;
            if (this.isReadyToRequireData)
            {
                #region 读取数据
                bool requireFailed = false;
                // Each range starts where the stored data for its group ends. endNo -1 leaves the
                // upper bound to ReadData.
                List<DataRange> dataRanges = GetDataRangeToRequire();
                for (int i = 0; i < dataRanges.Count; i++)  // 以组为单位
                {
                    long startNo = dataRanges[i].startNo;
                    long endNo = dataRanges[i].endNo;
                    List<byte[]> dataBlock;
                    DateTime dataTime;
                    ReadDataError error;
                    // ReadData may rewrite startNo and endNo by ref to the numbers the device
                    // actually returned.
                    if (ReadData(i, ref startNo, ref endNo, out dataBlock, out dataTime, out error))
                    {
                        // Empty or negative ranges are accepted as success but store nothing.
                        if (startNo >= 0 && endNo >= startNo)
                        {
                            lock (this.lockObject)
                            {
                                bool appendable = false;
                                // Data goes into the pending temporary session when one exists,
                                // and into the newest committed session otherwise.
                                MonitorSession session = this.temporarySession != null ? this.temporarySession : GetLastMonitorSession();
                                // A group's first block creates its data provider at this time and
                                // number. A later block is appended only if its first time equals
                                // the time the session expects next. A mismatch is treated as
                                // TimeChanged.
                                if (!session.HasData(i))
                                {
                                    session.ConstructDataProvider(i, dataTime, startNo);
                                    appendable = true;
                                }
                                else if (session.GetNextDataTime(i) == dataTime)
                                {
                                    appendable = true;
                                }

                                if (appendable)
                                {
                                    foreach (byte[] data in dataBlock)
                                    {
                                        // Appending stops at the first record that AppendData does
                                        // not accept with 1. The rest of the block is dropped.
                                        if (session.AppendData(i, data) != 1)
                                        {
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    error = ReadDataError.TimeChanged;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (error == ReadDataError.ConfigChanged || error == ReadDataError.TimeChanged)
                        {
                            // 配置变更在下面处理
                        }
                        else
                        {
                            // Any other error is logged, reported as ReadDataError and ends the
                            // loop, so later groups are not read on this scan.
                            requireFailed = true;
                            string errormsg = string.Format("从设备获取数据时发生错误，错误类型: {0}", error.ToString());
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, errormsg);
                            if (this.OnMonitorError != null)
                            {
                                this.OnMonitorError(this, MonitorErrorType.ReadDataError);
                            }
                            break;
                        }
                    }

                    // This also catches a TimeChanged set by the append check above. The
                    // configuration is reloaded, which replaces the temporary session, and monitor
                    // info is reset. The early return skips the session apply and cleanup on this
                    // scan.
                    if (error == ReadDataError.ConfigChanged || error == ReadDataError.TimeChanged)
                    {
                        string errormsg = string.Format("从设备获取数据时发生配置变更，类型: {0}", error.ToString());
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, errormsg);
                        this.isReadyToRequireData = UpdateDeviceConfig();
                        InitializeMonitorInfo();
                        return true;
                    }
                }
                #endregion

                #region 应用临时monitor会话
                // The temporary session is committed only once every monitor group has data, so
                // partial reads never become a session.
                if (this.temporarySession != null && this.temporarySession.HasAllMonitorGroupData())
                {
                    ApplyTempSession();
                }
                #endregion

                #region 清理过期会话
                if (DateTime.Now - this.lastTimeClearSessions > this.clearSessionInterval)
                {
                    ClearExpiredSessions();
                    this.lastTimeClearSessions = DateTime.Now;
                }
                #endregion

                result = !requireFailed;
            }
            return result;
        }



        //*********************************************************************
        private void OnCommOpen(object sender, bool result)
        {
            // Readiness is reset on every open callback. Only a successful login plus
            // configuration load sets it again.
            this.isReadyToRequireData = false;
            if (result)
            {
                LoginErrorCode loginResult = InternalLogin();
                if (loginResult == LoginErrorCode.None)
                {
                    // On success, this creates a fresh temporary session from the loaded setting
                    // and adjusts the scan interval.
                    this.isReadyToRequireData = UpdateDeviceConfig();

                    DeviceMonitorSetting deviceMonitorSetting = GetDeviceMonitorSetting();
                    // A missing setting or zero channels blocks data reads even if the
                    // configuration loaded, and reports NoAvailableChannel.
                    if (deviceMonitorSetting == null || deviceMonitorSetting.GetTotalChannelNum() <= 0)
                    {
                        this.isReadyToRequireData = false;
                        if (this.OnMonitorError != null)
                        {
                            this.OnMonitorError(this, MonitorErrorType.NoAvailableChannel);
                        }
                    }

                    // Monitor info is initialised whenever login succeeds, whether or not the
                    // device ended up ready.
                    InitializeMonitorInfo();
                }
                else if (loginResult == LoginErrorCode.LoginInfoError)
                {
                    if (this.OnMonitorError != null)
                    {
                        this.OnMonitorError(this, MonitorErrorType.AccessDenied);
                    }
                }
            }
            else
            {
                if (this.OnMonitorError != null)
                {
                    this.OnMonitorError(this, this.firstTimeConnect ? MonitorErrorType.FirstConnectFailed : MonitorErrorType.ConnectFailed);
                }
            }
            // This is cleared after the first callback, whatever its outcome.
            this.firstTimeConnect = false;
        }

        //*********************************************************************
        private void OnCommClose(object sender, bool result)
        {
        }
        #endregion

        //#####################################################################
        //# 接口方法
        //#####################################################################
        #region 接口成员
        //*********************************************************************
        protected abstract ICommPort AllocCommPort();

        //*********************************************************************
        protected abstract void InternalSetupComm(IComm comm);

        //*********************************************************************
        protected abstract LoginErrorCode InternalLogin();

        //*********************************************************************
        protected abstract void InternalLogout();
        #endregion


        //#####################################################################
        //# 接口方法
        //#####################################################################
        #region 核心接口成员

        //*********************************************************************
        protected abstract bool InternalStartMath();

        //*********************************************************************
        protected abstract bool InternalStopMath();

        //*********************************************************************
        protected abstract bool InternalResetMath();

        //*********************************************************************
        protected abstract bool InternalStartRecord();

        //*********************************************************************
        protected abstract bool InternalStopRecord();

        #endregion


        //#####################################################################
        //# 接口方法
        //#####################################################################
        #region 监测接口成员

        //*********************************************************************
        protected abstract void InitializeMonitorInfo();

        //*********************************************************************
        protected abstract bool UpdateDeviceConfig(out bool configChanged);

        //*********************************************************************
        protected abstract DeviceMonitorSetting GetDeviceMonitorSetting();

        //*********************************************************************
        protected abstract bool ReadData(int monitorGroupIndex, ref long startNo, ref long endNo, out List<byte[]> datas, out DateTime firstDataTime, out ReadDataError errorCode);

        #endregion


        //#####################################################################
        //# 内部方法
        //#####################################################################
        #region 监测过程获取数据

        //*********************************************************************
        private void SyncExecute(Action action)
        {
            // With no port the action is silently skipped, which is why the public wrappers fall
            // back to false.
            if (this.commPort != null)
            {
                this.commPort.SyncExecute(action);
            }
        }

        //*********************************************************************
        private MonitorSession GetSessionWithoutLock(long sessionNo)
        {
            // This is a linear search by SessionNo and returns null when the number is not found.
            // Callers must already hold lockObject.
            MonitorSession session = null;
            foreach (MonitorSession temp in this.monitorSessions)
            {
                if (temp.SessionNo == sessionNo)
                {
                    session = temp;
                    break;
                }
            }
            return session;
        }
        #endregion


        //#####################################################################
        //# 内部方法
        //#####################################################################
        #region 监测会话实现

        //*********************************************************************
        private MonitorSession CreateMonitorSession(DeviceMonitorSetting monitorSetting)
        {
            return new MonitorSession(monitorSetting);
        }

        //*********************************************************************
        private List<DataRange> GetDataRangeToRequire()
        {
            // This builds one range per data provider of the session being filled. The list is
            // empty when there is neither a temporary nor a committed session.
            List<DataRange> ranges = new List<DataRange>();
            bool sessionStarted = this.monitorSessions.Count > 0;
            // This is true only for the very first temporary session, before any session is
            // committed.
            bool tempSessionStarted = (this.temporarySession != null && !sessionStarted);
            MonitorSession session = this.temporarySession != null ? this.temporarySession : GetLastMonitorSession();
            if (session != null)
            {
                int num = session.GetDataProviderNum();
                for (int i = 0; i < num; i++)
                {
                    DataRange range = new DataRange() { startNo = 0, endNo = -1 };
                    if (tempSessionStarted)
                    {
                        // A start of -1 is passed to ReadData for the very first session.
                        range.startNo = -1;
                    }
                    else
                    {
                        if (session.HasData(i))
                        {
                            long startNo;
                            long endNo;
                            session.GetDataRange(i, out startNo, out endNo);
                            // This asks the device for data from the number just after the last
                            // stored one. For example, local numbers 0..99 lead to
                            // ConvertToDeviceDataNo(i, 100). A session with no data for the group
                            // keeps the start of 0.
                            range.startNo = session.ConvertToDeviceDataNo(i, endNo + 1);
                        }
                    }
                    ranges.Add(range);
                }
            }
            return ranges;
        }

        //*********************************************************************
        private bool UpdateDeviceConfig()
        {
            bool result = false;
            bool configChanged = false;
            if (UpdateDeviceConfig(out configChanged))
            {
                // The flag is combined with OR, so a change found by an earlier reload is still
                // seen by IsTempSessionCombinable until ApplyTempSession clears it.
                this.isConfigChanged = configChanged || this.isConfigChanged;

                DeviceMonitorSetting deviceMonitorSetting = GetDeviceMonitorSetting();
                if (deviceMonitorSetting != null)
                {
                    // Every successful reload discards any pending temporary session and starts
                    // filling a new one. If the reload fails or gives no setting, the old
                    // temporary session and the scan interval stay as they were, and false is
                    // returned.
                    this.temporarySession = CreateMonitorSession(deviceMonitorSetting);
                    UpdateScanInterval(deviceMonitorSetting);
                    result = true;
                }
            }
            return result;
        }

        //*********************************************************************
        private void ApplyTempSession()
        {
            if (this.temporarySession != null)
            {
                lock (this.lockObject)
                {
                    if (this.monitorSessions.Count == 0)
                    {
                        // The first committed session is numbered 0, and each later new session
                        // gets the last number plus 1.
                        this.temporarySession.SessionNo = 0;
                        this.monitorSessions.Add(this.temporarySession);
                    }
                    else
                    {
                        MonitorSessionStopReason notCombineReason;
                        if (IsTempSessionCombinable(out notCombineReason))
                        {
                            // When combinable, the temporary data is merged into the last session
                            // and no new number is issued.
                            CombineSession(GetLastMonitorSession(), this.temporarySession);
                        }
                        else
                        {
                            // The last session is stopped with the reason found, so readers can
                            // see why the sequence broke before the new session appears.
                            StopLastSession(notCombineReason);
                            this.temporarySession.SessionNo = GetLastMonitorSession().SessionNo + 1;
                            this.monitorSessions.Add(this.temporarySession);
                        }
                    }
                    // The change flag and the temporary session are cleared together, so the next
                    // reload starts from a clean state.
                    this.isConfigChanged = false;
                    this.temporarySession = null;
                }
            }
        }

        //*********************************************************************
        private void StopLastSession(MonitorSessionStopReason reason)
        {
            // The lock is re-entrant for the same thread, so this is also safe to call from
            // ApplyTempSession while it holds lockObject.
            lock (this.lockObject)
            {
                MonitorSession lastSession = GetLastMonitorSession();
                if (lastSession != null)
                {
                    lastSession.StopSession(reason);
                }
            }
        }

        //*********************************************************************
        private bool IsTempSessionCombinable(out MonitorSessionStopReason notCombineReason)
        {
            bool combinable = true;
            notCombineReason = MonitorSessionStopReason.None;

            lock (this.lockObject)
            {
                // The checks run in order. A recorded config change, or inconsistent data times,
                // gives ConfigChanged. Non-continuous data numbers give DataLack. A last session
                // must exist, which ApplyTempSession ensures before calling this.
                if (this.isConfigChanged)
                {
                    combinable = false;
                    notCombineReason = MonitorSessionStopReason.ConfigChanged;
                }
                else
                {
                    if (GetLastMonitorSession().IsDataTimeConsistentWith(this.temporarySession))
                    {
                        if (GetLastMonitorSession().IsDataNoContinuousWith(this.temporarySession))
                        {
                            combinable = true;
                        }
                        else
                        {
                            combinable = false;
                            notCombineReason = MonitorSessionStopReason.DataLack;
                        }
                    }
                    else
                    {
                        combinable = false;
                        notCombineReason = MonitorSessionStopReason.ConfigChanged;
                    }
                }
            }
            return combinable;
        }

        //*********************************************************************
        private void CombineSession(MonitorSession baseSession, MonitorSession deltaSession)
        {
            baseSession.CombineSession(deltaSession);
        }

        //*********************************************************************
        private void ClearExpiredSessions()
        {
            lock (this.lockObject)
            {
                int num = 0;
                // Only a leading run of expired sessions is removed, and the scan stops at the
                // first live one. For example, with expired, expired, live, expired, the first two
                // go. The newest session is never removed here.
                for (int i = 0; i < this.monitorSessions.Count - 1; i++)        //当最后一个条目不appendData的时候，仍会自己关闭
                {
                    if (!this.monitorSessions[i].IsExpired())
                    {
                        break;
                    }
                    else
                    {
                        num++;
                    }
                }
                if (num > 0)
                {
                    this.monitorSessions.RemoveRange(0, num);
                }
            }
        }

        //*********************************************************************
        private void UpdateScanInterval(DeviceMonitorSetting setting)
        {
            if (setting.MonitorGroups.Count > 0)
            {
                // The port is scanned at the shortest group interval, limited to between 0.1 and
                // 60 seconds. For example, groups at 0.05 s and 2 s give 0.1 s. With no groups the
                // interval is left unchanged.
                double minInterval = double.MaxValue;
                foreach (MonitorGroupSetting groupSetting in setting.MonitorGroups)
                {
                    if (minInterval > groupSetting.MonitorInterval)
                    {
                        minInterval = groupSetting.MonitorInterval;
                    }
                }

                if (minInterval < 0.1)
                {
                    minInterval = 0.1;
                }
                if (minInterval > 60)
                {
                    minInterval = 60;
                }
                this.commPort.Interval = TimeSpan.FromSeconds(minInterval);
            }
        }

        //*********************************************************************
        private MonitorSession GetLastMonitorSession()
        {
            MonitorSession session = null;
            // This returns null when no session has been committed yet.
            if (this.monitorSessions != null && this.monitorSessions.Count > 0)
            {
                session = this.monitorSessions.Last();
            }
            return session;
        }
        #endregion


        //##############################################################
        //#   数据成员
        //##############################################################

        //*********************************************************************
        private readonly TimeSpan clearSessionInterval;
        /// <summary>
        /// This guards monitorSessions and the session handoff between the port scan thread and the
        /// public query methods.
        /// </summary>
        private object lockObject;
        private List<MonitorSession> monitorSessions;
        private ICommPort commPort;

        private bool firstTimeConnect;
        private bool isReadyToRequireData;
        /// <summary>
        /// This is set by UpdateDeviceConfig and cleared only in ApplyTempSession. When set, the
        /// next commit starts a new session instead of merging.
        /// </summary>
        private bool isConfigChanged;
        /// <summary>
        /// This is filled by OnPortScan after each configuration load, and is committed or merged
        /// once all groups have data.
        /// </summary>
        private MonitorSession temporarySession;
        private DateTime lastTimeClearSessions;
    }
}
