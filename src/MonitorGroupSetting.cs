/*
 * Holds the settings of one monitor group: its channels, scan and record intervals in seconds,
 * group number and data sizing values. The constructor gives an empty channel list and intervals
 * of one second.
 */
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Device
{
    public class MonitorGroupSetting
    {
        //**********************************************
        public List<ChannelInfo> Channels;
        /// <summary>
        /// DeviceBase uses the smallest of these across groups, clamped to between 0.1 and 60
        /// seconds, as the port scan interval.
        /// </summary>
        public double MonitorInterval;     // seconds
        public double RecordInterval;      // seconds
        public int MonirotGroupNo;

        public int DataLength;
        public int MaxBlockNum;

        //**********************************************
        public bool Used
        {
            // A group counts as used only when it has at least one channel.
            get { return this.Channels != null && this.Channels.Count > 0; }
        }

        //**********************************************
        public MonitorGroupSetting()
        {
            this.Channels = new List<ChannelInfo>();
            this.MonitorInterval = 1;
            this.RecordInterval = 1;
            this.DataLength = 1;
            this.MonirotGroupNo = 1;
            this.MaxBlockNum = -1;
        }
    }
}
