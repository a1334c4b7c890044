using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Org.Mentalis.Network.ProxySocket;

namespace CyleNia.ServerConnection
{
    /// <summary>
    /// One connection per instance: Connect may be called once, and after Disconnect the object
    /// cannot connect again. _sendQueue is the lock for _sendQueue, _s, _status, _sendInProgress
    /// and _closeSent.
    /// </summary>
    public class TcpIpConnection : IConnection
    {
        /// <summary>
        /// What sequence of steps are we in right now?
        /// </summary>
        private volatile Status _status = Status.created;
        /// <summary>
        /// Methods that will be called as data comes in.
        /// </summary>
        private readonly ConnectionCallbacks _connectionCallbacks;
        /// <summary>
        /// The address of the server as passed to the constructor.
        /// </summary>
        private string _address;
        /// <summary>
        /// The port of the server as passed to the constructor.
        /// </summary>
        private int _port;
        /// <summary>
        /// The socket, or null if it is disconnected.
        /// </summary>
        /// This is the connection to the server.  This is null when we are disconnected from the server, and
        /// it is non-null if we think we have a connection up open to the server.
        /// This is synchronized on _sendQueue.
        private Socket _s;
        /// <summary>
        /// Field to store most recent exception caught.
        /// No application level usage currently for this.
        /// Useful internally for debugging.
        /// </summary>
        private string _lastError;
        /// <summary>
        /// SocksUserName as used to establish connection with Server.
        /// </summary>
        public static string SocksUsername;
        /// <summary>
        /// SocksPassword as used to establish connection with Server.
        /// </summary>
        public static string SocksPassword;
        /// <summary>
        /// Socks proxy address as used to establish connection with Server.
        /// </summary>
        public static string SocksAddress;
        /// <summary>
        /// Socks Port as used to establish connection with Server.
        /// </summary>
        public static string SocksPort;
        /// <summary>
        /// SocksVersion as used to establish connection with Server ProxyType.Socks5 [default] / ProxyType.Socks4.
        /// </summary>
        public static ProxyTypes SocksVersion = ProxyTypes.Socks5;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="address">as used by connect()</param>
        /// <param name="port">as used by connect()</param>
        public TcpIpConnection(string address, int port, ConnectionCallbacks connectionCallbacks)
        {
            _connectionCallbacks = connectionCallbacks;
            _address = address;
            _port = port;
        }
        /// <summary>
        /// All of the messages we want to send, but the I/O task hasn't processed yet.
        /// This is synchronized on itself.  When we need to look at this variable, we first lock
        /// this object.
        /// </summary>
        /// Note: This could be more than one message!
        private List<byte[]> _sendQueue = new List<byte[]>();
        /// <summary>
        /// What sequence of steps are we in right now?
        /// </summary>
        private enum Status
        {
            /// <summary>
            /// Default value.  This is what we are, right after construction.
            /// </summary>
            created,
            /// <summary>
            /// The background thread has launched to start the process of connection.
            /// </summary>
            connectionStarted,
            /// <summary>
            /// The socket has been connected to the server.
            /// The I/O thread is reading and processing incoming messages.
            /// </summary>
            connected,
            /// <summary>
            /// We can't read or write to anything.  The I/O task has been shut down,
            /// or it never started.
            /// </summary>
            disconnected
        }
        /// <summary>
        /// Read data does not belong to any message.  This is just a reusable temporary buffer, big enough to pull
        /// in as much data as we are likely to get.
        /// A message can straddle the break
        /// between two reads.  Both of the following are totally normal:  Any message could be split between many small
        /// reads.  A read could include parts of two or more messages. 
        /// </summary>
        private readonly byte[] _readBuffer = new byte[2048];


