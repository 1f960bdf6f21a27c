/*
 * Hands out communication ports through one shared instance. Only TCP/IP requests get a port,
 * built as a CommPortEther for the given host and port with fixed timing settings. Any other
 * CommType returns null. Each call creates a new port object.
 */
using System;

namespace MelviRix.Device
{
    //*************************************************************************
    // 以太网通信端口管理  (单子模式)
    //*************************************************************************
    public sealed class CommPortMgr
    {
        /// <summary>
        /// The instance is built once, when the class is first used, and GetInstance always returns
        /// it.
        /// </summary>
        private static readonly CommPortMgr instance = new CommPortMgr();
        private object lockObject;

        //*************************************************************************
        public static CommPortMgr GetInstance()
        {
            return instance;
        }

        //*************************************************************************
        private CommPortMgr()
        {
            this.lockObject = new object();
        }

        //*************************************************************************
        public ICommPort AllocCommPort(CommType commType, string host, UInt16 port)
        {
            ICommPort commPort = null;
            // Callers must handle null, which is returned for every non-TCP/IP type.
            if (commType == CommType.TCPIP)
            {
                commPort = new CommPortEther(host, port, TimeSpan.FromSeconds(1), 3000);
            }
            return commPort;
        }
    }
}
