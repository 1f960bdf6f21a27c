/*
 * Wraps a blocking TCP socket for one host and port. Open connects once, and Send and Receive work
 * only while the opened flag is set. Every socket exception is logged and turned into a false or
 * zero-length result instead of being thrown. The timeout overloads put their own timeout in place
 * for one call and then restore the old value. Close discards the socket but keeps the address, so
 * the same object can be opened again.
 */
using System;
using System.Net.Sockets;

using MelviRix;
using MelviRix.Log;

namespace MelviRix.Device
{
    /// <summary>
    /// 用來同步取得Socket連線的介面
    /// </summary>
    public class SyncSocket : IComm
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="hostName">Host的IP位址</param>
        /// <param name="portNo">Host的Port號碼</param>
        public SyncSocket(string hostName, int portNo)
        {
            this.hostName = hostName;
            this.portNo = portNo;
            this.opened = false;
            this.socket = null;
        }

        /// <summary>
        /// 設定Socket連線位址
        /// </summary>
        /// <param name="hostName">Host的IP位址</param>
        /// <param name="portNo">Host的Port號碼</param>
        public void SetAddress(string hostName, int portNo)
        {
            // An open socket is not affected; the new address is used on the next Open.
            this.hostName = hostName;
            this.portNo = portNo;
        }

        #region public
        /// <summary>
        /// 用來判斷 comm 是否跟此物件的設定是一模一樣。
        /// </summary>
        /// <param name="comm">要用來判斷的物件。</param>
        /// <returns>傳回判斷後的結果。</returns>
        public bool IsSame(IComm comm)
        {
            bool isSame = false;
            if (comm is SyncSocket)
            {
                SyncSocket another = comm as SyncSocket;
                // This is a plain string comparison, so two different spellings of the same host
                // count as different.
                isSame = this.hostName == another.hostName && this.portNo == another.portNo;
            }
            return isSame;
        }

        /// <summary>
        /// 用來取得人類可讀的顯示資訊。
        /// </summary>
        /// <returns>傳回字串用來表示此物件的狀態。</returns>
        public string GetDisplayAddress()
        {
            // Host "dev1" with port 5000 gives "dev1,5000".
            return hostName + "," + portNo.ToString();
        }

        /// <summary>
        /// 傳回該連線是否准備好傳遞資料。
        /// </summary>
        /// <returns>是則傳回 true。</returns>
        public virtual bool IsOpen()
        { return opened; }

