using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using MelviRix.Device.Example;
using MelviRix.Device.StandIn;
using Xunit;

// The reconnect tests mostly wait for the port's 30 s retry, so they may all wait at once.
[assembly: CollectionBehavior(MaxParallelThreads = 8)]

namespace MelviRix.Device.Tests
{
    static class Loopback
    {
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool WaitFor(Func<bool> condition, double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(50);
            return condition();
        }
    }

    /// <summary>
    /// A device stand-in on a free loopback port and the example's LoggerDevice against it;
    /// Dispose stops both.
    /// </summary>
    class DeviceRun : IDisposable
    {
        public DeviceRun(double interval, int heldNum)
        {
            this.Port = Loopback.FreePort();
            this.StandIn = new DeviceStandIn("127.0.0.1", this.Port, "admin", "secret", interval, heldNum);
            this.StandIn.Start();
            this.errors = new List<MonitorErrorType>();
        }

        public int Port;
        public DeviceStandIn StandIn;
        public LoggerDevice Device;

        public LoggerDevice Start(string password)
        {
            return Start(new LoggerDevice("127.0.0.1", (UInt16)this.Port, "admin", password));
        }

        public LoggerDevice Start(LoggerDevice device)
        {
            this.Device = device;
            device.OnMonitorError += delegate(object sender, MonitorErrorType errType)
            {
                lock (this.errors) { this.errors.Add(errType); }
            };
            Assert.True(device.Start());
            return device;
        }

        /// <summary>
        /// Starts the device, lets session 0 begin, then stops the stand-in: the device's next
        /// read fails.
        /// </summary>
        public void StartAndLoseStandIn()
        {
            Start("secret");
            Assert.True(WaitForRecords(0, 2, 10));
            this.StandIn.Stop();
            Assert.True(WaitForError(MonitorErrorType.ReadDataError, 5));
        }

        public bool WaitForError(MonitorErrorType errType, double seconds)
        {
            return Loopback.WaitFor(delegate() { lock (this.errors) { return this.errors.Contains(errType); } }, seconds);
        }

        /// <summary>
        /// Waits until the session holds at least num records in every group.
        /// </summary>
        public bool WaitForRecords(long sessionNo, long num, double seconds)
        {
            return Loopback.WaitFor(delegate()
            {
                long startNo, endNo, endNo1;
                this.Device.GetDataRange(sessionNo, 0, out startNo, out endNo);
                this.Device.GetDataRange(sessionNo, 1, out startNo, out endNo1);
                return Math.Min(endNo, endNo1) >= num - 1;
            }, seconds);
        }

        /// <summary>
        /// The stand-in's record number, decoded from channel 0 of a record (n * 100 + c).
        /// </summary>
        public long DeviceNo(long sessionNo, int group, long dataNo)
        {
            byte[] data;
            this.Device.GetScanData(sessionNo, group, dataNo, out data);
            return BitConverter.ToInt32(data, 0) / 100;
        }

        public void Dispose()
        {
            if (this.Device != null)
                this.Device.Stop();
            this.StandIn.Stop();
        }

        private List<MonitorErrorType> errors;
    }
}
