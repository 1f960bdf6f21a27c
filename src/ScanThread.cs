/*
 * Runs a timer loop on its own thread that calls OnScan at fixed slots counted from the Start
 * time. It passes each slot's scheduled time rather than the actual time and flags slots that are
 * already a whole interval late. Between scans the loop polls about every millisecond for an
 * action queued by SyncExecute and runs it on the same thread, so queued actions never overlap a
 * scan. Start, Stop and SyncExecute share one lock, and each waits for the thread to acknowledge
 * through an event.
 */
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace MelviRix.Device
{
    /// <summary>
    /// 排程控制器(排程=定時去呼叫一個函數)。
    /// </summary>
    public class ScanThread
    {
        /// <summary>
        /// 初始化
        /// </summary>
        public ScanThread()
        {
            startEvent = new ManualResetEvent(false);
            stopEvent = new ManualResetEvent(false);
            // The 1 second default applies until the owner sets Interval.
            this.Interval = new TimeSpan(0, 0, 1);
            lockObject = new object();
            newActionEvent = new AutoResetEvent(false);
            actionFinishedEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// 啟動排程的動作。
        /// </summary>
        public void Start()
        {
            lock (lockObject)
            {
                if (thread == null || !thread.IsAlive)
                {
                    // Slots are counted from this moment, so the first OnScan fires immediately
                    // with the start time.
                    startScanTime = DateTime.Now;
                    scanClock = Stopwatch.StartNew();
                    nextScanTime = startScanTime;
                    startEvent.Reset();
                    stopEvent.Reset();
                    exit = false;

                    thread = new Thread(new ThreadStart(Execute));
                    thread.Start();
                    // This waits until Execute is running, so a following Stop or SyncExecute
                    // finds a live thread.
                    startEvent.WaitOne();
                }
            }
        }

        /// <summary>
        /// 停止排程的動作。
        /// </summary>
        public void Stop()
        {
            lock (lockObject)
            {
                if (thread != null && thread.IsAlive)
                {
                    stopEvent.Reset();
                    // exit is volatile so the loop sees it, and stopEvent is set only after OnStop
                    // has run, so Stop returns with the owner's cleanup done.
                    exit = true;
                    stopEvent.WaitOne();
                    thread = null;
                }
            }
        }

        /// <summary>
        /// 排程要執行的動作。
        /// </summary>
        /// <param name="action">要執行的動作。</param>
        public void SyncExecute(Action action)
        {
            lock (lockObject)
            {
                // Before Start, after a stop has begun or once the thread has died, the action is
                // dropped without running, so the caller is not left waiting for a thread that no
                // longer answers.
                if (!exit && thread != null && thread.IsAlive)
                {
                    // 把指定的動作丟給 scan thread 執行
                    insertAction = action;
                    newActionEvent.Set();
                    // The caller blocks here while still holding lockObject, so only one action is
                    // ever pending and insertAction is not overwritten.
                    actionFinishedEvent.WaitOne();
                    insertAction = null;
                    // An exception of the action is thrown again here, on the caller's thread.
                    ExceptionDispatchInfo exception = actionException;
                    actionException = null;
                    if (exception != null)
                        exception.Throw();
                }
            }
        }

        /// <summary>
        /// 實際在執行掃描(或排程)時所要執行的動作，實作設計方式為執行緒。
        /// </summary>
        protected void Execute()
        {
            this.startEvent.Set();

            while (!exit)
            {
                // The time is counted on a monotonic clock from Start, so a change of the system
                // clock neither stops the scans nor replays slots.
                DateTime now = startScanTime + scanClock.Elapsed;
                bool insert = false;
                // Missed slots are replayed one by one. For example, with a 1 s interval,
                // nextScanTime 10:00:00 and now 10:00:02.5, OnScan gets 10:00:00 with skip true,
                // 10:00:01 with skip true and 10:00:02 with skip false, and nextScanTime becomes
                // 10:00:03.
                while (!exit && now >= nextScanTime)
                {
                    bool skip = now >= nextScanTime + this.Interval;
                    if (this.OnScan != null)
                        this.OnScan(nextScanTime, skip);

                    // Interval is read after OnScan returns, so a handler that changes Interval
                    // alters the spacing from the next slot on.
                    nextScanTime += this.Interval;

                    // This checks without waiting, so a queued action runs between catch-up scans
                    // instead of after all of them.
                    insert = newActionEvent.WaitOne(0);
                    if (insert) 
                        break;
                }
                if (!insert)
                { 
                    // The 1 ms wait is the loop's idle step; it wakes at once when an action is
                    // queued.
                    insert = newActionEvent.WaitOne(1);
                }
                if (insert && insertAction != null)
                {
                    try
                    {
                        insertAction();
                    }
                    catch (Exception exp)
                    {
                        // The caller gets the exception from SyncExecute; the scan thread goes on.
                        actionException = ExceptionDispatchInfo.Capture(exp);
                    }
                    actionFinishedEvent.Set();
                }
            }

            // OnStop runs on this thread before stopEvent is released to Stop.
            if (this.OnStop != null)
                this.OnStop(this, null);
            stopEvent.Set();
        }

        /// <summary>
        /// 掃描的間隔時間
        /// </summary>
        public TimeSpan Interval { get; set; }

        /// <summary>
        /// 掃描時所呼叫的動作
        /// </summary>
        public ScanHandler OnScan;
        public delegate void ScanHandler(DateTime time, bool skip);

        /// <summary>
        /// 當掃描停止時所呼叫的動作
        /// </summary>
        public EventHandler OnStop;

        #region 私有變數

        private Thread thread;
        DateTime startScanTime;
        Stopwatch scanClock;
        DateTime nextScanTime;
        ManualResetEvent startEvent;
        ManualResetEvent stopEvent;
        volatile bool exit;

        private object lockObject;
        private AutoResetEvent newActionEvent;
        private AutoResetEvent actionFinishedEvent;
        private Action insertAction;
        private ExceptionDispatchInfo actionException;

        #endregion
    }
}
