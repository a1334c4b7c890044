using System;
using System.Net;
using CyleNia.MiscSupport;
using System.Threading;
using System.IO;
using CyleNia.Logging;
using System.Text;
using System.Collections.Generic;

namespace CyleNia.ServerConnection
{
    public class HttpConnection : IConnection
    {
        /// <summary>
        /// When we create a new URI request (either a read or a write) how long (in ms) should we
        /// wait for results from a prior request before it's considered a failure?
        /// </summary>
        public const int DEFAULT_TIMEOUT = 6000;
        /// <summary>
        /// Shared by every HttpConnection in the process.
        /// </summary>
        static int _timeout = DEFAULT_TIMEOUT;
        /// <summary>
        /// When we create a new URI request (either a read or a write) how long (in ms) should we
        /// wait for results from a prior request before it's considered a failure?
        /// No timeout is ever smaller than 1/2 second.  A value of 0 or less selects the default.
        /// </summary>
        public static int Timeout
        {
            get
            {
                return _timeout;
            }
            set
            {
                // Values from 1 to 499 are raised to 500.  Example: 100 becomes 500, and -5
                // becomes 6000.
                if (value <= 0)
                {
                    _timeout = DEFAULT_TIMEOUT;
                } else if (value < 500)
                {
                    _timeout = 500;
                } else
                {
                    _timeout = value;
                }
            }
        }

        HttpOptions _options;
        /// <summary>
        /// I created this one.  It keeps track of reading responses from the server.
        /// </summary>
        Thread _readThread;
        /// <summary>
        /// I create this one after the read thread finds the write URL.  It sends
        /// our queued messages to the server.
        /// </summary>
        Thread _writeThread;

        /// <summary>
        /// This thread has been asked to stop.  Also this connection has been
        /// closed.  Also either <c>_readThread</c> or <c>_writeThread</c> has failed.
        /// </summary>
        bool _pleaseStopNow;
        /// <summary>
        /// This is where we'll send writes to.  We get this from the server through
        /// the read connection.
        /// </summary>
        string _writeUrl;
        /// <summary>
        /// The last exception thrown by one of our threads.  Saved to help with debugging.
        /// </summary>
        static Exception _debugSaveException;
        /// <summary>
        /// The sequence number of the next request we send to the server.
        /// </summary>
        int _nextSequenceNumber = 0;
        /// <summary>
        /// This message was started and has not been completed yet.  A large message
        /// can be split across several requests.
        /// </summary>
        byte[] _partiallySent;
        /// <summary>
        ///How much of <c>_partiallySent</c> has been sent so far.  The next byte of this
        ///message is at index <c>_partiallySent[_partiallySentCount]</c>.  Not used if
        ///<c>_partiallySent</c> is null.
        /// </summary>
        int _partiallySentCount;
        /// <summary>
        /// The largest number of bytes from the send queue that we put into one request.
        /// These bytes are encoded before sending, so the body of the request is about
        /// 1/3 larger than this.
        /// </summary>
        const int MAX_SEND_BYTES = 6000;
        /// <summary>
        /// Looks for the first two CR characters within the first &lt;c&gt;length&lt;/c&gt; bytes.
        /// Each CR must be followed by LF.  The text between the two CRLFs is the write URL, and
        /// anything after the second CRLF is response data that arrived in the same read.  Example:
        /// "x\r\nURL\r\nDATA" gives the URL "URL" and the data "DATA".  Returns false until both
        /// line ends have arrived.
        /// </summary>
        bool FindBreaks(byte[] data, int length, out byte[] writeUrlPart, out byte[] passThroughData)
        {
            writeUrlPart = null;
            passThroughData = null;
            int firstNewLineIndex = -1;
            int secondNewLineIndex = -1;

            int n = 0;
            foreach (var b in data)
            {
                if (n >= length)
                    break;
                if (b == 13)
                {
                    if (firstNewLineIndex == -1)
                        firstNewLineIndex = n;
                    else
                    {
                        secondNewLineIndex = n;
                        break;
                    }
                }
                n++;
            }
            if (secondNewLineIndex == -1)
                return false;
            // A CR in the last byte means its LF has not arrived yet, so we wait for more data.
            if (secondNewLineIndex == (length - 1))
                return false;
            // Only the first CR found is checked.  Data before it is ignored.
            if (data[firstNewLineIndex + 1] != 10 || data[secondNewLineIndex + 1] != 10)
                return false;
            writeUrlPart = new byte[secondNewLineIndex - firstNewLineIndex - 2];
            Array.Copy(data, firstNewLineIndex + 2, writeUrlPart, 0, writeUrlPart.Length);
            if ((secondNewLineIndex + 2) < length)
            {
                passThroughData = new byte[length - secondNewLineIndex - 2];
                Array.Copy(data, secondNewLineIndex + 2, passThroughData, 0, passThroughData.Length);
            }
            return true;
        }

