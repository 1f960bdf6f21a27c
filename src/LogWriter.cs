/*
 * Writes the device layer's log. Every call appends one line, stamped with the local time and the
 * entry type, to MelviRix.Device.log beside the program's assemblies. Scan threads of several
 * ports write at once, so each append is made under one lock.
 */
using System;
using System.IO;

namespace MelviRix.Log
{
    /// <summary>
    /// 日誌項目類型
    /// </summary>
    public enum EventLogEntryType
    {
        Error,
        Information,
    }

    /// <summary>
    /// 日誌寫入器(單例模式)
    /// </summary>
    public sealed class LogWriter
    {
        private static readonly LogWriter instance = new LogWriter();

        /// <summary>
        /// 唯一的實例
        /// </summary>
        public static LogWriter Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        private LogWriter()
        {
            this.lockObject = new object();
            this.logFilePath = Path.Combine(AppContext.BaseDirectory, "MelviRix.Device.log");
        }

        /// <summary>
        /// 記錄例外
        /// </summary>
        /// <param name="exp">例外</param>
        public void WriteToLog(Exception exp)
        {
            // The type and message only, so the entry stays on one line.
            WriteToLog(EventLogEntryType.Error, exp.GetType().Name + ": " + exp.Message);
        }

        /// <summary>
        /// 記錄訊息
        /// </summary>
        /// <param name="type">項目類型</param>
        /// <param name="message">訊息</param>
        public void WriteToLog(EventLogEntryType type, string message)
        {
            Append(type.ToString(), message);
        }

        /// <summary>
        /// 記錄除錯訊息
        /// </summary>
        /// <param name="type">項目類型</param>
        /// <param name="message">訊息</param>
        public void WriteDebugLog(EventLogEntryType type, string message)
        {
            Append("Debug " + type.ToString(), message);
        }

        /// <summary>
        /// 追加一行到日誌檔
        /// </summary>
        private void Append(string type, string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, type, message, Environment.NewLine);
            lock (this.lockObject)
            {
                File.AppendAllText(this.logFilePath, line);
            }
        }

        private object lockObject;
        private string logFilePath;
    }
}
