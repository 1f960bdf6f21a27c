/*
 * Keeps one TCP connection to a device alive on a timer. A ScanThread calls OnScan once per
 * interval. OnScan opens the SyncSocket when the port is not Normal, then passes the open port to
 * the OnPortScan handler, which does the device I/O. A failed open or a failed handler call closes
 * the socket, marks the port Error and stretches the scan period to a 30 second retry interval;
 * the next successful open restores the normal interval. The status and handler fields are shared
 * between the scan thread and callers, guarded by locking on this object, and SyncExecute lets
 * other threads run work on the scan thread between scans.
 */
using System;

using MelviRix.Log;

namespace MelviRix.Device
{
    /// <summary>
    /// 連線狀態
    /// </summary>
    public enum CommStatus
    {
        /// <summary>
        /// 尚未使用連線
        /// </summary>
        None,

        /// <summary>
        /// 正常連線中
        /// </summary>
        Normal,

        /// <summary>
        /// 連線有錯誤
        /// </summary>
        Error,

        /// <summary>
        /// 重新試試看連線是否能恢復
        /// </summary>
        Retrying,
    }
    
    /// <summary>
    /// 乙太網路實體埠，用來做為掃描及各種通訊之用。
    /// </summary>
    public class CommPortEther : ICommPort
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="host">Host的IP位址</param>
        /// <param name="port">Host Port號碼</param>
        /// <param name="interval">掃描間隔</param>
        /// <param name="timeout">通訊逾時時間</param>
        public CommPortEther(string host, UInt16 port, TimeSpan interval, int timeout = 3000)
        {
            this.timeout = timeout;
            this.host = host;
            this.port = port;

            // The same IComm instance is reused for every later Open and Close cycle; Close only
            // disconnects it and never replaces it.
            comm = AllocComm(host, port);//SyncSocket
            // None makes the first OnScan attempt an Open before any handler is called.
            status = CommStatus.None;
            scanThread = new ScanThread();
            scanThread.Interval = interval;
            // The handlers are wired before Start, so the very first scan slot already reaches
            // OnScan, and OnStop closes the socket on the scan thread itself.
            scanThread.OnScan += new ScanThread.ScanHandler(OnScan);
            scanThread.OnStop += new EventHandler(OnStop);
            // The normal period is kept here as well as in scanThread, because a failure switches
            // scanThread.Interval to retryInterval and OnScan copies this value back after the
            // next open attempt.
            this.interval = interval;
            // Failures are retried every 30 seconds until Open succeeds.
            retryInterval = new TimeSpan(0, 0, 30);
        }

        /// <summary>
        /// 啟動通訊埠
        /// </summary>
        public void Start()
        {
            // Resetting to None means the next scan always tries Open again, even if the previous
            // run ended in Error.
            status = CommStatus.None;
            scanThread.Start();
        }

        /// <summary>
        /// 停止通訊埠
        /// </summary>
        public void Stop()
        {
            // This blocks until the scan thread has finished its current scan and OnStop has
            // closed the connection.
            scanThread.Stop();
        }

        /// <summary>
        /// 同步執行指定的行為
        /// </summary>
        /// <param name="action">行為</param>
        public void SyncExecute(Action action)
        {
            if (this.scanThread != null)
                this.scanThread.SyncExecute(action);
        }

        #region Private Methods

        /// <summary>
        /// 連線開啟，實際上是要丟給 comm 去處理。
        /// </summary>
        /// <returns>傳回連線開啟是否成功</returns>
        private bool Open()
        {
            bool result = false;
            try
            {
                // Exceptions from comm.Open are logged below and count as a failed open, so OnScan
                // only ever sees true or false.
                result = comm.Open();
            }
            catch (Exception exp)
            {
                LogWriter.Instance.WriteDebugLog(EventLogEntryType.Error, exp.Message);
            }
            LogWriter.Instance.WriteDebugLog(EventLogEntryType.Information,
                string.Format("Port[{0}] is opened. Result={1}", comm.GetDisplayAddress(), result));

            // OnOpenEvent is raised on every attempt, and result tells listeners whether the open
            // succeeded.
            if (this.OnOpenEvent != null)
                this.OnOpenEvent(this, result);

            return result;
        }

        /// <summary>
        /// 連線關閉，實際上是要丟給 comm 去處理。
        /// </summary>
        private void Close()
        {
            if (comm != null)
            {
                comm.Close();

                // OnCloseEvent always reports true, and it is raised only when comm exists.
                if (this.OnCloseEvent != null)
                    this.OnCloseEvent(this, true);
            }

            LogWriter.Instance.WriteDebugLog(EventLogEntryType.Information, 
                string.Format("Port[{0}] is closed.", comm.GetDisplayAddress()));
        }

