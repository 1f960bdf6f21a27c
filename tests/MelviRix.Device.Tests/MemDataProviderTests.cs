/*
 * Checks MemDataProvider's in-memory record store. Appends are accepted only at the next number,
 * and record times come from the origin plus a whole number of ticks. Past capacity the oldest
 * records are dropped, but never below the lowest barricade.
 */
using System;
using System.Collections.Generic;

using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using Xunit;

namespace MelviRix.Device.Tests
{
    public class MemDataProviderTests
    {
        static readonly DateTime Origin = new DateTime(2026, 12, 18, 10, 0, 0);

        static MemDataProvider Create(double interval, int dataCount)
        {
            return new MemDataProvider(new List<TagInfo>(), 0, Origin, interval, dataCount, true, false);
        }

        static long[] Range(IDataProvider provider)
        {
            // Both ends read -1 while the provider is empty.
            long startNo = -1, endNo = -1;
            provider.GetDataRange(ref startNo, ref endNo);
            return new long[] { startNo, endNo };
        }

        [Fact]
        public void AppendsOnlyTheNextNumber()
        {
            MemDataProvider provider = Create(1, 10);
            Assert.Equal(new long[] { -1, -1 }, Range(provider));
            // Only the next number is accepted (1 on success, 0 otherwise), so number 1 is refused
            // before number 0 exists.
            Assert.Equal(0, provider.AppendData(1, new byte[] { 1 }));
            Assert.Equal(1, provider.AppendData(0, new byte[] { 0 }));
            Assert.Equal(1, provider.AppendData(1, new byte[] { 1 }));
            // A repeated number is refused and the stored data stays { 1 }.
            Assert.Equal(0, provider.AppendData(1, new byte[] { 9 }));

            Assert.Equal(2, provider.NextNo);
            Assert.Equal(new long[] { 0, 1 }, Range(provider));
            Assert.Equal(new byte[] { 1 }, provider.GetScanData(1));
            Assert.Null(provider.GetScanData(2));
            DateTime time = DateTime.MinValue;
            // No time is given for a number that is not stored.
            Assert.False(provider.GetTime(2, ref time));
        }

        [Fact]
        public void RecordTimesAreTickExactFarFromTheOrigin()
        {
            MemDataProvider provider = Create(0.1, 100);
            long intervalTicks = TimeSpan.TicksPerSecond / 10;
            DateTime time = DateTime.MinValue;
            // The 0.1 s interval is 1,000,000 ticks, so record no sits at Origin + no × 1,000,000
            // ticks with no drift after 100000 records.
            for (long no = 0; no < 100000; no++)
            {
                provider.AppendData(no, new byte[0]);
                Assert.True(provider.GetTime(no, ref time));
                Assert.Equal(Origin.Ticks + no * intervalTicks, time.Ticks);
            }
            // MonitorSession expects the next block at the last record's time plus one interval.
            Assert.Equal(Origin.Ticks + 100000 * intervalTicks, time.AddSeconds(0.1).Ticks);
            // With capacity 100 only numbers 99900 to 99999 remain, so 99899 is gone.
            Assert.False(provider.GetTime(99899, ref time));
        }

        [Fact]
        public void DropsTheOldestPastCapacityButNotFromTheLowestBarricade()
        {
            MemDataProvider provider = Create(1, 5);
            provider.AppendData(0, new byte[0]);
            provider.AppendData(1, new byte[0]);
            long first = provider.CreateBarricade();
            long second = provider.CreateBarricade();
            for (long no = 2; no < 8; no++)
                provider.AppendData(no, new byte[0]);
            // Both barricades sit at 0, so all eight records stay despite capacity 5.
            Assert.Equal(new long[] { 0, 7 }, Range(provider));

            provider.UpdateBarricade(first, 4);
            provider.UpdateBarricade(second, 2);
            provider.AppendData(8, new byte[0]);
            // The lowest barricade is now at 2, so records 0 and 1 are dropped, giving 2 to 8.
            Assert.Equal(new long[] { 2, 8 }, Range(provider));

            provider.RemoveBarricade(second);
            provider.AppendData(9, new byte[0]);
            // Barricade 4 alone holds six records, one more than capacity.
            Assert.Equal(new long[] { 4, 9 }, Range(provider));

            provider.RemoveBarricade(first);
            provider.AppendData(10, new byte[0]);
            // With no barricade, only the last five records remain: 6 to 10.
            Assert.Equal(new long[] { 6, 10 }, Range(provider));
            Assert.Null(provider.GetScanData(5));
        }
    }
}
