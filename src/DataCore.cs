/*
 * Describes a device's channels and connection to the device layer. A driver fills one
 * ChannelInfo for each channel of a monitor group, and MonitorSession turns each into the TagInfo
 * that the group's data provider is built with.
 */
namespace MelviRix.Data.Core
{
    /// <summary>
    /// 通道資訊
    /// </summary>
    public class ChannelInfo
    {
        /// <summary>
        /// 通道類型(數據包的類型，見 ChannelTypeConvertor)
        /// </summary>
        public int type;

        /// <summary>
        /// 標籤編號
        /// </summary>
        public string tagNo;

        /// <summary>
        /// 標籤註解
        /// </summary>
        public string tagComment;

        /// <summary>
        /// 小數點位數
        /// </summary>
        public int decimalPoint;
    }

    /// <summary>
    /// 標籤資訊
    /// </summary>
    public class TagInfo
    {
        /// <summary>
        /// 在監視群組中的索引
        /// </summary>
        public short index;
        public string tagNo;
        public string tagComment;
        public short decimalPoint;

        /// <summary>
        /// 裝置上的通道編號
        /// </summary>
        public int devChNo;

        /// <summary>
        /// 裝置索引
        /// </summary>
        public int devIndex;

        /// <summary>
        /// 數據類型(見 ChannelTypeConvertor)
        /// </summary>
        public int dataType;

        /// <summary>
        /// 來源通道
        /// </summary>
        public ChannelInfo channelInfo;
    }

    /// <summary>
    /// 裝置連線設定
    /// </summary>
    public struct DevConnection
    {
    }
}
