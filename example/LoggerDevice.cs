/*
 * A device driver as a caller of the library writes one: a data logger reached over TCP, derived
 * from DeviceBase. Every exchange is one request line and one answer line (see the device
 * stand-in in stubs/), sent through the IComm that DeviceBase hands over. Exchanges come from the
 * scan thread and from Stop, so they take turns under one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using MelviRix.Data.Core;

namespace MelviRix.Device.Example
{
    //##########################################################################
    public class LoggerDevice : DeviceBase
    {
        //**********************************************************************
        public LoggerDevice(string host, UInt16 port, string user, string password)
        {
            // The constructor only stores its arguments and creates the lock; nothing reaches the
            // device until DeviceBase asks for a port and a login.
            this.host = host;
            this.port = port;
            this.user = user;
            this.password = password;
            this.exchangeLock = new object();
        }

        //*********************************************************************
        public override string GetDeviceSerialNo()
        {
            // The field is copied to a local first, so a CONFIG answer stored meanwhile by
            // UpdateDeviceConfig cannot change the array between the null check and the read;
            // index 1 is the field after "OK".
            string[] config = this.config;
            return config != null ? config[1] : "";
        }

        //*********************************************************************
        public override bool GetMonitorInterval(int monitorGroupIndex, out double monitorInterval)
        {
            // Before any successful CONFIG, or for an index outside the groups, this gives 0 and
            // false.
            MonitorGroupSetting group = GetMonitorGroup(monitorGroupIndex);
            monitorInterval = group != null ? group.MonitorInterval : 0;
            return group != null;
        }

        //*********************************************************************
        public override bool GetRecordInterval(int monitorGroupIndex, out double recordInterval)
        {
            MonitorGroupSetting group = GetMonitorGroup(monitorGroupIndex);
            recordInterval = group != null ? group.RecordInterval : 0;
            return group != null;
        }

        //*********************************************************************
        protected override ICommPort AllocCommPort()
        {
            // The port is opened over TCP/IP with the host and port given to the constructor.
            return AllocCommPort(CommType.TCPIP, this.host, this.port);
        }

        //*********************************************************************
        protected override void InternalSetupComm(IComm comm)
        {
            // Every Exchange call sends and receives through this comm, so no exchange can happen
            // before DeviceBase has handed it over.
            this.comm = comm;
        }

        //*********************************************************************
        protected override LoginErrorCode InternalLogin()
        {
            // User and password go as space-separated fields of one line. A null answer (failed
            // send or receive) becomes ConnectError, and any answer whose first field is not "OK"
            // becomes LoginInfoError.
            string[] answer = Exchange("LOGIN " + this.user + " " + this.password);
            LoginErrorCode result = LoginErrorCode.ConnectError;
            if (answer != null)
            {
                result = IsOk(answer) ? LoginErrorCode.None : LoginErrorCode.LoginInfoError;
            }
            return result;
        }

        //*********************************************************************
        protected override void InternalLogout()
        {
            // The answer is not checked; logging out reports nothing back.
            Exchange("LOGOUT");
        }

        //*********************************************************************
        protected override bool InternalStartMath()
        {
            // IsOk treats a failed exchange (null) the same as an "NG" answer, so both give false.
            return IsOk(Exchange("MATH START"));
        }

        //*********************************************************************
        protected override bool InternalStopMath()
        {
            return IsOk(Exchange("MATH STOP"));
        }

        //*********************************************************************
        protected override bool InternalResetMath()
        {
            return IsOk(Exchange("MATH RESET"));
        }

        //*********************************************************************
        protected override bool InternalStartRecord()
        {
            return IsOk(Exchange("RECORD START"));
        }

        //*********************************************************************
        protected override bool InternalStopRecord()
        {
            return IsOk(Exchange("RECORD STOP"));
        }

        //*********************************************************************
        protected override void InitializeMonitorInfo()
        {
            // 每次读取都从头询问设备，没有要清除的状态
        }

        //*********************************************************************
        protected override bool UpdateDeviceConfig(out bool configChanged)
        {
            // Stays false on the first successful read, because there is no earlier config to
            // compare with. It becomes true only when some field of the new answer differs from
            // the stored one, compared in order. On failure the stored config and ID are left as
            // they were.
            configChanged = false;
            string[] answer = Exchange("CONFIG");
            bool result = IsOk(answer);
            if (result)
            {
                configChanged = this.config != null && !this.config.SequenceEqual(answer);
                // The whole answer is kept, "OK" at index 0 and the serial at index 1. The array
                // is only ever replaced, never changed in place, which is why readers can safely
                // copy the reference.
                this.config = answer;
                this.ID = SerialNoConvertor.ConvertSerialNo(answer[1]);
            }
            return result;
        }

        //*********************************************************************
        protected override DeviceMonitorSetting GetDeviceMonitorSetting()
        {
            DeviceMonitorSetting setting = new DeviceMonitorSetting();
            setting.DeviceType = "TCP data logger";
            string[] config = this.config;
            // Groups start at index 2 of the stored answer, so config[2] becomes the first list
            // entry with group number 1 (i - 1).
            for (int i = 2; config != null && i < config.Length; i++)
            {
                // "监视间隔,纪录间隔|通道编号,类型,标签|..."
                string[] parts = config[i].Split('|');
                // For "0.5,10|0001,4,Flow" this gives monitor interval 0.5, record interval 10 and
                // one channel with type 4 and comment "Flow".
                string[] intervals = parts[0].Split(',');
                MonitorGroupSetting group = new MonitorGroupSetting();
                group.MonirotGroupNo = i - 1;
                // The invariant culture makes "0.5" parse the same whatever the machine's decimal
                // separator is.
                group.MonitorInterval = double.Parse(intervals[0], CultureInfo.InvariantCulture);
                group.RecordInterval = double.Parse(intervals[1], CultureInfo.InvariantCulture);
                for (int j = 1; j < parts.Length; j++)
                {
                    string[] channel = parts[j].Split(',');
                    ChannelInfo channelInfo = new ChannelInfo();
                    channelInfo.tagNo = ChannelNoHelper.Convert(ChannelNoHelper.Convert(channel[0]));
                    channelInfo.type = int.Parse(channel[1]);
                    channelInfo.tagComment = channel[2];
                    group.Channels.Add(channelInfo);
                }
                setting.MonitorGroups.Add(group);
            }
            return setting;
        }

        //*********************************************************************
        protected override bool ReadData(int monitorGroupIndex, ref long startNo, ref long endNo, out List<byte[]> datas, out DateTime firstDataTime, out ReadDataError errorCode)
        {
            datas = new List<byte[]>();
            firstDataTime = DateTime.MinValue;
            errorCode = ReadDataError.CommError;
            // The range read from the answer overwrites startNo and endNo, so the caller learns
            // which records the device actually sent. On a failed or "NG" exchange, datas stays
            // empty and errorCode stays CommError.
            string[] answer = Exchange(string.Format("READ {0} {1}", monitorGroupIndex, startNo));
            bool result = IsOk(answer);
            if (result)
            {
                startNo = long.Parse(answer[1]);
                endNo = long.Parse(answer[2]);
                // The fourth field is the first record's time in ticks. Each field from the fifth
                // on is one record in Base64.
                firstDataTime = new DateTime(long.Parse(answer[3]));
                for (int i = 4; i < answer.Length; i++)
                {
                    datas.Add(Convert.FromBase64String(answer[i]));
                }
                errorCode = ReadDataError.None;
            }
            return result;
        }

        //*********************************************************************
        private MonitorGroupSetting GetMonitorGroup(int monitorGroupIndex)
        {
            // The index is zero-based into the rebuilt list, while the group numbers stored in the
            // groups start at 1.
            List<MonitorGroupSetting> groups = GetDeviceMonitorSetting().MonitorGroups;
            return monitorGroupIndex >= 0 && monitorGroupIndex < groups.Count ? groups[monitorGroupIndex] : null;
        }

        //*********************************************************************
        /// <summary>
        /// 送出一行请求，收回一行回答(以空格分开)，通信失败时返回 null
        /// </summary>
        private string[] Exchange(string request)
        {
            string[] answer = null;
            // The lock keeps a request and its answer together, so the scan thread and Stop cannot
            // interleave their lines.
            lock (this.exchangeLock)
            {
                // Encoding.ASCII turns any non-ASCII character into '?', so such characters in
                // user or password do not reach the device as typed.
                byte[] buf = Encoding.ASCII.GetBytes(request + "\n");
                if (this.comm.Send(buf, buf.Length))
                {
                    StringBuilder text = new StringBuilder();
                    byte[] recvBuf = new byte[8192];
                    int length = 0;
                    // An answer may arrive in several pieces; receiving goes on until the text
                    // collected so far ends with a newline.
                    while (text.Length == 0 || text[text.Length - 1] != '\n')
                    {
                        if (!this.comm.Receive(recvBuf, ref length))
                        {
                            // Returning inside the lock statement still releases the lock. A
                            // failed receive gives null, the same as a failed send.
                            return null;
                        }
                        text.Append(Encoding.ASCII.GetString(recvBuf, 0, length));
                    }
                    // Only trailing newlines are removed. Fields are split on single spaces, so
                    // two spaces in a row would give an empty field.
                    answer = text.ToString().TrimEnd('\n').Split(' ');
                }
            }
            return answer;
        }

        //*********************************************************************
        private static bool IsOk(string[] answer)
        {
            // Split always returns at least one element, so index 0 exists for any answer that is
            // not null.
            return answer != null && answer[0] == "OK";
        }

        //##############################################################
        //#   数据成员
        //##############################################################
        private string host;
        private UInt16 port;
        private string user;
        private string password;
        private object exchangeLock;
        private IComm comm;
        private string[] config;
    }
}