        /// <summary>
        /// Offer a final chance to release resources before this object is deleted.
        /// </summary>
        /// Normal code should probably not call this.  In C# this is called by a hidden method 
        /// protected override void Finalize().
        ~TcpIpConnection()
        {
            // Disconnect runs on the finalizer thread here, so OnClosed may be reported from that
            // thread if it was not already sent.
            Disconnect();
        }
        /// <summary>
        /// Close the socket and report the close to the callbacks.
        /// This can be called more than once; OnClosed is still sent at most once.
        /// </summary>
        /// This object cannot be reused after this call.
        public void Disconnect()
        {
            lock (_sendQueue)
            {
                // Clearing _s under the lock makes the send and read callbacks see null and stop
                // instead of starting more I/O.
                Socket s = _s;
                if (s != null)
                {
                    _s = null;
                    if (s.Connected)
                    {
                        try
                        {
                            // ObjectDisposedException is ignored in case the socket was already
                            // disposed elsewhere, and SocketException in case the peer already
                            // reset the connection.
                            s.Shutdown(SocketShutdown.Both);
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                        catch (SocketException)
                        {
                        }
                    }
                    s.Close();
                }
                // The status is set even when there was no socket, so StartSend discards anything
                // queued from now on.
                _status = Status.disconnected;
            }
            // Called outside the lock so the OnClosed handler runs without holding _sendQueue.
            SendClose();
        }
        /// <summary>
        /// Begin connecting to the server.
        /// </summary>
        /// This call will launch a task to connect.  The task will run until it finishes,
        /// either success or failure.  At that time it will call a callback and exit.
        public void Connect()
        {
            lock (_sendQueue) // Protect _sendQueue, _s, and _status
            {
                // Any status other than created throws, so this also rejects a call after
                // Disconnect.
                if (Status.created != _status)
                    throw new ApplicationException("Only call connect once!");
                _status = Status.connectionStarted;
                // The connect runs on a pool thread; this method returns before the connection
                // exists.
                ThreadPool.QueueUserWorkItem(ConnectImpl);
            }
        }
        /// <summary>
        /// Convert a server address from one type to another
        /// </summary>
        /// <param name="ipString">Usually a real IP address using the format 123.456.789.012</param>
        /// <returns>as an formal IPAddress Object</returns>
        private static IPAddress MakeIPAddress(string ipString)
        {
            try
            {
                // A literal address is used directly; only a host name goes to DNS, and the first
                // returned IPv4 address is used, because the sockets are IPv4 only.
                if (IPAddress.TryParse(ipString, out IPAddress ipAddress))
                {
                    return ipAddress;
                }
                else // resolve this host name
                {
                    return Array.Find(Dns.GetHostEntry(ipString).AddressList, a => a.AddressFamily == AddressFamily.InterNetwork);
                }
            }
            catch
            {
                return Array.Find(Dns.GetHostEntry(ipString).AddressList, a => a.AddressFamily == AddressFamily.InterNetwork);
            }
        }
        private void ConnectImpl(object unused)
        {
            Socket s = null;
            try
            {
                s = CreateSocket();
                Connect(s, _address, _port);
                // OnConnected runs before _s is set and the status becomes connected, so anything
                // the handler sends is queued and flushed by the StartSend call below.
                _connectionCallbacks.OnConnected(this);
            }
            catch (Exception ex) // just in case some undocumented exception comes out
            {
                // A null socket marks the failure for the check below; OnError is reported first
                // and OnClosed follows through Disconnect.
                s?.Close();
                s = null;
                _lastError = ex.ToString();
                _connectionCallbacks.OnError(ex);
            }
            if(s==null)
            {
                Disconnect(); // sets the state to Status.disconnected and sends OnClosed at most once.
                return;
            }
            lock(_sendQueue) // Protect _sendQueue, _s, and _status
            {
                // A Disconnect during the connect has already reported OnClosed; it stays final.
                if (Status.disconnected == _status)
                {
                    s.Close();
                    return;
                }
                _s = s;
                _status = Status.connected;
            }
            StartListening();
            // Flushes whatever was queued by Send calls made while connecting.
            StartSend();
        }
        private static void Connect(Socket s, string address, int port)
        {
            // A proxy socket receives the address unresolved; the direct path resolves it here.
            if (s is ProxySocket proxySocket)
            {
                proxySocket.Connect(address, port);
            }
            else
            {
                IPEndPoint ep = new IPEndPoint(MakeIPAddress(address), port);
                s.Connect(ep);
            }
        }
        /// <summary>
        /// Provide an easy way for the application level to set the type of the SOCKS proxy.
        /// </summary>
        /// <param name="version">either "4" or "5".</param>
        /// The goal is for an application to use this instead of getting the Org.Mentalis
        /// classes.  That keeps the only usage local to this class.
        public static void SetSocksVersion(string version)
        {
            // Any other string leaves the current version unchanged.
            if (version == "4") SocksVersion = ProxyTypes.Socks4;
            else if (version == "5") SocksVersion = ProxyTypes.Socks5;
        }
        /// <summary>
        /// In normal usage this will all be blank or all be non-blank.  Though we protect
        /// ourselves in several ways if someone calls one of the Proxy Setter methods in the
        /// approach without setting the others.
        /// </summary>
        /// <returns>a socket, either direct or through a proxy.</returns>
        private static Socket CreateSocket()
        {
            try
            {
                // The proxy is used only when the version is not None, the address is non-empty
                // and the port is set. A port that int.Parse rejects, or an address that cannot be
                // resolved, lands in the empty catch, and a direct socket is returned instead. The
                // static settings are read here, so changing them affects only later Connect
                // calls.
                if ((SocksVersion != ProxyTypes.None) && !string.IsNullOrEmpty(SocksAddress) && (SocksPort != null))
                {
                    // Create a brand new socket.
                    IPEndPoint ep = new IPEndPoint(MakeIPAddress(SocksAddress), int.Parse(SocksPort));
                    return new ProxySocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                    {
                        ProxyEndPoint = ep,
                        ProxyUser = SocksUsername ?? "",
                        ProxyPass = SocksPassword ?? "",
                        ProxyType = SocksVersion,
                    };
                }
            }
            catch
            {
            }

            return new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

        /// <summary>
        /// Queue up a message to be sent to the server.
        /// </summary>
        /// <param name="message">The text to send as part of this message.</param>
        /// The caller can send as many messages as they want by calling this (synchronous)
        /// method repeatedly.  The data will be delivered asynchronously, but in the
        /// same order as it is queued here.<br/>
        /// 
        /// If we actually call something like Socket.write() we will catch any errors
        /// ourselves.  This method and send(byte[]) are predictable.  If either of these
        /// throws an error, that is a real bug, and not some unlikely exception on a few
        /// unfortunate machines.
        public void Send(string message)
        {
            // Encoding.ASCII replaces each non-ASCII character with '?'.
            Send(Encoding.ASCII.GetBytes(message));
        }
        /// <summary>
        /// Queue up a message to be sent to the server.
        /// </summary>
        /// <param name="messages">A list of binary data to be sent to the server.</param>
        /// 
        /// This is the same as calling Send repeatedly, except that only one lock operation
        /// is required, and one call to StartSend.  So this might be more efficient.
        public void Send(List<byte[]> messages)
        {
            lock (_sendQueue)
            {
                // Adding the whole list under one lock keeps these messages contiguous, with no
                // message from another thread between them.
                _sendQueue.AddRange(messages);
            }
            StartSend();
        }
        /// <summary>
        /// Queue up a message to be sent to the server.
        /// </summary>
        /// <param name="message">The binary data to send as part of this message.</param>
        /// The caller can send as many messages as they want by calling this (synchronous)
        /// method repeatedly.  The data will be delivered asynchronously, but in the
        /// same order as it is queued here.<br/>
        /// 
        /// If we actually call something like Socket.write() we will catch any errors
        /// ourselves.  This method and send(String) are predictable.  If either of these
        /// throws an error, that is a real bug, and not some unlikely exception on a few
        /// unfortunate machines.
        public void Send(byte[] message)
        {
            lock (_sendQueue)
            {
                _sendQueue.Add(message);
            }
            StartSend();
        }

        /// <summary>
        /// If we think a write is not in progress now, and there is something to send, start one.
        /// </summary>
        /// <remarks>
        /// This is synchronized.  It can be safely called in background or foreground threads.
        /// </remarks>
        private void StartSend()
        {
            lock (_sendQueue) // Protect _sendQueue, _s, and _status
            {
                try
                {
                    // Once disconnected, queued and newly sent messages are dropped and never
                    // sent.
                    if (Status.disconnected == _status)
                    {
                        _sendQueue.Clear();
                    }
                    else
                    {
                        // Before connected (created or connectionStarted), messages just
                        // accumulate. At most one BeginSend is outstanding at a time, which keeps
                        // bytes in queue order.
                        if ((_status == Status.connected)
                          && !_sendInProgress
                          && (_sendQueue.Count > 0))
                        {
                            // All queued messages are joined into one buffer for a single
                            // BeginSend. For example, parts of 3 and 5 bytes become one 8-byte
                            // buffer, with the second part at offset 3.
                            int length = 0;
                            foreach (byte[] part in _sendQueue)
                                length += part.Length;
                            byte[] combined = new byte[length];
                            int location = 0;
                            foreach (byte[] part in _sendQueue)
                            {
                                Array.Copy(part, 0, combined, location, part.Length);
                                location += part.Length;
                            }
                            _sendQueue.Clear();
                            // Cleared again in AsyncSendCallback after EndSend, or below if
                            // BeginSend throws.
                            _sendInProgress = true;
                            _s.BeginSend(combined, 0, combined.Length, SocketFlags.None, AsyncSendCallback, null);
                        }
                    }
                }
                catch
                {
                    // Count the failure; a background thread may have closed the socket.
                    _debugCount++;
                    _sendInProgress = false;
                }
            }
        }
        /// <summary>
        /// If sending was active and we have more data to send, start one more send.
        /// If we really do start a new I/O, it will all happen in a background thread.
        /// </summary>
        /// <remarks>
        /// This method is never called from a foreground thread.  It can be called any time.
        /// </remarks>
        private void AsyncSendCallback(IAsyncResult ar)
        {
            try
            {
                Socket s = _s;
                // A cleared or closed socket means Disconnect has run, so no further send is
                // started.
                if ((null == s) || !s.Connected)
                    return; // nothing to do
                s.EndSend(ar);
                lock (_sendQueue) // Protect _sendQueue and _sendInProgress
                {
                    _sendInProgress = false;
                }
                // Sends anything that was queued while the previous send was in flight.
                StartSend();
            }
            catch
            {
                // A failed send leaves the connection unusable.
                Disconnect();
            }
        }
        private void StartListening()
        {
            Socket s = _s;
            if(null==s)
                return;
            // _readBuffer is shared across reads; it is overwritten only by the next BeginReceive,
            // which starts after OnRead returns.
            try
            {
                // ReSharper disable once InconsistentlySynchronizedField
                s.BeginReceive(_readBuffer, 0, _readBuffer.Length, SocketFlags.None, AsyncReadCallback, null);
            }
            catch
            {
                // Just trap or ignore any errors.
            }
        }
        private void AsyncReadCallback(IAsyncResult ar)
        {
            try
            {
                Socket s = _s;
                if (null == s)
                    return; // nothing to do
                if (!s.Connected)
                {
                    Disconnect();
                    return;
                }
                // Zero bytes means the server closed its side, which leads to Disconnect.
                int n = s.EndReceive(ar);
                if (n > 0)
                {
                    try
                    {
                        // OnRead gets at most 2048 bytes per call, with no message boundaries. A
                        // receiver that keeps the data must copy it before returning, because the
                        // buffer is reused. Exceptions from it are swallowed so reading continues.
                        _connectionCallbacks.OnRead(_readBuffer, n, this);
                    }
                    catch
                    {
                    }
                    StartListening();
                }
                else
                {
                    Disconnect();
                }
            }
            catch (Exception ex)
            {
                // A reset or other receive error ends the connection.
                _lastError = ex.ToString();
                _connectionCallbacks.OnError(ex);
                Disconnect();
            }
        }
        /// <summary>
        /// Guarantee that we call _connectionCallbacks.OnClosed 0 or 1 times.
        /// This ignores errors.
        /// </summary>
        private void SendClose()
        {
            bool send = false;
            lock (_sendQueue)
            {
                // The flag is tested and set under the lock, so concurrent callers from the read
                // callback, ConnectImpl and user code produce at most one OnClosed. The callback
                // itself runs outside the lock.
                send = !_closeSent;
                _closeSent = true;
            }
            if (send)
            {
                try
                {
                    _connectionCallbacks.OnClosed(this);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Debug point for users of this library.
        /// </summary>
        /// Counts failures while starting a send.
        private int _debugCount = 0;
        /// <summary>
        /// We are attempting to start a send operation.  Never send multiple big pieces of data back-to-back.  If there is a prior send still running, wait.
        /// </summary>
        private bool _sendInProgress = false;
        /// <summary>
        /// When this is true, OnClosed has already been called, so don't call it again.
        /// </summary>
        private bool _closeSent = false;
    }
}
