/*
 * Writes from eight threads at once and then reads the shared log file back. It expects exactly
 * one timestamped line per call, including one exception entry and one debug entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using MelviRix.Log;
using Xunit;

namespace MelviRix.Device.Tests
{
    public class LogWriterTests
    {
        [Fact]
        public void EveryCallLandsAsOneTimestampedLine()
        {
            // A fresh tag picks this run's lines out of a log file that other tests also write.
            string tag = Guid.NewGuid().ToString("N");
            Thread[] threads = new Thread[8];
            for (int i = 0; i < threads.Length; i++)
            {
                // Eight threads of 50 calls each give 400 information lines.
                threads[i] = new Thread(delegate()
                {
                    for (int j = 0; j < 50; j++)
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, tag + " " + j);
                });
                threads[i].Start();
            }
            foreach (Thread thread in threads)
                thread.Join();
            LogWriter.Instance.WriteToLog(new InvalidOperationException(tag + " failed"));
            LogWriter.Instance.WriteDebugLog(EventLogEntryType.Error, tag + " debug");

            string[] lines;
            // FileShare.ReadWrite lets the file open while the writer may still hold it.
            using (FileStream stream = new FileStream(Path.Combine(AppContext.BaseDirectory, "MelviRix.Device.log"),
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                lines = new StreamReader(stream).ReadToEnd().Split('\n').Where(delegate(string line) { return line.Contains(tag); }).ToArray();
            }
            // The 400 information lines plus the exception line and the debug line make 402.
            Assert.Equal(402, lines.Length);
            Regex stamp = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[");
            Assert.All(lines, delegate(string line) { Assert.Matches(stamp, line); });
            Assert.Equal(400, lines.Count(delegate(string line) { return line.Contains("[Information] " + tag); }));
            // An exception is logged as its type name followed by its message.
            Assert.Contains(lines, delegate(string line) { return line.Contains("[Error] InvalidOperationException: " + tag + " failed"); });
            Assert.Contains(lines, delegate(string line) { return line.Contains("[Debug Error] " + tag + " debug"); });
        }
    }
}
