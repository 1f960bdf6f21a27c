/*
 * Converts channel numbers between packed 32-bit codes and display strings, and maps packet
 * channel-type bits to data-type bits. A packed code keeps the numeric part in the low 24 bits, a
 * letter index in bits 24–29 and a prefix or postfix flag in the top two bits. The Convert and
 * ConvertToDeviceChannelNo methods unpack a code into text. ConvertFromFullStr and Convert(string)
 * build codes from text. ChannelTypeConvertor does bitwise subset lookups over one static pair
 * table, in both directions.
 */
#region 通道编号辅助类

using System;

namespace MelviRix.Device
{
    /// <summary>
    /// 对象：码表字符串各种来源，如：Excel，标签
    /// 功能：提供对码表字符串的辅助处理
    /// </summary>
    public class ChannelNoHelper
    {
        public const UInt32 CHNOTYPE_Numeric = 0x0;          // 纯数字
        public const UInt32 CHNOTYPE_CharPrefix = 0x40000000;        // 字符前缀， 如 A001
        public const UInt32 CHNOTYPE_CharPostfix = 0x80000000;       // 字符后缀， 如 001A
        public const UInt32 CHNOTYPE_NumericMask = 0x00ffffff;
        public const UInt32 CHNOTYPE_CharMask = 0x3F000000;          //56,63,62,61,60,59

        /// <summary>
        /// 比如： 返回CH076   CHA25等
        /// </summary>
        public static string Convert(UInt32 chNo)
        {
            string chNoStr = "";
            // Only the low 24 bits count as the number, so numbers above 0xFFFFFF are cut off.
            UInt32 numericNo = chNo & CHNOTYPE_NumericMask;
            UInt32 chNoType = chNo & (CHNOTYPE_CharPrefix | CHNOTYPE_CharPostfix);

            // If both top flag bits are set, neither branch matches and the method returns the
            // empty string.
            if (chNoType == CHNOTYPE_Numeric)       // 纯数字
            {
                // Plain numbers are padded to four digits. For example, 76 becomes "CH0076".
                chNoStr = string.Format("CH{0:0000}", numericNo);
            }
            else if (chNoType == CHNOTYPE_CharPrefix || chNoType == CHNOTYPE_CharPostfix)   // 01～08
            {
                // The six letter bits, shifted down, give an offset from 'A'. Index 0 gives 'A'
                // and index 2 gives 'C'. For example, 0x40000019 has the prefix flag, letter index
                // 0 and number 25, so it becomes "CHA025".
                char chChar = (char)(((chNo & CHNOTYPE_CharMask) >> 24) + 'A');
                if (chNoType == CHNOTYPE_CharPrefix)
                {
                    chNoStr = string.Format("CH{0}{1:000}", chChar, numericNo);
                }
                else if (chNoType == CHNOTYPE_CharPostfix)
                {
                    chNoStr = string.Format("CH{0:000}{1}", numericNo, chChar);
                }
            }
            return chNoStr;
        }

        /// <summary>
        /// 编号，格式
        ///     r 最高bit，00纯数字，01字符前缀
        ///     iiiii，整数部
        /// </summary>
        public static string ConvertToDeviceChannelNo(UInt32 chNo)
        {
            string chNoStr = "";
            UInt32 numericNo = chNo & CHNOTYPE_NumericMask;
            UInt32 chNoType = chNo & (CHNOTYPE_CharPrefix | CHNOTYPE_CharPostfix);

            if (chNoType == CHNOTYPE_Numeric)       // 纯数字
            {
                // This works like Convert(UInt32) but without the "CH" prefix. For example, 76
                // becomes "0076" and 0x4200000C becomes "C012".
                chNoStr = string.Format("{0:0000}", numericNo);
            }
            else if (chNoType == CHNOTYPE_CharPrefix || chNoType == CHNOTYPE_CharPostfix)   // 01～08
            {
                char chChar = (char)(((chNo & CHNOTYPE_CharMask) >> 24) + 'A');
                if (chNoType == CHNOTYPE_CharPrefix)
                {
                    chNoStr = string.Format("{0}{1:000}", chChar, numericNo);
                }
                else if (chNoType == CHNOTYPE_CharPostfix)
                {
                    chNoStr = string.Format("{0:000}{1}", numericNo, chChar);
                }
            }
            return chNoStr;
        }

