using System;
using System.Collections.Generic;

using MelviRix.Device.Example;
using MelviRix.Device.StandIn;
using Xunit;

namespace MelviRix.Device.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void StartMonitorsBothGroupsAndStopEndsTheSessionManually()
        {
            using (DeviceRun run = new DeviceRun(0.5, 600))
            {
                LoggerDevice device = run.Start("secret");
                // Session 0 must hold at least three records in both groups within 10 s.
                Assert.True(run.WaitForRecords(0, 3, 10));

                Assert.Equal(CommStatus.Normal, device.GetCommStatus());
                Assert.Equal(DeviceStandIn.SerialNo, device.GetDeviceSerialNo());
                // ID is the serial number packed by SerialNoConvertor.
                Assert.Equal(SerialNoConvertor.ConvertSerialNo(DeviceStandIn.SerialNo), device.ID);
                double interval;
                Assert.True(device.GetMonitorInterval(0, out interval));
                Assert.Equal(0.5, interval);
                Assert.True(device.GetRecordInterval(1, out interval));
                Assert.Equal(60, interval);
                // Only groups 0 and 1 exist, so index 2 gives false.
                Assert.False(device.GetMonitorInterval(2, out interval));
                Assert.False(device.IsSessionStopped(0));

                // Stopping ends session 0 with ManualStop and returns the comm status to None.
                device.Stop();
                MonitorSessionStopReason reason;
                Assert.True(device.GetSessionStopReason(0, out reason));
                Assert.Equal(MonitorSessionStopReason.ManualStop, reason);
                Assert.Equal(CommStatus.None, device.GetCommStatus());
            }
        }

        [Fact]
        public void SessionDataFollowsTheDeviceRecords()
        {
            using (DeviceRun run = new DeviceRun(0.5, 600))
            {
                LoggerDevice device = new LoggerDevice("127.0.0.1", (UInt16)run.Port, "admin", "secret");
                Assert.False(device.IsMonitorSessionStarted());
                // Before any session starts, the newest session number is -1.
                Assert.Equal(-1, device.GetNewestSessionNo());
                run.Start(device);
                Assert.True(run.WaitForRecords(0, 4, 10));

                Assert.Equal(0, device.GetNewestSessionNo());
                long nextSessionNo;
                // Session 0 is the newest, so there is no next session number.
                Assert.False(device.GetNextSessionNo(0, out nextSessionNo));
                // One data provider is kept per monitor group.
                Assert.Equal(2, device.GetDataProviderNum(0));
                Assert.Equal(3, device.GetSetting(0).MonitorGroups[0].Channels.Count);
                Assert.Equal("CHA001", device.GetSetting(0).MonitorGroups[0].Channels[2].tagNo);
                Assert.Null(device.GetSetting(1));

                for (int group = 0; group < 2; group++)
                {
                    // Group 0 records every 0.5 s and group 1 every 1 s.
                    double interval = group == 0 ? 0.5 : 1;
                    long firstNo = run.DeviceNo(0, group, 0);
                    Assert.Equal(0, device.GetOriginNo(0, group));
                    Assert.Equal(run.StandIn.StartTime.AddSeconds(firstNo * interval), device.GetOriginTime(0, group));
                    // Session numbers 0 to 3 must map to consecutive device numbers from firstNo
                    // on.
                    for (long no = 0; no < 4; no++)
                        Assert.Equal(firstNo + no, run.DeviceNo(0, group, no));
                }

                byte[] data, record;
                // Three records from session number 1 come back in 36 bytes, so each record is 12
                // bytes: three 4-byte channel values.
                Assert.Equal(3, device.GetMultiScanData(0, 0, 1, 3, out data));
                device.GetScanData(0, 0, 2, out record);
                Assert.Equal(36, data.Length);
                // The batch starts at record 1, so record 2 sits at offset 12.
                Assert.Equal(record, new ArraySegment<byte>(data, 12, 12).ToArray());
                // Bytes 8 to 11 hold channel 2, so record 1 carries its device number × 100 + 2.
                Assert.Equal(run.DeviceNo(0, 0, 1) * 100 + 2, BitConverter.ToInt32(data, 8));
                long startNo, endNo;
                device.GetDataRange(0, 1, out startNo, out endNo);
                // Asking past endNo returns no records. Asking at endNo returns one, though three
                // were requested.
                Assert.Equal(0, device.GetMultiScanData(0, 1, endNo + 1, 3, out data));
                Assert.Equal(1, device.GetMultiScanData(0, 1, endNo, 3, out data));
                // A group that does not exist gives DateTime.MinValue.
                Assert.Equal(DateTime.MinValue, device.GetOriginTime(0, 2));
            }
        }

        [Fact]
        public void CommandsRunOnTheScanThreadAndReturnTheDeviceAnswer()
        {
            using (DeviceRun run = new DeviceRun(0.5, 600))
            {
                LoggerDevice device = new LoggerDevice("127.0.0.1", (UInt16)run.Port, "admin", "secret");
                // Commands fail before Start because nothing is connected yet.
                Assert.False(device.StartMath());
                run.Start(device);
                Assert.True(run.WaitForRecords(0, 1, 10));

                Assert.True(device.StartMath());
                Assert.False(device.StartMath());
                Assert.True(device.ResetMath());
                Assert.True(device.StopMath());
                Assert.False(device.ResetMath());
                Assert.False(device.StopMath());
                Assert.True(device.StartRecord());
                Assert.True(device.StopRecord());
                // Once recording has stopped, a second StopRecord returns false.
                Assert.False(device.StopRecord());
            }
        }

        [Fact]
        public void BarricadesGoThroughToTheSession()
        {
            using (DeviceRun run = new DeviceRun(0.5, 600))
            {
                LoggerDevice device = run.Start("secret");
                Assert.True(run.WaitForRecords(0, 1, 10));
                // A valid group gives a non-negative barricade id, while group 2 gives -1.
                long id = device.CreateBarricade(0, 1);
                Assert.True(id >= 0);
                device.UpdateBarricade(0, 1, id, 0);
                device.RemoveBarricade(0, 1, id);
                Assert.Equal(-1, device.CreateBarricade(0, 2));
            }
        }
    }

    /// <summary>
    /// Each test makes monitoring fail at a different step and waits for the matching
    /// MonitorErrorType. Start itself still returns true, because DeviceRun.Start asserts it.
    /// </summary>
    public class MonitorErrorTests
    {
        /// <summary>
        /// A device whose groups come without channels.
        /// </summary>
        class ChannelLessDevice : LoggerDevice
        {
            public ChannelLessDevice(UInt16 port) : base("127.0.0.1", port, "admin", "secret") { }

            protected override DeviceMonitorSetting GetDeviceMonitorSetting()
            {
                // The setting is read through the base first, then every group's channels are
                // removed, so no group is in use.
                DeviceMonitorSetting setting = base.GetDeviceMonitorSetting();
                foreach (MonitorGroupSetting group in setting.MonitorGroups)
                    group.Channels.Clear();
                return setting;
            }
        }

        /// <summary>
        /// A device that has no monitor setting.
        /// </summary>
        class SettingLessDevice : LoggerDevice
        {
            public SettingLessDevice(UInt16 port) : base("127.0.0.1", port, "admin", "secret") { }

            protected override DeviceMonitorSetting GetDeviceMonitorSetting()
            {
                return null;
            }
        }

        /// <summary>
        /// A device whose third read reports a changed config; it counts its config reads.
        /// </summary>
        class ConfigChangingDevice : LoggerDevice
        {
            public ConfigChangingDevice(UInt16 port) : base("127.0.0.1", port, "admin", "secret") { }

            /// <summary>
            /// ConfigReads is polled from the test thread, and reads counts the calls to ReadData.
            /// </summary>
            public int ConfigReads;
            private int reads;

            protected override bool UpdateDeviceConfig(out bool configChanged)
            {
                this.ConfigReads++;
                return base.UpdateDeviceConfig(out configChanged);
            }

            protected override bool ReadData(int monitorGroupIndex, ref long startNo, ref long endNo, out List<byte[]> datas, out DateTime firstDataTime, out ReadDataError errorCode)
            {
                bool result = base.ReadData(monitorGroupIndex, ref startNo, ref endNo, out datas, out firstDataTime, out errorCode);
                // Only the third read is turned into a failure; the reads before and after it
                // return the base result.
                if (++this.reads == 3)
                {
                    errorCode = ReadDataError.ConfigChanged;
                    result = false;
                }
                return result;
            }
        }

        [Fact]
        public void NoDeviceAtTheFirstTryIsFirstConnectFailed()
        {
            using (DeviceRun run = new DeviceRun(0.5, 600))
            {
                run.StandIn.Stop();
                run.Start("secret");
                Assert.True(run.WaitForError(MonitorErrorType.FirstConnectFailed, 5));
                Assert.Equal(CommStatus.Error, run.Device.GetCommStatus());
            }
        }

        [Fact]
        public void AWrongPasswordIsAccessDenied()
        {
            using (DeviceRun run = new DeviceRun(0.5, 600))
            {
                run.Start("wrong");
                Assert.True(run.WaitForError(MonitorErrorType.AccessDenied, 5));
                Assert.False(run.Device.IsMonitorSessionStarted());
            }
        }

        [Fact]
        public void GroupsWithoutChannelsAreNoAvailableChannel()
        {
            using (DeviceRun run = new DeviceRun(0.5, 600))
            {
                run.Start(new ChannelLessDevice((UInt16)run.Port));
                Assert.True(run.WaitForError(MonitorErrorType.NoAvailableChannel, 5));
                Assert.False(run.Device.IsMonitorSessionStarted());
            }
        }

        [Fact]
        public void NoMonitorSettingIsNoAvailableChannel()
        {
            using (DeviceRun run = new DeviceRun(0.5, 600))
            {
                run.Start(new SettingLessDevice((UInt16)run.Port));
                // A null setting is reported the same way as groups without channels.
                Assert.True(run.WaitForError(MonitorErrorType.NoAvailableChannel, 5));
                Assert.False(run.Device.IsMonitorSessionStarted());
            }
        }

        [Fact]
        public void AReadReportingAConfigChangeReadsTheConfigAgain()
        {
            using (DeviceRun run = new DeviceRun(0.5, 600))
            {
                ConfigChangingDevice device = new ConfigChangingDevice((UInt16)run.Port);
                run.Start(device);
                // At least two config reads means the initial one plus a re-read after the
                // reported change.
                Assert.True(Loopback.WaitFor(delegate() { return device.ConfigReads >= 2; }, 5));
                Assert.True(run.WaitForRecords(0, 4, 10));
                // Monitoring goes on in session 0 after the re-read, because the newest session
                // number is still 0.
                Assert.Equal(0, device.GetNewestSessionNo());
            }
        }
    }
}
