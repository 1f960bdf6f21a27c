/*
 * Carries a device's type string, connection setting and list of monitor groups. MonitorSession
 * sizes its provider, offset and barricade lists from the group count when it is constructed, and
 * builds each group's tags from that group's Channels.
 */
using System.Collections.Generic;

using MelviRix.Data.Core;

namespace MelviRix.Device
{
    /// <summary>
    /// 裝置監視設定
    /// </summary>
    public class DeviceMonitorSetting
    {
        /// <summary>
        /// 裝置類型
        /// </summary>
        public string DeviceType;

        /// <summary>
        /// 連線設定
        /// </summary>
        public DevConnection ConnectionSetting;

        /// <summary>
        /// 監視群組設定
        /// </summary>
        public List<MonitorGroupSetting> MonitorGroups;

        /// <summary>
        /// 初始化
        /// </summary>
        public DeviceMonitorSetting()
        {
            DeviceType = "";
            // The connection starts as its type's default value until a caller fills it.
            ConnectionSetting = default(DevConnection);
            MonitorGroups = new List<MonitorGroupSetting>();
        }

        /// <summary>
        /// 監視群組的數量
        /// </summary>
        public int GetMonitorGroupNum()
        {
            // MonitorSession uses this count as the number of data providers.
            return MonitorGroups.Count;
        }

        /// <summary>
        /// 所有監視群組的通道總數
        /// </summary>
        public int GetTotalChannelNum()
        {
            // Groups with 3 and 5 channels give 8; a null group list gives 0.
            int total = 0;
            if (MonitorGroups != null)
            {
                for (int i = 0; i < MonitorGroups.Count; i++)
                    total += MonitorGroups[i].Channels.Count;
            }
            return total;
        }
    }
}