        void SendData(byte[] data)
        {
            SendData(data, data.Length);
        }
        /// <summary>
        /// Exceptions from the callback are swallowed so they cannot kill the read thread.
        /// </summary>
        void SendData(byte[] data, int length)
        {
            try
            {
                _options.ConnectionCallbacks.OnRead(data, length, this);
            }
            catch
            {
            }
        }

        void DoReadThread()
        {
            try
            {
                var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(_options.InitialUrl);
                request.Timeout = Timeout;
                // A MaxIdleTime of 0 stops idle pooled connections from being reused.  The limit
                // of 20 leaves room for the long running read request and the write POSTs at the
                // same time.
                request.ServicePoint.MaxIdleTime = 0;
                request.ServicePoint.ConnectionLimit = 20;
                using var response = request.GetResponse();
                using var stream = response.GetResponseStream();

                var buffer = new byte[2048];
                int currentBufferPosition = 0;
                while (!_pleaseStopNow)
                {
                    // Doubles the buffer while waiting for the header, so a header longer than
                    // 2048 bytes still fits.  Example: 2048 becomes 4096.
                    if (currentBufferPosition == buffer.Length)
                    {
                        var grow = new byte[buffer.Length * 2];
                        Array.Copy(buffer, grow, buffer.Length);
                        buffer = grow;
                    }
                    var partialCount = stream.Read(buffer, currentBufferPosition, buffer.Length - currentBufferPosition);
                    if (partialCount <= 0)
                    {
                        Disconnect();
                        return;
                    }
                    currentBufferPosition += partialCount;
                    byte[] urlPart, passThrough;
                    if (FindBreaks(buffer, currentBufferPosition, out urlPart, out passThrough)) //Found it?
                    {
                        _writeUrl = System.Text.Encoding.UTF8.GetString(urlPart);
                        // The write thread is started only here, because no writes are possible
                        // before the server gives us the write URL.
                        _writeThread = new Thread(DoWriteThread);
                        _writeThread.IsBackground = true;
                        _writeThread.Start();
                        if (passThrough != null)
                            SendData(passThrough);
                        break;
                    }
                }

                // After the header, each chunk is passed straight to the callback.  The same
                // buffer is reused for every read, so OnRead must finish with the bytes before it
                // returns.
                while (!_pleaseStopNow)
                {
                    var read = stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                    {
                        Disconnect();
                        return;
                    }
                    SendData(buffer, read);
                }
            }
            catch (Exception e)
            {
                _debugSaveException = e;
                Disconnect();
            }
        }
        AutoResetEvent _writeQueueReady = new AutoResetEvent(false);
        /// <summary>
        /// _partiallySent is checked outside the lock.  This is only safe because the write thread
        /// is the only code that changes it.
        /// </summary>
        bool SomethingInTheQueue()
        {
            if (null != _partiallySent)
                return true;
            lock (_sendQueue)
            {
                return 0 < _sendQueue.Count;
            }
        }
        List<byte[]> _sendQueue = new List<byte[]>();
        /// <summary>
        /// Build the next message we're going to send.  The caller promises
        /// that there is something to send.  The caller promises we're the
        /// only thread currently doing this.  Plan on this message being
        /// about 1/3 larger than <c>MAX_SEND_BYTES</c>.
        /// </summary>
        /// <returns>The next message we're going to send.</returns>
        byte[] CreateWriteMessage(out int messageSize)
        {
            var sequence = System.Text.Encoding.ASCII.GetBytes("sequence=" + _nextSequenceNumber.ToString() + "&body=");
            _nextSequenceNumber++;
            var totalBuffer = new byte[10000];
            Array.Copy(sequence, totalBuffer, sequence.Length);
            P64Encoder encoder = new P64Encoder(totalBuffer, sequence.Length);
            int charactersSent = 0;
            int messagesCompleted = 0;
            lock (_sendQueue)
            {
                while (true)
                {
                    if (null != _partiallySent)
                    {
                        // Takes up to the remaining budget from the message in progress.  Example:
                        // with 5000 bytes already sent and a 3000 byte message, 1000 bytes are
                        // sent now and 2000 stay for the next request.
                        int sizeToSend = Math.Min(MAX_SEND_BYTES - charactersSent, _partiallySent.Length - _partiallySentCount);
                        encoder.AddBytes(_partiallySent, _partiallySentCount, sizeToSend);
                        _partiallySentCount += sizeToSend;
                        if (_partiallySentCount == _partiallySent.Length)
                        {
                            _partiallySent = null;
                        }
                        charactersSent += sizeToSend;
                    }
                    if (charactersSent >= MAX_SEND_BYTES)
                        break;
                    if (messagesCompleted >= _sendQueue.Count)
                        break;
                    // A message moves from the queue to _partiallySent, and it is removed from the
                    // queue after the loop.  This means a message that is only partly sent is
                    // still removed, and its remaining bytes are finished through _partiallySent.
                    _partiallySent = _sendQueue[messagesCompleted];
                    _partiallySentCount = 0;
                    messagesCompleted++;
                }
                if (0 < messagesCompleted)
                {
                    //https://stackoverflow.com/questions/5825455/removing-a-range-of-elements-from-a-list-t-collection
                    _sendQueue.RemoveRange(0, messagesCompleted);
                }
            }
            // The bytes of several queued messages run together in one encoded body.  Flush pads
            // only the final character.
            encoder.Flush();
            messageSize = encoder.OutputIndex;
            return totalBuffer;
        }
        /// <summary>
        /// Each request is tried up to 3 times.  A non-OK status or an exception counts as a
        /// failure, and the third failure disconnects.  The same sequence number is resent on retry
        /// because the message is built only once.
        /// </summary>
        void DoWriteThread()
        {
            while (!_pleaseStopNow)
            {
                // An AutoResetEvent can combine several Send signals into one wakeup.  The inner
                // loop drains the whole queue for that reason.
                _writeQueueReady.WaitOne();
                while (SomethingInTheQueue())
                {
                    int messageSize;
                    byte[] message = CreateWriteMessage(out messageSize);
                    int attemptsSoFar = 0;
                    while (!_pleaseStopNow)
                    {
                        if (attemptsSoFar > 0)
                        {
                            try
                            {
                                _options.ConnectionCallbacks.OnAutoRetry(this, "HTTP auto retry");
                            }
                            catch
                            {
                            }
                        }
                        attemptsSoFar++;
                        if (attemptsSoFar > 3)
                        {
                            Disconnect();
                            return;
                        }
                        try
                        {
                            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(_writeUrl);
                            request.Timeout = Timeout;
                            request.ReadWriteTimeout = Timeout;
                            request.Method = "POST";
                            request.ContentType = "application/x-www-form-urlencoded";
                            using (var dataOutputStream = request.GetRequestStream())
                            {
                                using (var writer = new BinaryWriter(dataOutputStream))
                                {
                                    writer.Write(message, 0, messageSize);
                                }
                            }
                            using (var response = (HttpWebResponse)request.GetResponse())
                            {
                                if (response.StatusCode == HttpStatusCode.OK)
                                {
                                    break; //completed
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            _debugSaveException = e;
                        }
                    }
                }
            }
        }

        static HttpConnection()
        {
            // Turns off the Expect: 100-continue handshake for every request in the process, so
            // each POST is sent without waiting first.
            ServicePointManager.Expect100Continue = false;
        }

        public void Disconnect()
        {
            // The flag is tested and set under the lock, so OnClosed is called only once even if
            // both threads fail.
            lock (_sendQueue)
            {
                if (_pleaseStopNow)
                    return;
                _pleaseStopNow = true;
            }
            // Wakes the write thread so it can see the stop flag and exit.
            _writeQueueReady.Set();
            try
            {
                _options.ConnectionCallbacks.OnClosed(this);
            }
            catch
            {
            }
        }

        public HttpConnection(HttpOptions options)
        {
            _options = options;
            if (_options.InitialUrl == null || "" == _options.InitialUrl)
            {
                // Used when no URL is given or it is empty.
                _options.InitialUrl = "http://proxy.example/Read.php";
            }
        }

        public void Connect()
        {
            lock (_sendQueue)
            {
                // Creating the read thread a second time would start a second read loop on the
                // same connection.
                _readThread = new Thread(DoReadThread);
            }
            _readThread.IsBackground = true;
            _readThread.Start();
        }
        public void Send(List<byte[]> messages)
        {
            lock (_sendQueue)
            {
                _sendQueue.AddRange(messages);
            }
            StartSend();
        }
        public void Send(byte[] message)
        {
            lock (_sendQueue)
            {
                _sendQueue.Add(message);
            }
            StartSend();
        }
        void StartSend()
        {
            _writeQueueReady.Set();
        }
    }
}
