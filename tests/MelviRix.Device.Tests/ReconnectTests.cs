using MelviRix.Device.StandIn;
using Xunit;

namespace MelviRix.Device.Tests
{
    // Each class waits for the port's 30 s retry; as classes they wait side by side.

    public class ContinuousReconnectTests
    {
        [Fact]
        public void ContinuousDataJoinsTheLastSession()
        {
            // At 0.5 s per record, 600 records span 300 s, which is far more than the 30 s retry.
            // So no records are missing when the device reconnects.
            using (DeviceRun run = new DeviceRun(0.5, 600))
            {
                run.StartAndLoseStandIn();
                run.StandIn.Start();
                Assert.True(run.WaitForRecords(0, 40, 50));

                long nextSessionNo;
                // A false result means session 0 has no successor, so the reconnected data stayed
                // in the same session.
                Assert.False(run.Device.GetNextSessionNo(0, out nextSessionNo));
                Assert.False(run.Device.IsSessionStopped(0));
                for (int group = 0; group < 2; group++)
                {
                    long startNo, endNo;
                    run.Device.GetDataRange(0, group, out startNo, out endNo);
                    // Each record number must map to the first device number plus its offset, so
                    // the numbering has no hole across the reconnect. For example, if record 0 has
                    // device number 100, then record 5 must have 105.
                    for (long no = startNo; no <= endNo; no++)
                        Assert.Equal(run.DeviceNo(0, group, 0) + no, run.DeviceNo(0, group, no));
                }
            }
        }
    }

    public class DataLackReconnectTests
    {
        [Fact]
        public void AGapStopsTheSessionWithDataLack()
        {
            // The stand-in holds 10 s of records, less than the 30 s the port waits to reconnect.
            using (DeviceRun run = new DeviceRun(0.5, 20))
            {
                run.StartAndLoseStandIn();
                run.StandIn.Start();
                Assert.True(run.WaitForRecords(1, 1, 45));

                MonitorSessionStopReason reason;
                Assert.True(run.Device.GetSessionStopReason(0, out reason));
                Assert.Equal(MonitorSessionStopReason.DataLack, reason);
                Assert.False(run.Device.IsSessionStopped(1));
                long startNo, endNo, lackNum;
                run.Device.GetDataRange(0, 0, out startNo, out endNo);
                Assert.True(run.Device.GetDataLackNum(0, 1, 0, out lackNum));
                Assert.True(lackNum > 0);
                // The lack count is the run of device numbers skipped between session 0's last
                // record and session 1's first. For example, if they are 119 and 140, then 140 -
                // 119 - 1 = 20.
                Assert.Equal(run.DeviceNo(1, 0, 0) - run.DeviceNo(0, 0, endNo) - 1, lackNum);
            }
        }
    }

    public class ConfigChangedReconnectTests
    {
        [Fact]
        public void AChangedIntervalStopsTheSessionWithConfigChanged()
        {
            using (DeviceRun run = new DeviceRun(0.5, 600))
            {
                run.StartAndLoseStandIn();
                run.StandIn = new DeviceStandIn("127.0.0.1", run.Port, "admin", "secret", 2, 600);
                run.StandIn.Start();
                Assert.True(run.WaitForRecords(1, 1, 45));

                MonitorSessionStopReason reason;
                Assert.True(run.Device.GetSessionStopReason(0, out reason));
                Assert.Equal(MonitorSessionStopReason.ConfigChanged, reason);
                Assert.Equal(2, run.Device.GetSetting(1).MonitorGroups[0].MonitorInterval);
                Assert.Equal(0.5, run.Device.GetSetting(0).MonitorGroups[0].MonitorInterval);
            }
        }
    }

    public class LostDeviceTests
    {
        [Fact]
        public void ALostDeviceIsReadDataErrorThenConnectFailed()
        {
            using (DeviceRun run = new DeviceRun(0.5, 600))
            {
                run.StartAndLoseStandIn();
                // The status is already Error straight after the loss, before any retry.
                Assert.Equal(CommStatus.Error, run.Device.GetCommStatus());
                Assert.True(run.WaitForError(MonitorErrorType.ConnectFailed, 35));
                // The zero wait only checks what has already been reported. The first-connect
                // error must not appear, because the first connection succeeded.
                Assert.False(run.WaitForError(MonitorErrorType.FirstConnectFailed, 0));
            }
        }
    }
}
