/*
 * Checks how MonitorSession links a new session to an older one. It compares origin times and
 * number gaps, tests number continuity and combines only the newer records. It counts missing
 * numbers and uses barricades to hold records and to keep a stopped session from expiring. Every
 * session comes from Create, so time and device number advance together at 1 s per record.
 */
using System;
using System.Reflection;

using MelviRix.Data.Core;
using Xunit;

namespace MelviRix.Device.Tests
{
    public class MonitorSessionTests
    {
        static readonly DateTime Origin = new DateTime(2026, 12, 18, 10, 0, 0);

        /// <summary>
        /// A session of groupNum alike groups with a 1 s interval holding device numbers first to
        /// last, each record holding its device number.
        /// </summary>
        static MonitorSession Create(long firstNo, long lastNo, int groupNum = 1)
        {
            DeviceMonitorSetting setting = new DeviceMonitorSetting();
            for (int i = 0; i < groupNum; i++)
            {
                setting.MonitorGroups.Add(new MonitorGroupSetting());
                setting.MonitorGroups[i].Channels.Add(new ChannelInfo());
            }
            MonitorSession session = new MonitorSession(setting);
            for (int i = 0; i < groupNum; i++)
            {
                // Group i gets origin Origin + firstNo seconds at device number firstNo, so time
                // and number agree.
                session.ConstructDataProvider(i, Origin.AddSeconds(firstNo), firstNo);
                for (long no = firstNo; no <= lastNo; no++)
                    Assert.Equal(1, session.AppendData(i, BitConverter.GetBytes(no)));
            }
            return session;
        }

        [Fact]
        public void OriginsAreConsistentWhenTimeAndNumberGapsAgree()
        {
            MonitorSession session = Create(100, 104);
            // Device number 100 is at Origin + 100 s and 110 at Origin + 110 s: ten numbers for
            // ten seconds, so the origins are consistent.
            Assert.True(session.IsDataTimeConsistentWith(Create(110, 110)));

            MonitorSession shifted = Create(110, 110);
            // Group 0 is rebuilt with number 110 at Origin + 111 s, one second off from the number
            // gap.
            shifted.ConstructDataProvider(0, Origin.AddSeconds(111), 110);
            shifted.AppendData(0, new byte[8]);
            Assert.False(session.IsDataTimeConsistentWith(shifted));

            // A consistent group after an inconsistent one does not make the sessions consistent.
            shifted = Create(110, 110, 2);
            shifted.ConstructDataProvider(0, Origin.AddSeconds(111), 110);
            shifted.AppendData(0, new byte[8]);
            Assert.False(Create(100, 104, 2).IsDataTimeConsistentWith(shifted));

            // A session without groups is never consistent.
            Assert.False(new MonitorSession(new DeviceMonitorSetting()).IsDataTimeConsistentWith(Create(1, 1)));
        }

        [Fact]
        public void NumbersAreContinuousUpToTheNextNumber()
        {
            MonitorSession session = Create(100, 104);
            // The next number after 104 is 105. A new session starting at 105, or overlapping from
            // 102, is continuous, while 106 leaves a gap.
            Assert.True(session.IsDataNoContinuousWith(Create(105, 107)));
            Assert.True(session.IsDataNoContinuousWith(Create(102, 107)));
            Assert.False(session.IsDataNoContinuousWith(Create(106, 107)));
        }

        [Fact]
        public void CombiningAppendsOnlyTheNewerRecords()
        {
            // Session numbers start at 0 for device number 100.
            MonitorSession session = Create(100, 104);
            // Only device numbers 105 to 107 are appended, so the session numbers run 0 to 7.
            session.CombineSession(Create(102, 107));
            long startNo, endNo;
            session.GetDataRange(0, out startNo, out endNo);
            Assert.Equal(7, endNo);
            for (long no = startNo; no <= endNo; no++)
            {
                byte[] data;
                session.GetScanData(0, no, out data);
                Assert.Equal(100 + no, BitConverter.ToInt64(data, 0));
            }
            // The last record, 107, is at Origin + 107 s, so the next one is due one interval
            // later at 108.
            Assert.Equal(Origin.AddSeconds(108), session.GetNextDataTime(0));

            // Device number 110 is not continuous with 107, so nothing is appended.
            session.CombineSession(Create(110, 112));
            session.GetDataRange(0, out startNo, out endNo);
            Assert.Equal(7, endNo);

            // A group without records takes the new session's records with their device numbers.
            MonitorSession empty = Create(0, -1);
            empty.CombineSession(Create(105, 107));
            // Session number 2 maps to device number 105 + 2 = 107.
            Assert.Equal(107, empty.ConvertToDeviceDataNo(0, 2));
        }

        [Fact]
        public void DataLackCountsTheMissingNumbers()
        {
            MonitorSession session = Create(100, 104);
            long num;
            // The next expected number is 105, so a session starting at 108 misses 105, 106 and
            // 107, which is 3.
            Assert.True(session.GetDataLackNum(Create(108, 109), 0, out num));
            Assert.Equal(3, num);
            Assert.True(session.GetDataLackNum(Create(105, 105), 0, out num));
            Assert.Equal(0, num);
            // An overlapping session has no lack to count, so the call returns false.
            Assert.False(session.GetDataLackNum(Create(103, 105), 0, out num));
        }

        [Fact]
        public void BarricadesHoldRecordsAndKeepAStoppedSessionFromExpiring()
        {
            // Each group keeps at least 10000 records.
            MonitorSession session = Create(0, 0);
            // The barricade pins record 0, so all 10006 records stay despite the 10000 floor.
            long id = session.CreateBarricade(0);
            for (int i = 0; i < 10005; i++)
                session.AppendData(0, new byte[8]);
            long startNo, endNo;
            session.GetDataRange(0, out startNo, out endNo);
            Assert.Equal(0, startNo);
            // With the barricade moved to 3, the next append drops records 0 to 2.
            session.UpdateBarricade(0, id, 3);
            session.AppendData(0, new byte[8]);
            session.GetDataRange(0, out startNo, out endNo);
            Assert.Equal(3, startNo);

            session.StopSession(MonitorSessionStopReason.ManualStop);
            Assert.False(session.IsExpired());
            // Reflection sets the stop time six minutes back; the barricade still keeps the
            // session from expiring.
            typeof(MonitorSession).GetField("stopTime", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(session, DateTime.Now.AddMinutes(-6));
            Assert.False(session.IsExpired());
            session.RemoveBarricade(0, id);
            Assert.True(session.IsExpired());
            session.AppendData(0, new byte[8]);
            session.GetDataRange(0, out startNo, out endNo);
            // With no barricade left, exactly the last 10000 records remain.
            Assert.Equal(endNo - 9999, startNo);
        }
    }
}
