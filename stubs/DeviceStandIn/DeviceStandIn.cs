/*
 * STAND-IN: a plain stand-in for the data logger that the device layer talks to, for the example
 * and the tests; no real device works this way. It is a TCP server with one user, a serial number
 * and two monitor groups. Group 0 scans at the interval given on the command line and group 1 every
 * second; record n of a group is stamped exactly start + n x interval, and channel c of it holds
 * n * 100 + c as a 4-byte integer. Only the newest records are held.
 *
 * Protocol: one request line, one answer line, fields split by spaces; every request but LOGIN
 * answers NG until a login succeeds.
 *   LOGIN user password    OK | NG
 *   LOGOUT                 OK
 *   CONFIG                 OK serial group0 group1, a group as
 *                          "monitorInterval,recordInterval|channelNo,type,tag|..."
 *   READ group startNo     OK firstNo lastNo firstTimeTicks record..., each record in Base64; from
 *                          the oldest record held when startNo is below it, the newest only for
 *                          -1, at most a block; lastNo is firstNo - 1 when there is none
 *   MATH START|STOP|RESET  OK | NG
 *   RECORD START|STOP      OK | NG
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MelviRix.Device.StandIn
{
    /// <summary>
    /// 資料記錄器的替身
    /// </summary>
    public class DeviceStandIn
    {
        public const string SerialNo = "MRX0042";
        public const int BlockNum = 100;

        /// <summary>
        /// 初始化，記錄從此刻開始編號
        /// </summary>
        /// <param name="address">監聽位址</param>
        /// <param name="port">監聽埠</param>
        /// <param name="user">使用者</param>
        /// <param name="password">密碼</param>
        /// <param name="interval">監視群組 0 的監視間隔(秒)</param>
        /// <param name="heldNum">每個群組保留的最新記錄筆數</param>
        public DeviceStandIn(string address, int port, string user, string password, double interval, int heldNum)
        {
            this.address = address;
            this.port = port;
            this.user = user;
            this.password = password;
            this.intervals = new double[] { interval, 1 };
            this.heldNum = heldNum;
            this.startTime = DateTime.Now;
            this.lockObject = new object();
            this.clients = new List<TcpClient>();
        }

        /// <summary>
        /// 記錄 0 的時間
        /// </summary>
        public DateTime StartTime { get { return this.startTime; } }

        /// <summary>
        /// 開始接受連線
        /// </summary>
        public void Start()
        {
            this.listener = new TcpListener(IPAddress.Parse(this.address), this.port);
            this.listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            this.listener.Start();
            Thread thread = new Thread(Accept);
            thread.IsBackground = true;
            thread.Start(this.listener);
        }

        /// <summary>
        /// 停止接受連線並關閉所有連線
        /// </summary>
        public void Stop()
        {
            lock (this.lockObject)
            {
                this.listener.Stop();
                foreach (TcpClient client in this.clients)
                    client.Close();
                this.clients.Clear();
            }
        }

        private void Accept(object state)
        {
            TcpListener listener = (TcpListener)state;
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (this.lockObject)
                    {
                        this.clients.Add(client);
                    }
                    Thread thread = new Thread(Serve);
                    thread.IsBackground = true;
                    thread.Start(client);
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (InvalidOperationException)
            {
                // The listener was stopped before it accepted, or its socket was disposed.
            }
        }

        private void Serve(object state)
        {
            TcpClient client = (TcpClient)state;
            bool loggedIn = false;
            try
            {
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream());
                writer.NewLine = "\n";
                writer.AutoFlush = true;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] request = line.Split(' ');
                    string answer = "NG";
                    if (request[0] == "LOGIN")
                    {
                        loggedIn = request.Length == 3 && request[1] == this.user && request[2] == this.password;
                        answer = loggedIn ? "OK" : "NG";
                    }
                    else if (loggedIn)
                    {
                        answer = Answer(request, ref loggedIn);
                    }
                    writer.WriteLine(answer);
                }
            }
            catch (Exception)
            {
                // The connection was closed by either side.
            }
            client.Close();
        }

        private string Answer(string[] request, ref bool loggedIn)
        {
            string answer = "NG";
            string command = request.Length > 1 ? request[0] + " " + request[1] : request[0];
            lock (this.lockObject)
            {
                switch (command)
                {
                    case "LOGOUT":
                        loggedIn = false;
                        answer = "OK";
                        break;
                    case "CONFIG":
                        answer = string.Format(CultureInfo.InvariantCulture,
                            "OK {0} {1},10|0001,4,Flow|0002,4,Temp|A001,2,Press {2},60|C010,2,Level|0012,4,Speed",
                            SerialNo, this.intervals[0], this.intervals[1]);
                        break;
                    case "MATH START":
                    case "MATH STOP":
                        answer = Toggle(ref this.mathRunning, request[1] == "START");
                        break;
                    case "MATH RESET":
                        answer = this.mathRunning ? "OK" : "NG";
                        break;
                    case "RECORD START":
                    case "RECORD STOP":
                        answer = Toggle(ref this.recording, request[1] == "START");
                        break;
                    default:
                        if (request[0] == "READ" && request.Length == 3)
                            answer = Read(int.Parse(request[1]), long.Parse(request[2]));
                        break;
                }
            }
            return answer;
        }

        private static string Toggle(ref bool state, bool start)
        {
            bool changed = state != start;
            state = start;
            return changed ? "OK" : "NG";
        }

        private string Read(int group, long startNo)
        {
            long intervalTicks = TimeSpan.FromSeconds(this.intervals[group]).Ticks;
            long newestNo = (DateTime.Now - this.startTime).Ticks / intervalTicks;
            long oldestNo = Math.Max(0, newestNo - this.heldNum + 1);
            long firstNo = startNo == -1 ? newestNo : Math.Max(startNo, oldestNo);
            long lastNo = Math.Min(newestNo, firstNo + BlockNum - 1);

            StringBuilder answer = new StringBuilder();
            answer.AppendFormat("OK {0} {1} {2}", firstNo, Math.Max(lastNo, firstNo - 1), this.startTime.Ticks + firstNo * intervalTicks);
            int channelNum = group == 0 ? 3 : 2;
            for (long n = firstNo; n <= lastNo; n++)
            {
                byte[] record = new byte[channelNum * 4];
                for (int c = 0; c < channelNum; c++)
                    BitConverter.GetBytes((int)(n * 100 + c)).CopyTo(record, c * 4);
                answer.Append(' ').Append(Convert.ToBase64String(record));
            }
            return answer.ToString();
        }

        /// <summary>
        /// 參數: 位址 埠 使用者 密碼 群組0的監視間隔(秒) 保留筆數
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 6)
            {
                Console.WriteLine("usage: DeviceStandIn address port user password interval heldNum");
                return 1;
            }
            DeviceStandIn standIn = new DeviceStandIn(args[0], int.Parse(args[1]), args[2], args[3],
                double.Parse(args[4], CultureInfo.InvariantCulture), int.Parse(args[5]));
            standIn.Start();
            Console.WriteLine("Device stand-in {0} on {1}:{2}, record 0 at {3:HH:mm:ss.fff}, group 0 every {4} s, group 1 every 1 s, {5} records held",
                SerialNo, args[0], args[1], standIn.StartTime, args[4], args[5]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private string address;
        private int port;
        private string user;
        private string password;
        private double[] intervals;
        private int heldNum;
        private DateTime startTime;
        private object lockObject;
        private List<TcpClient> clients;
        private TcpListener listener;
        private bool mathRunning;
        private bool recording;
    }
}
