/*
 * Exercises the TCP transport against a real loopback listener. The first test drives SyncSocket
 * through addressing, open, send and receive with and without offsets and timeouts. It also shows
 * that failures come back as false rather than exceptions: before open, after the peer closes and
 * once the listener is gone. The second test gets a TCPIP port from CommPortMgr and lets its scan
 * callback refuse the third scan. That moves the port to Error status after one open and one
 * close, and Stop then adds a second close.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Xunit;

namespace MelviRix.Device.Tests
{
    public class CommTests
    {
        [Fact]
        public void SyncSocketSendsReceivesAndReportsErrorsAsFalse()
        {
            // Port 0 lets the system pick a free port, which is read back from the bound endpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            SyncSocket socket = new SyncSocket("127.0.0.1", port);
            byte[] buf = new byte[16];
            int length = 5;

            Assert.Equal("127.0.0.1," + port, socket.GetDisplayAddress());
            Assert.True(socket.IsSame(new SyncSocket("127.0.0.1", port)));
            Assert.False(socket.IsSame(new SyncSocket("localhost", port)));
            Assert.False(socket.Send(buf, 5));
            Assert.False(socket.Receive(buf, ref length));
            Assert.True(socket.Open());
            // A second Open on an already open socket returns false.
            Assert.False(socket.Open());
            Assert.True(socket.IsOpen());

            Socket peer = listener.AcceptSocket();
            Assert.True(socket.Send(Encoding.ASCII.GetBytes("hello"), 5));
            Assert.True(socket.Send(Encoding.ASCII.GetBytes("!"), 1, 1000));
            byte[] peerBuf = new byte[16];
            // The pause lets both sends reach the peer, so a single Receive returns all six bytes
            // "hello!".
            Thread.Sleep(100);
            Assert.Equal("hello!", Encoding.ASCII.GetString(peerBuf, 0, peer.Receive(peerBuf)));

            peer.Send(Encoding.ASCII.GetBytes("abc"));
            Assert.True(socket.Receive(buf, ref length));
            Assert.Equal("abc", Encoding.ASCII.GetString(buf, 0, length));
            peer.Send(Encoding.ASCII.GetBytes("de"));
            // Offset 3 writes after "abc" and length comes back as the count read (2), so bytes 0
            // to 4 read "abcde".
            Assert.True(socket.Receive(buf, 3, 8, ref length));
            Assert.Equal("abcde", Encoding.ASCII.GetString(buf, 0, 3 + length));
            // With nothing sent, the 200 ms timeout ends the call with false and length set to 0.
            Assert.False(socket.Receive(buf, ref length, 200));
            Assert.Equal(0, length);
            peer.Close();
            Assert.False(socket.Receive(buf, ref length));

            socket.Close();
            Assert.False(socket.IsOpen());
            listener.Stop();
            // The listener is stopped, so the connect is refused and Open reports false.
            Assert.False(socket.Open());
        }

        [Fact]
        public void ScannedPortOpensScansAndClosesOnFailure()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // An RS232 request gives no port for a host and TCP port pair.
            Assert.Null(CommPortMgr.GetInstance().AllocCommPort(CommType.RS232, "127.0.0.1", (UInt16)port));
            ICommPort commPort = CommPortMgr.GetInstance().AllocCommPort(CommType.TCPIP, "127.0.0.1", (UInt16)port);
            Assert.IsType<CommPortEther>(commPort);

            int opens = 0, closes = 0, scans = 0;
            bool opened = true, scannedOpen = true;
            commPort.Interval = TimeSpan.FromMilliseconds(100);
            commPort.OnOpenEvent += delegate(ICommPort comm, bool result) { opened &= result; opens++; };
            commPort.OnCloseEvent += delegate(ICommPort comm, bool result) { closes++; };
            commPort.OnPortScan += delegate(ICommPort comm, DateTime time, bool dataLack)
            {
                scannedOpen &= comm.Comm.IsOpen();
                // Returning false on the third call makes that scan fail.
                return ++scans < 3;
            };
            commPort.Start();

            // WaitFor polls every 50 ms for up to 5 s.
            Assert.True(Loopback.WaitFor(delegate() { return commPort.CommStatus == CommStatus.Error; }, 5));
            Thread.Sleep(500);
            // The third scan failed: the port closed and waits 30 s before it opens again.
            Assert.Equal(3, scans);
            Assert.Equal(1, opens);
            Assert.True(opened && scannedOpen);
            Assert.Equal(1, closes);
            Assert.False(commPort.Comm.IsOpen());
            commPort.Stop();
            // Stop raises OnCloseEvent again even though the port had already closed after the
            // failed scan.
            Assert.Equal(2, closes);
            listener.Stop();
        }
    }
}
