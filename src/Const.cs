/*
 * Holds numeric constants for device buffers, version words and data status flags, plus the list
 * of link types a port can use.
 */
using MelviRix.Data;
using MelviRix.Data.Core;

namespace MelviRix.Device
{
    /// <summary>
    /// 一些常數的定義和設定。
    /// </summary>
    public class Const
    {
        public const int MSIZE_DataBuff = 49152;

        #region 版本與狀態
        /// <summary>
        /// Each mask keeps one byte of a 32-bit version word; AND the word with DEVVER_MainMask and
        /// compare the result with a DEVVER_MainR value, for example equal to DEVVER_MainR02 for
        /// 2.x.
        /// </summary>
        public const uint DEVVER_MainMask = 0xFF000000;
        public const uint DEVVER_SubMask = 0x00FF0000;
        public const uint DEVVER_RevisionMask = 0x0000FF00;

        public const uint DEVVER_MainR01 = 0x01000000;//Ver.1.*.*.*
        public const uint DEVVER_MainR02 = 0x02000000;//Ver.2.*.*.*
        public const uint DEVVER_MainR03 = 0x03000000;//Ver.3.*.*.*
        public const uint DEVVER_MainR04 = 0x04000000;//Ver.4.*.*.*

        /// <summary>
        /// Each alarm level is its own bit, so levels can be combined and tested separately; a
        /// status of 0x0005 has levels 1 and 3 set.
        /// </summary>
        public const ushort DATASTS_AlarmLevel01 = 0x0001;
        public const ushort DATASTS_AlarmLevel02 = 0x0002;
        public const ushort DATASTS_AlarmLevel03 = 0x0004;
        public const ushort DATASTS_AlarmLevel04 = 0x0008;
        #endregion
    };

    /// <summary>
    /// 連線埠連線方式
    /// </summary>
    public enum CommType
    {
        /// <summary>
        /// 未指定
        /// </summary>
        None,

        /// <summary>
        /// 乙太網路(或TCP/IP)連線類型
        /// </summary>
        TCPIP,

        /// <summary>
        /// RS-232 串列連線類型
        /// </summary>
        RS232,

        /// <summary>
        /// 串列連線類型
        /// </summary>
        RS422,
        RS485,
        ModbusTCP,
        ModbusRTU,
    }

}
