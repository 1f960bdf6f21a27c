/*
 * Defines plain value types whose fields are laid out in declaration order, so they map field by
 * field onto fixed binary records.
 */
using System;
using System.Runtime.InteropServices;

namespace MelviRix.Device
{
    /// <summary>
    /// 設備時間
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DevTime
    {
        public Int32 time;
        /// <summary>
        /// The part of a second below whole seconds is held as a Fraction instead of a floating
        /// value.
        /// </summary>
        public Fraction underSec;
    }

    /// <summary>
    /// 分數
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct Fraction
    {
        public Int32 numerator;
        /// <summary>
        /// The value is numerator divided by denominator; 1 and 4 stand for 0.25.
        /// </summary>
        public Int32 denominator;
    }

    /// <summary>
    /// 程式中的時間
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DataTime
    {
        public DevTime time;
        public Int64 pc;
    }

    /// <summary>
    /// 程式中的時間
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DataRawTime
    {
        public DevTime time;
        public Int64 pcSend;
        public Int64 pcRecv;
    }

    /// <summary>
    /// Data範圍
    /// </summary>
    internal struct DataRange
    {
        public Int64 startNo;
        public Int64 endNo;
    }

    /// <summary>
    /// Data Block
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DataBlock
    {
        public Int64 start;
        public Int64 end;
        public Int32 scanSize;
        /// <summary>
        /// With sequential layout, pad brings the struct to 24 bytes (8 + 8 + 4 + 4).
        /// </summary>
        public Int32 pad;
    }
}
