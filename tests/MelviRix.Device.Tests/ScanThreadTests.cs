/*
 * Exercises ScanThread's timing, its late-slot flag, cross-thread execution and shutdown in a
 * single sequence. OnScan logs each scheduled time and skip flag, and the first scan stalls long
 * enough to push the following slot late. SyncExecute calls are made before Start, while running,
 * with a throwing action, and after Stop. The test checks whether each action ran, and on which
 * thread. The order matters: the stop checks only mean anything once at least four scans have been
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Xunit;

namespace MelviRix.Device.Tests
{
    public class ScanThreadTests
    {
        [Fact]
        public void ScansRunAtScheduledSlotsAndFlagTheLateOnes()
        {
            ScanThread scanThread = new ScanThread();
            // Before Start no thread runs the action: it is dropped, and the caller goes on.
            Thread caller = new Thread(delegate() { scanThread.SyncExecute(delegate() { }); });
            caller.IsBackground = true;
            caller.Start();
            // The join succeeding within 2 s shows that the caller was not blocked waiting for a
            // thread that does not exist.
            Assert.True(caller.Join(2000));
            scanThread.Interval = TimeSpan.FromMilliseconds(200);
            List<DateTime> times = new List<DateTime>();
            List<bool> skips = new List<bool>();
            int scanThreadId = 0;
            bool stopped = false;
            scanThread.OnScan = delegate(DateTime time, bool skip)
            {
                lock (times)
                {
                    times.Add(time);
                    skips.Add(skip);
                }
                // This is kept so that it can later be compared with the thread that runs
                // SyncExecute's action.
                scanThreadId = Thread.CurrentThread.ManagedThreadId;
                // The first scan overruns its slot, so the slot after it is already late.
                if (times.Count == 1)
                    Thread.Sleep(500);
            };
            scanThread.OnStop = delegate(object sender, EventArgs e) { stopped = true; };

            scanThread.Start();
            Assert.True(Loopback.WaitFor(delegate() { lock (times) { return times.Count >= 4; } }, 5));
            int actionThreadId = 0;
            scanThread.SyncExecute(delegate() { actionThreadId = Thread.CurrentThread.ManagedThreadId; });
            // An action's exception reaches its caller, and the scan thread goes on.
            Assert.Throws<InvalidOperationException>(delegate() { scanThread.SyncExecute(delegate() { throw new InvalidOperationException(); }); });
            scanThread.Stop();

            Assert.True(stopped);
            // Equal IDs show that SyncExecute ran its action on the scan thread itself.
            Assert.Equal(scanThreadId, actionThreadId);
            lock (times)
            {
                Assert.Equal(new bool[] { false, true, false }, skips.GetRange(0, 3).ToArray());
                // Every gap is exactly 200 ms, even around the late slot. This shows that OnScan
                // receives the scheduled slot time rather than the time the scan actually ran.
                for (int i = 1; i < times.Count; i++)
                    Assert.Equal(TimeSpan.FromMilliseconds(200), times[i] - times[i - 1]);
            }
            int count = times.Count;
            bool ran = false;
            // After Stop, the action is dropped. The 300 ms pause gives it room to run if it
            // wrongly would.
            scanThread.SyncExecute(delegate() { ran = true; });
            Thread.Sleep(300);
            Assert.False(ran);
            // No scans arrive after Stop.
            Assert.Equal(count, times.Count);
        }
    }
}
