/*
 * Checks the conversion helpers on fixed inputs: channel numbers between packed values and
 * strings, channel types through the conversion table, and serial numbers packed into an integer.
 * The last test checks how DeviceMonitorSetting counts its groups and channels.
 */
using MelviRix.Data.Core;
using Xunit;

namespace MelviRix.Device.Tests
{
    public class HelperTests
    {
        [Fact]
        public void ChannelNumbersConvertBetweenNumbersAndStrings()
        {
            // A plain number prints as "CH" plus four digits.
            Assert.Equal("CH0012", ChannelNoHelper.Convert(12u));
            // The prefix and postfix flag bits put the letter before or after three digits.
            Assert.Equal("CHA025", ChannelNoHelper.Convert(25u | ChannelNoHelper.CHNOTYPE_CharPrefix));
            Assert.Equal("CH025A", ChannelNoHelper.Convert(25u | ChannelNoHelper.CHNOTYPE_CharPostfix));
            // A device string survives a round trip through the packed form.
            Assert.Equal("A025", ChannelNoHelper.ConvertToDeviceChannelNo(ChannelNoHelper.Convert("A025")));
            Assert.Equal("CHC010", ChannelNoHelper.Convert(ChannelNoHelper.Convert("C010")));
            Assert.Equal("0012", ChannelNoHelper.ConvertToDeviceChannelNo(ChannelNoHelper.Convert("0012")));
            Assert.Equal(ChannelNoHelper.Convert("A025"), ChannelNoHelper.ConvertFromFullStr("CHA025"));
            Assert.Equal(ChannelNoHelper.Convert("C010"), ChannelNoHelper.ConvertFromFullStr("CHC010"));
            Assert.Equal("CHB025", ChannelNoHelper.Convert(ChannelNoHelper.ConvertFromFullStr("CHB025")));
            // The full form "CH0012" parses back to 12.
            Assert.Equal(12u, ChannelNoHelper.ConvertFromFullStr("CH0012"));
            // The test expects 1 for a string without the "CH" form.
            Assert.Equal(1u, ChannelNoHelper.ConvertFromFullStr("X12"));
        }

        [Fact]
        public void ChannelTypesMapThroughTheTable()
        {
            int dataType, chType;
            // The expected values are fixed by the conversion table and work in both directions.
            ChannelTypeConvertor.ConvertChTypeToDataType(513, out dataType);
            Assert.Equal(0x1801, dataType);
            ChannelTypeConvertor.ConvertChTypeToDataType(516, out dataType);
            Assert.Equal(0x0804, dataType);
            ChannelTypeConvertor.ConvertChTypeToPacket(0x0802, out chType);
            Assert.Equal(514, chType);
        }

        [Fact]
        public void SerialNumbersPackSevenBitsACharacter()
        {
            // With seven bits for each character, 'A' (65) × 128 + 'B' (66) = 8386.
            Assert.Equal(8386, SerialNoConvertor.ConvertSerialNo("AB"));
            // A ten-character serial gives 0.
            Assert.Equal(0, SerialNoConvertor.ConvertSerialNo("ABCDEFGHIJ"));
        }

        [Fact]
        public void MonitorSettingsCountGroupsAndChannels()
        {
            DeviceMonitorSetting setting = new DeviceMonitorSetting();
            MonitorGroupSetting empty = new MonitorGroupSetting();
            MonitorGroupSetting used = new MonitorGroupSetting();
            used.Channels.Add(new ChannelInfo());
            used.Channels.Add(new ChannelInfo());
            setting.MonitorGroups.Add(empty);
            setting.MonitorGroups.Add(used);

            // The group count includes the empty group, while the channel total counts only the
            // two added channels.
            Assert.Equal(2, setting.GetMonitorGroupNum());
            Assert.Equal(2, setting.GetTotalChannelNum());
            // Used is true only for a group that has channels.
            Assert.False(empty.Used);
            Assert.True(used.Used);
            setting.MonitorGroups = null;
            // A null group list counts as no channels.
            Assert.Equal(0, setting.GetTotalChannelNum());
        }
    }
}