        /// <summary>
        /// 嘗試開啟連線。
        /// </summary>
        /// <returns>是則傳回 true。</returns>
        public virtual bool Open()
        {
            bool result = false;
            // Calling Open on an already open connection returns false and keeps the existing
            // socket.
            if (!opened)
            {
                try
                {
                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // These 20 second timeouts apply to every Send and Receive call that does not
                    // pass its own timeout.
                    socket.ReceiveTimeout = 20000;
                    socket.SendTimeout = 20000;
                    socket.Connect(hostName, portNo);
                    // opened is set only after Connect succeeds, so a failed attempt leaves IsOpen
                    // false.
                    this.opened = true;
                    result = true;
                }
                catch (Exception exp)
                {
                    LogWriter.Instance.WriteToLog(exp);
                    // The socket of a failed attempt is closed at once, so no handle is left behind.
                    if (this.socket != null)
                    {
                        this.socket.Close();
                        this.socket = null;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 嘗試關閉連線。
        /// </summary>
        public virtual void Close()
        {
            if (this.opened)
            {
                // Both directions are shut down before the socket is closed, and the socket
                // reference is dropped so the next Open creates a fresh one. A connection the peer
                // has reset may refuse the shutdown; it is logged and the socket is closed anyway.
                try
                {
                    this.socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception exp)
                {
                    LogWriter.Instance.WriteToLog(exp);
                }
                this.socket.Close();
                this.socket = null;
                this.opened = false;
            }
        }

        /// <summary>
        /// 傳遞資料
        /// </summary>
        /// <param name="buf">資料緩衝區。</param>
        /// <param name="length">傳遞的資料長度。</param>
        /// <returns>是否傳遞成功。</returns>
        public virtual bool Send(byte[] buf, int length)
        {
            bool result = false;
            if (this.opened)
            {
                try
                {
                    DumpBuf("Send", buf, 0, length);
                    // A send counts as successful only if the whole length is accepted in one
                    // call; a partial send returns false.
                    result = (socket.Send(buf, length, SocketFlags.None) == length);
                }
                catch (Exception exp)
                {
                    LogWriter.Instance.WriteToLog(exp);
                }
            }
            return result;
        }

        /// <summary>
        /// 傳遞資料
        /// </summary>
        /// <param name="buf">資料緩衝區。</param>
        /// <param name="length">傳遞的資料長度。</param>
        /// <param name="timeout">傳送逾時</param>
        /// <returns>是否傳遞成功</returns>
        public virtual bool Send(byte[] buf, int length, int timeout)
        {
            // This reads socket directly, so it must be called while the connection is open,
            // because socket is null after Close.
            int oldTimeout = this.socket.SendTimeout;
            this.socket.SendTimeout = timeout;

            bool result = this.Send(buf, length);

            // The previous timeout is restored, so later calls go back to the 20 second default.
            this.socket.SendTimeout = oldTimeout;
            return result;
        }

        /// <summary>
        /// 接收資料，接收長度依接到為主。
        /// </summary>
        /// <param name="buf">接收的資料緩衝區。</param>
        /// <param name="length">實際接到的資料長度。</param>
        /// <returns>如果接到的資料長度 &lt;= 0 則表示沒接到值。</returns>
        public virtual bool Receive(byte[] buf, ref int length)
        {
            length = 0;
            if (this.opened)
            {
                try
                {
                    // The buffer is filled from index 0 up to its full length. A return of 0 means
                    // the peer closed the connection, and a timeout exception leaves length at 0;
                    // both report false.
                    length = this.socket.Receive(buf);
                    DumpBuf("Recv", buf, 0, length);
                }
                catch (Exception exp)
                {
                    LogWriter.Instance.WriteToLog(exp);
                }
            }
            return (length > 0);
        }

        /// <summary>
        /// 接收資料，接收長度依接到為主。
        /// </summary>
        /// <param name="buf">接收的資料緩衝區。</param>
        /// <param name="length">實際接到的資料長度。</param>
        /// <param name="timeout">接收資料逾時的設定。</param>
        /// <returns>如果接到的資料長度 &lt;= 0 則表示沒接到值。</returns>
        public virtual bool Receive(byte[] buf, ref int length, int timeout)
        {
            int oldTimeout = this.socket.ReceiveTimeout;
            this.socket.ReceiveTimeout = timeout;

            bool result = this.Receive(buf, ref length);

            this.socket.ReceiveTimeout = oldTimeout;
            return result;
        }

        /// <summary>
        /// 接收資料，接收長度依接到為主。
        /// </summary>
        /// <param name="buf">接收的資料緩衝區。</param>
        /// <param name="offset">接收的資料接收的起始位置。</param>
        /// <param name="size">希望接收到的資料長度。</param>
        /// <param name="length">實際接到的資料長度。</param>
        /// <returns>如果接到的資料長度 &lt;= 0 則表示沒接到值。</returns>
        public virtual bool Receive(byte[] buf, int offset, int size, ref int length)
        {
            length = 0;
            if (this.opened)
            {
                try
                {
                    // Reading starts at offset and takes at most size bytes, so a caller can
                    // gather one message over several calls.
                    length = this.socket.Receive(buf, offset, size, SocketFlags.None);
                    DumpBuf("Recv", buf, offset, length);
                }
                catch (Exception exp)
                {
                    LogWriter.Instance.WriteToLog(exp);
                }
            }
            return (length > 0);
        }
        #endregion

        /// <summary>
        /// 輸出緩衝區的內容(目前不輸出任何內容)
        /// </summary>
        /// <param name="title">標題</param>
        /// <param name="buf">緩衝區</param>
        /// <param name="offset">偏移位置</param>
        /// <param name="length">長度</param>
        protected void DumpBuf(string title, byte[] buf, int offset, int length)
        {
        }

        private string hostName;
        private int portNo;
        private bool opened;
        private Socket socket;
    }

}
