using MelviRix.Log;

namespace MelviRix.Device
{
    /// <summary>
    /// 读取数据的出错类型
    /// </summary>
    public enum ReadDataError
    {
        /// <summary>
        /// 无错误
        /// </summary>
        None,
        /// <summary>
        /// 配置发生改变(采集速率,电池类型,阈值...)
        /// </summary>
        ConfigChanged,
        /// <summary>
        /// 时间调整过了
        /// </summary>
        TimeChanged,
        /// <summary>
        /// 设备通道个数发生了变化
        /// </summary>
        ChannelNumConflict,
        /// <summary>
        /// 通讯错误
        /// </summary>
        CommError,
        /// <summary>
        /// 数据解析错误
        /// </summary>
        DataParse,
        Unknown
    }

    /// <summary>
    /// 进度
    /// </summary>
    public delegate void ReportProgressFunc(int progress);
}