        /// <summary>
        /// 被排程呼叫，用來進行掃描。
        /// </summary>
        /// <param name="time">掃描時間</param>
        /// <param name="dataLack">是否有錯過的掃描時間</param>
        private void OnScan(DateTime time, bool dataLack)
        {
            bool success = false;

            if (this.CommStatus != CommStatus.Normal)
            {
                // Error becomes Retrying for the duration of the open attempt, while None stays
                // None, which tells the first connection apart from a reconnect.
                if (this.CommStatus == CommStatus.Error)
                    this.CommStatus = CommStatus.Retrying;

                if (Open())
                    this.CommStatus = CommStatus.Normal;
                else
                    this.CommStatus = CommStatus.Error;

                // After any open attempt the normal interval is restored; if the open failed,
                // success stays false and the block below sets the retry interval again.
                scanThread.Interval = interval;
            }
            
            // success is true only when the port is Normal and the handler returns true, so a
            // failed open, a missing handler or a false return all lead to the close-and-retry
            // path.
            if (this.CommStatus == CommStatus.Normal && this.OnPortScan != null)
                success = this.OnPortScan(this, time, dataLack);

            if (!success)
            {
                Close();
                // ScanThread reads Interval after this callback returns, so the 30 second spacing
                // applies from the very next slot. For example, a failure at 10:00:00 with a 1
                // second interval gives the next scan at 10:00:30.
                scanThread.Interval = this.retryInterval;
                // Error makes the next scan go through the reopen path above.
                this.CommStatus = CommStatus.Error;
            }

            LogWriter.Instance.WriteDebugLog(EventLogEntryType.Information,
                string.Format("Port[{0}] is scaned. dataLack={1}, status={2}", comm.GetDisplayAddress(), dataLack, this.CommStatus));
        }

        /// <summary>
        /// 停止時所呼叫的函數。
        /// </summary>
        /// <param name="sender">呼叫者</param>
        /// <param name="e">沒有用到</param>
        private void OnStop(Object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// 用來配置一個 IComm 類別(SyncSocket)。
        /// </summary>
        /// <param name="host">Host的IP位址</param>
        /// <param name="port">Host Port號碼</param>
        /// <returns>配置好的 IComm</returns>
        private static IComm AllocComm(string host, UInt16 port)
        {
            return new SyncSocket(host, port);
        }

        #endregion

        #region Public Properties
        
        /// <summary>
        /// 掃描時至所呼叫的函數
        /// </summary>
        public OnPortScanHandler OnPortScan { 
            get
            {
                OnPortScanHandler handler = null;
                // The handler and status properties all lock the same object, so a handler swap
                // and a status change from the scan thread never interleave; the getter copies
                // under the lock and invokes outside it.
                lock (this)
                {
                    handler = this.onPortScan;
                }
                return handler;
            }
            set
            {
                lock (this)
                {
                    this.onPortScan = value;
                }
            }
        }

        /// <summary>
        /// 開啟時所呼叫的函數
        /// </summary>
        public CommEvent OnOpenEvent { 
            get
            {
                CommEvent handler = null;
                lock (this)
                {
                    handler = this.onOpenEvent;
                }
                return handler;
            }
            set
            {
                lock (this)
                {
                    this.onOpenEvent = value;
                }
            }
        }

        /// <summary>
        /// 關閉時所呼叫的函數
        /// </summary>
        public CommEvent OnCloseEvent {
            get
            {
                CommEvent handler = null;
                lock (this)
                {
                    handler = this.onCloseEvent;
                }
                return handler;
            }
            set
            {
                lock (this)
                {
                    this.onCloseEvent = value;
                }
            }
        }

        /// <summary>
        /// 目前連線的狀態
        /// </summary>
        public CommStatus CommStatus 
        {
            get
            {
                CommStatus value = CommStatus.None;
                lock (this)
                {
                    value = this.status;
                }
                return value;
            }
            // Only this class changes the status: Start resets it and OnScan moves it between
            // Retrying, Normal and Error.
            private set
            {
                lock (this)
                {
                    this.status = value;
                }
            }
        }

        /// <summary>
        /// 連線埠的掃描間隔
        /// </summary>
        public TimeSpan Interval 
        {
            get
            {
                // The MinValue default is always overwritten inside the lock.
                TimeSpan value = TimeSpan.MinValue;
                lock (this)
                {
                    value = this.interval;
                }
                return value;
            }
            set
            {
                lock (this)
                {
                    // The new value reaches scanThread only when OnScan next runs its reopen path,
                    // so a running Normal port keeps scanning at the old spacing until then.
                    this.interval = value;
                }
            }
        }

        /// <summary>
        /// This is read without the lock, because comm is assigned only in the constructor.
        /// </summary>
        public IComm Comm { get { return this.comm; } }

        #endregion

        #region 私有變數

        private int timeout;
        private string host;
        private UInt16 port;
        private IComm comm;
        private CommStatus status;
        private ScanThread scanThread;

        private TimeSpan interval;
        private TimeSpan retryInterval;

        private OnPortScanHandler onPortScan;
        private CommEvent onOpenEvent;
        private CommEvent onCloseEvent;

        #endregion
    
    }
}
