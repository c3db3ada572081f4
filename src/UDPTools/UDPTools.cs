/*
 * Provides UDP send and receive helpers. UdpSocketSender sends one datagram per call to a fixed
 * IPv4 address and port with broadcast enabled, opening and closing a new socket for each call.
 * UdpSocketHoster binds a port on a background thread and raises RecievedData for every datagram
 * until Service1.ServiceRunning turns false or Stop ends the thread. Handlers receive the whole
 * RecieverBuffer-sized array, not only the bytes that arrived.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System;
using System.Threading;
using System.Diagnostics;

namespace CMSWinService.UDPTools
{
    public class UdpSocketSender
    {
        private Int32 mPackageBuffer = 1024;

        public UdpSocketSender(string ip, int port)
        {
            Ip = ip;
            Port = port;
        }

        public string Ip { get; set; }

        public int PackageBuffer
        {
            get
            {
                return mPackageBuffer;
            }
            set
            {
                mPackageBuffer = value;
            }
        }

        public int Port { get; set; }

        public void Send(byte[] package)
        {
            IPEndPoint point = new IPEndPoint(IPAddress.Parse(Ip), Port);
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.EnableBroadcast = true;
                socket.SendTo(package, package.Length, SocketFlags.None, point);
            }
            package = null;
            // Forces a full garbage collection after every datagram sent.
            GC.Collect();
        }

        public void Send(string data)
        {
            // Sends the string as UTF-8 bytes. The SetSocketOption call sets the same broadcast
            // flag as EnableBroadcast.
            IPEndPoint point = new IPEndPoint(IPAddress.Parse(Ip), Port);
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.EnableBroadcast = true;
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                socket.SendTo(Encoding.UTF8.GetBytes(data), point);
            }
        }
    }

    public class UdpSocketHoster
    {
        private Int32 mRecieverBuffer = 1024;
        private Thread mListenThread;
        private Socket mSocket;

        public int Port { get; set; }

        public int RecieverBuffer
        {
            get
            {
                return mRecieverBuffer;
            }
            set
            {
                mRecieverBuffer = value;
            }
        }

        public event System.EventHandler<RecieveDataEventArgs> RecievedData;

        public event System.EventHandler StartListening;

        public event System.EventHandler StopListening;

        /// <summary>
        /// StartListening fires before the thread starts, so it runs even if binding later fails on
        /// that thread. Port must be set before calling this.
        /// </summary>
        public void Start()
        {
            if (StartListening != null)
            {
                StartListening(this, new EventArgs());
            }
            mListenThread = new Thread(startListen);
            mListenThread.IsBackground = true;
            mListenThread.Start();
        }

        public void Start(int port)
        {
            Port = port;
            Start();
        }

        /// <summary>
        /// Closing the socket makes a blocked ReceiveFrom throw, and the thread is then aborted. If
        /// startListen has not yet created mSocket, it is still null at this point.
        /// </summary>
        public void Stop()
        {
            if (StopListening != null)
            {
                StopListening(this, new EventArgs());
            }
            mSocket.Close();
            mListenThread.Abort();
        }

        /// <summary>
        /// Thread.Start() with no argument passes null as sender to this parameterized start
        /// method.
        /// </summary>
        private void startListen(object sender)
        {
            IPEndPoint point = new IPEndPoint(IPAddress.Any, Port);
            mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            mSocket.Bind(point);
            // ReceiveFrom updates ep by ref with each sender's address, but the address is not
            // passed on to handlers.
            EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
            // ServiceRunning is checked only between receives, so the thread stays blocked in
            // ReceiveFrom until a datagram arrives or the socket is closed.
            while (Service1.ServiceRunning)
            {
                try
                {
                    // A new buffer is allocated for each datagram, so handlers may keep the array.
                    // The byte count from ReceiveFrom is discarded, so unused trailing bytes stay
                    // zero, and a datagram larger than the buffer raises SocketException.
                    byte[] buffer = new byte[mRecieverBuffer];
                    mSocket.ReceiveFrom(buffer, ref ep);
                    if (RecievedData != null)
                    {
                        RecievedData(this, new RecieveDataEventArgs(buffer));
                    }
                    buffer = null;
                    GC.Collect();
                }
                catch (Exception ex)
                {
                    // Every failure is logged as a warning with the port number, and the loop goes
                    // on while ServiceRunning is true and the thread is not aborted.
                    EventLog.WriteEntry("UdpSocketHoster.startListen", ex.Message + ",Port=" + Port, EventLogEntryType.Warning);
                }
            }
        }
    }
}
