/*
 * Packs a serial number string into one 64-bit value, seven bits per character, with the last
 * character in the lowest bits.
 */
using System;

namespace MelviRix.Device
{
    /// <summary>
    /// 序列號轉換
    /// </summary>
    public class SerialNoConvertor
    {
        /// <summary>
        /// Nine characters at seven bits each use 63 bits, which fits an Int64.
        /// </summary>
        const int LEN_SerialNoStrMax = 9;

        /// <summary>
        /// 將序列號字串轉成序列號數值
        /// </summary>
        /// <param name="serialNoStr">序列號字串</param>
        /// <returns>序列號數值</returns>
        public static Int64 ConvertSerialNo(string serialNoStr)
        {
            Int64 serialNo = 0;
            int strLen = serialNoStr.Length;
            // A string longer than nine characters returns 0.
            if (strLen <= LEN_SerialNoStrMax)
            {
                for (int i = 0; i < strLen; i++)
                {
                    Int64 data = serialNoStr[strLen - 1 - i];                    
                    // For "AB", 'B' (66) goes in at shift 0 and 'A' (65) at shift 7, giving 65 *
                    // 128 + 66 = 8386.
                    serialNo |= (data << (7 * i));
                }
            }
            return serialNo;
        }
    }
}
