using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace CyleNia.ServerConnection
{
    /// <summary>
    /// Provide a single WebSocket connection to the server.
    /// </summary>
    internal class WebSocketConnection : IConnection
    {
        /// <summary>
        /// Stored in the constructor for later use.
        /// </summary>
        private readonly HttpOptions options;

        // The most important member variables.
        #region input members

        private Task InitialConnection;
        #endregion
        #region output members
        /// <summary>
        /// Is there a send loop currently running?
        /// While one is running, new messages are added to OutgoingQueue,
        /// and that loop will keep working through the queue.
        /// </summary>
        /// <remarks>
        /// This is protected by the mutex.
        /// </remarks>
        private bool OutputTaskIsRunning;
        #endregion

        /// <summary>
        /// Incremented with Interlocked because Send can be called from several threads at once.
        /// </summary>
        private int lastSendId;

        private void ShowThreadId(string msg)
        {
        }
        /// <remarks>
        /// Don't put anything in this class that should be recreated each time around.
        /// Special variables go in some structure that is passed as a call parameter.
        /// </remarks>

        private readonly ClientWebSocket ClientWebSocket = new ClientWebSocket();
        /// <summary>
        /// How to cancel ClientWebSocket.  In the current version of the library we treat this kind of like a 'running' variable.
        /// </summary>
        private readonly CancellationTokenSource CancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// A simple object we can lock on protect access to OutgoingQueue and any other irregular activity.
        /// </summary>
        /// <remarks>
        /// You never keep this locked for anything beyond the usual quick read/write of a variable.
        /// Especially not for the duration of any I/O.
        /// </remarks>
        /// 
        private readonly object Mutex = new object();
        /// <summary>
        /// Hold messages that are waiting to be written.
        /// Normal to be empty here.  Only filled when there is backlog.
        /// This becomes null once Disconnect has started.
        /// You need Mutex to even READ this variable.
        /// </summary>
        private List<byte[]> OutgoingQueue = new List<byte[]>();

        public WebSocketConnection(HttpOptions options)
        {
            this.options = options;
            ShowThreadId("in WebSocketConnection.WebSocketConnection()");
        }
        /// <summary>
        /// The caller cannot await this. Failures are reported through OnError, and then Disconnect
        /// runs.
        /// </summary>
        public async void Connect()
        {
            try
            {
                var uri = new Uri(options.InitialUrl);
                InitialConnection = ClientWebSocket.ConnectAsync(uri, CancellationTokenSource.Token);
                await InitialConnection;
                if (ClientWebSocket.State == WebSocketState.Open)
                {
                    options.ConnectionCallbacks.OnConnected(this);
                    // The enum orders CloseSent, CloseReceived, Closed and Aborted after Open, so
                    // the loop ends once a close is sent or received.
                    while (ClientWebSocket.State < WebSocketState.CloseSent)
                    {
                        // A fresh buffer for each receive means the array passed to OnRead is
                        // never reused, so the handler may keep it. Messages larger than 8000
                        // bytes arrive over several OnRead calls.
                        var buffer = new byte[8000];

                        var result = await ClientWebSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationTokenSource.Token).ConfigureAwait(false);

                        // Empty results, such as a close frame, are not passed to OnRead.
                        if (result.Count >= 1)
                        {
                            options.ConnectionCallbacks.OnRead(buffer, result.Count, this);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                // Cancellation, which only Disconnect triggers, is caught above and is not
                // reported as an error.
                options.ConnectionCallbacks.OnError(e);
            }
            ShowThreadId("in WebSocketConnection.Connect() before Disconnect()");
            Disconnect();
        }
        /// <summary>
        /// We expect only one call to Disconnect per connection.  But if 
        /// somehow there is more than one, the second call will do nothing
        /// and return quickly
        /// </summary>
        /// <remarks>
        /// We are finished with the connection.  It is not usable after a call
        /// to Disconnect.
        /// </remarks>
        private bool DisconnectStarted => OutgoingQueue == null;

        public void Disconnect()
        {
            // Setting OutgoingQueue to null under Mutex is the once-only flag. A second caller
            // returns here, so OnClosed is sent at most once, and Send stops queuing.
            lock (Mutex)
            {
                if (DisconnectStarted)
                {
                    return;
                }
                OutgoingQueue = null;
            }
            try
            {
                // Cancel ends a pending ReceiveAsync or SendAsync; Abort closes without a close
                // handshake.
                CancellationTokenSource.Cancel();
                ClientWebSocket.Abort();
            }
            catch (Exception)
            {
                // ignore errors
            }
            try
            {
                options.ConnectionCallbacks.OnClosed(this);
            }
            catch
            {
            }
        }

        private static T[] ConcatArrays<T>(List<T[]> arrays)
        {
            if (arrays == null)
            {
                throw new ArgumentNullException();
            }
            // A single array is returned as-is, not copied. An empty list yields a zero-length
            // array.
            if (arrays.Count == 1)
            {
                return arrays[0];
            }
            // For example, arrays of 2 and 3 bytes give 5 bytes, with the second at offset 2.
            // Buffer.BlockCopy offsets are byte counts, which match element counts for byte
            // arrays.
            var result = new T[arrays.Sum(arr => arr.Length)];
            var ofs = 0;
            foreach (var arr in arrays)
            {
                Buffer.BlockCopy(arr, 0, result, ofs, arr.Length);
                ofs += arr.Length;
            }
            return result;
        }
        public void Send(List<byte[]> messages)
        {
            // The whole list goes out as one binary WebSocket message.
            Send(ConcatArrays(messages));
        }

        public async void Send(byte[] message)
        {
            var sendId = Interlocked.Increment(ref lastSendId);
            var prefix = $"in WebSocketConnection.Send(#{sendId}, [{string.Join(", ", message)}])";
            lock (Mutex)
            {
                if (OutgoingQueue == null)
                {
                    return;
                }
                // Only one send loop runs at a time. Other callers just queue, and the running
                // loop sends their data in order.
                if (OutputTaskIsRunning)
                {
                    OutgoingQueue.Add(message);
                    ShowThreadId(prefix + " adding to queue");
                    return;
                }
                OutputTaskIsRunning = true;
            }
            try
            {
                // Sends wait for the initial connection to finish.
                await InitialConnection;
                while (true)
                {
                    await ClientWebSocket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Binary, true, CancellationTokenSource.Token);
                    lock (Mutex)
                    {
                        if (OutgoingQueue == null)
                        {
                            return;
                        }
                        if (OutgoingQueue.Count == 0)
                        {
                            OutputTaskIsRunning = false;
                            return;
                        }
                        else
                        {
                            // Everything queued during the last send is combined and sent as one
                            // binary message, so the boundaries between queued items are not kept.
                            message = ConcatArrays(OutgoingQueue);
                            OutgoingQueue.Clear();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any send failure closes the whole connection.
                Disconnect();
            }
        }
    }
}
