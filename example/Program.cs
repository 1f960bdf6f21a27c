/*
 * The library's example: monitors a data logger through LoggerDevice for some seconds, prints the
 * monitor errors as they come, then every session with its groups' data, the answers of the
 * device commands and the device's status, and stops.
 * Arguments: host port user password seconds
 */
using System;
using System.Threading;

namespace MelviRix.Device.Example
{
    /// <summary>
    /// Runs the example from the command line; the exit code is 1 for wrong arguments and 0
    /// otherwise.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Exactly five arguments are needed; with any other count only the usage line is
            // printed.
            if (args.Length != 5)
            {
                Console.WriteLine("usage: Example host port user password seconds");
                return 1;
            }
            // UInt16.Parse throws for a port that is not a number or is above 65535, instead of
            // printing the usage line.
            LoggerDevice device = new LoggerDevice(args[0], UInt16.Parse(args[1]), args[2], args[3]);
            device.OnMonitorError += delegate(object sender, MonitorErrorType errType)
            {
                Console.WriteLine("{0:HH:mm:ss.fff} monitor error: {1}", DateTime.Now, errType);
            };
            // Monitoring runs for the given number of seconds before anything is read back. That
            // number is parsed with the current culture, unlike the intervals in LoggerDevice.
            device.Start();
            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(args[4])));

            long sessionNo = 0;
            long nextSessionNo;
            // Sessions are walked from number 0, and only if monitoring has started one.
            bool more = device.IsMonitorSessionStarted();
            while (more)
            {
                PrintSession(device, sessionNo);
                // The stop reason and data lack are printed only for a session that has a
                // successor. The loop ends after printing the last session.
                more = device.GetNextSessionNo(sessionNo, out nextSessionNo);
                if (more)
                {
                    MonitorSessionStopReason reason;
                    device.GetSessionStopReason(sessionNo, out reason);
                    Console.Write("session {0} stopped: {1}, data lack:", sessionNo, reason);
                    for (int i = 0; i < device.GetDataProviderNum(sessionNo); i++)
                    {
                        long lackNum;
                        // This is the count of each group's records lost between this session and
                        // the next; "-" is printed when it is not known.
                        bool known = device.GetDataLackNum(sessionNo, nextSessionNo, i, out lackNum);
                        Console.Write(" group {0} {1}", i, known ? lackNum.ToString() : "-");
                    }
                    Console.WriteLine();
                    sessionNo = nextSessionNo;
                }
            }

            Console.WriteLine("StartMath: {0}", device.StartMath());
            Console.WriteLine("ResetMath: {0}", device.ResetMath());
            Console.WriteLine("StopMath: {0}", device.StopMath());
            Console.WriteLine("StartRecord: {0}", device.StartRecord());
            Console.WriteLine("StopRecord: {0}", device.StopRecord());
            Console.WriteLine("status: {0}, serial: {1}, ID: {2}", device.GetCommStatus(), device.GetDeviceSerialNo(), device.ID);

            device.Stop();
            MonitorSessionStopReason lastReason;
            // The newest session's stop reason is asked for only after Stop, and it is printed
            // only when one is reported.
            if (device.GetSessionStopReason(device.GetNewestSessionNo(), out lastReason))
            {
                Console.WriteLine("session {0} stopped: {1}", device.GetNewestSessionNo(), lastReason);
            }
            return 0;
        }

        /// <summary>
        /// 印出一個監視Session各群組的原點、資料範圍和前三筆資料
        /// </summary>
        static void PrintSession(LoggerDevice device, long sessionNo)
        {
            DeviceMonitorSetting setting = device.GetSetting(sessionNo);
            Console.WriteLine("session {0}:", sessionNo);
            for (int i = 0; i < device.GetDataProviderNum(sessionNo); i++)
            {
                // Group i of the session's setting is taken to describe data provider i.
                MonitorGroupSetting group = setting.MonitorGroups[i];
                DateTime originTime = device.GetOriginTime(sessionNo, i);
                long originNo = device.GetOriginNo(sessionNo, i);
                long startNo, endNo;
                device.GetDataRange(sessionNo, i, out startNo, out endNo);
                Console.WriteLine("  group {0} every {1} s, origin no {2} at {3:HH:mm:ss.fff}, data {4}..{5}",
                    i, group.MonitorInterval, originNo, originTime, startNo, endNo);

                byte[] data;
                // This asks for up to three records from the start of the range; num is how many
                // actually came back.
                long num = device.GetMultiScanData(sessionNo, i, startNo, 3, out data);
                for (int j = 0; j < num; j++)
                {
                    // For origin number 10, startNo 12, j = 1 and interval 0.5, the record is 3
                    // intervals, that is 1.5 s, after the origin time.
                    DateTime time = originTime.AddSeconds((startNo + j - originNo) * group.MonitorInterval);
                    Console.Write("    no {0} at {1:HH:mm:ss.fff}:", startNo + j, time);
                    for (int k = 0; k < group.Channels.Count; k++)
                    {
                        // Records are packed one after another with 4 bytes per channel. With 3
                        // channels, j = 1 and k = 2 give offset (3 + 2) × 4 = 20.
                        int offset = (j * group.Channels.Count + k) * 4;
                        // BitConverter reads the 4 bytes in this machine's byte order.
                        Console.Write(" {0}={1}", group.Channels[k].tagNo, BitConverter.ToInt32(data, offset));
                    }
                    Console.WriteLine();
                }
            }
        }
    }
}