        public static UInt32 ConvertFromFullStr(string chFullNoStr)
        {
            // If the text does not start with "CH", the initial 1 is returned. If it does start
            // with "CH", TryParse sets ret to 0 when the digits fail to parse.
            UInt32 ret = 1;
            // Only the prefix form is recognised. A postfix string such as "CH025A" falls to the
            // branch below, where "025A" fails to parse and gives 0.
            if (chFullNoStr.Length > 2 && chFullNoStr.StartsWith("CH") && char.IsLetter(chFullNoStr[2]))
            {   // 字符前缀，如 CHA025
                UInt32.TryParse(chFullNoStr.Substring(3), out ret);
                // The letter's distance from 'A' is moved into bits 24 and up. For example,
                // "CHC012" gives 12 | 0x40000000 | 0x02000000.
                ret = ret | CHNOTYPE_CharPrefix | ((UInt32)(chFullNoStr[2] - 'A') << 24);
            }
            else if (chFullNoStr.StartsWith("CH"))
            {
                UInt32.TryParse(chFullNoStr.Substring(2), out ret);
            }
            return ret;
        }

        /// <summary>
        /// The input must be non-empty for the one-character prefix checks. Only the prefixes 'A'
        /// and 'C' are decoded; any other text is parsed as a plain number.
        /// </summary>
        public static UInt32 Convert(string chNoStr)
        {
            UInt32 chNo = 0;
            if (chNoStr.StartsWith("A"))
            {      // A前缀
                UInt32.TryParse(chNoStr.Substring(1, chNoStr.Length - 1), out chNo);
                chNo = chNo | CHNOTYPE_CharPrefix;
            }
            else if (chNoStr.StartsWith("C"))
            {   // C前缀
                UInt32.TryParse(chNoStr.Substring(1, chNoStr.Length - 1), out chNo);
                // 0x02000000 is letter index 2, so ConvertToDeviceChannelNo turns "C12" back into
                // "C012".
                chNo = chNo | CHNOTYPE_CharPrefix | 0x02000000;
            }
            else
            {      // 纯数字
                // Text that does not parse, including any unlisted letter prefix, gives 0.
                UInt32.TryParse(chNoStr, out chNo);
            }
            return chNo;
        }
    }

    /// <summary>
    ///  ChannelType (Packet) 与 DataType (Data) 转化辅助类
    /// </summary>
    public class ChannelTypeConvertor
    {
        /// <summary>
        /// 将数据包的通道类型转变为数据的类型
        /// </summary>
        public static void ConvertChTypeToDataType(int chType, out int dataType)
        {
            dataType = 0;

            // Each table pair whose channel bits are all present in chType adds its data bits. For
            // example, 514 (0x202) matches the pairs for 2 and 514, so the result is 0x0002 |
            // 0x0802 = 0x0802. The pair (0,0) always matches but adds nothing.
            for (int i = 0, length = chTypeTable.Length; i < length; i++)
            {
                if ((chTypeTable[i].chType & chType) == chTypeTable[i].chType)
                {
                    dataType = dataType | chTypeTable[i].dataType;
                }
            }
        }

        /// <summary>
        /// 将数据的类型转变为数据包的通道类型
        /// </summary>
        public static void ConvertChTypeToPacket(int dataType, out int chType)
        {
            chType = 0;

            // This is the reverse subset test. For example, 0x0802 matches the data bits of the
            // pairs for 2 and 514, so the result is 2 | 514 = 514.
            for (int i = 0, length = chTypeTable.Length; i < length; i++)
            {
                if ((chTypeTable[i].dataType & dataType) == chTypeTable[i].dataType)
                {
                    chType = chType | chTypeTable[i].chType;
                }
            }
        }

        #region 静态私有

        /// <summary>
        /// 通道数据包类型和数据类型的对应关系
        /// </summary>
        private static ChTypePair[] chTypeTable = new ChTypePair[] 
        {
            new ChTypePair(0, 0),
            new ChTypePair(513, 0x1801),
            new ChTypePair(2, 0x0002),
            new ChTypePair(514, 0x0802),
            new ChTypePair(4, 0x0004),
            new ChTypePair(516, 0x0804),
            new ChTypePair(260, 0x0404),
            new ChTypePair(1024, 0x0200),
            new ChTypePair(4096, 0x0100),
            new ChTypePair(8192, 0x2000),
            new ChTypePair(2048, 0x1000),
        };

        /// <summary>
        /// 通道类型和数据类型对映射关系
        /// </summary>
        private struct ChTypePair
        {
            /// <summary>
            /// This holds a single packet channel-type bit pattern.
            /// </summary>
            public int chType;
            /// <summary>
            /// This holds the matching data-type bit pattern.
            /// </summary>
            public int dataType;

            public ChTypePair(int chType, int dataType)
            {
                this.chType = chType;
                this.dataType = dataType;
            }
        }
        #endregion 静态私有

    }
}

#endregion
