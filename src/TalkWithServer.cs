using System;
using System.Collections.Generic;
using CyleNia.ServerConnection;
using CyleNia.MiscSupport;
using CyleNia.Logging;
using System.Threading;
using System.Text;

namespace CyleNia.ServerConnection
{
    /// <summary>
    /// Sends compressed requests to a server and hands each response back to the
    /// caller that made the request.
    /// </summary>
    public class TalkWithServer : ConnectionCallbacks
    {
        /// <summary>
        /// Callbacks for connection level events.  Exceptions thrown by these callbacks are always
        /// caught and ignored.
        /// </summary>
        public interface IListener
        {
            void OnDisconnected(string errorMessage);
            void OnAutoRetry(string errorMessage);
            void OnMessagePreview(PreviewArgs args);
        }

        /// <summary>
        /// These counters are shared by all instances.  After 20 errors or 20 warnings, further
        /// ones are no longer logged in this process.
        /// </summary>
        static int _errorCounter;
        static int _warningCounter;
        const int MAX_ERRORS_TO_LOG = 20;
        const int MAX_WARNINGS_TO_LOG = 20;
        /// <summary>
        /// Used to count how many times we've created a new connection.
        /// </summary>
        static int _sessionId = 0;

        /// <summary>
        /// Protects the compressor, the outstanding requests and the status from
        /// being used by several threads at once.
        /// </summary>
        object _lock;
        /// <summary>
        /// We create this in the constructor.
        /// </summary>
        IConnection _connection;
        /// <summary>
        /// This is the output side to compress data.
        /// </summary>
        zlib.ZStream _compressor = new zlib.ZStream();
        /// <summary>
        /// This is the input side to decompress data.
        /// </summary>
        zlib.ZStream _decompressor = new zlib.ZStream();
        /// <summary>
        /// This one is not used by the code that follows.
        /// </summary>
        List<byte[]> _outgoingBuffer = new List<byte[]>();
        /// <summary>
        /// The most recent bytes waiting to be compressed.  We hold them back so the
        /// last buffer before a flush can be compressed with the flush.
        /// </summary>
        byte[] _toCompress;

        volatile bool _flushIsPending;
        /// <summary>
        /// Set when a message header from the server gives a body size that cannot be valid.
        /// </summary>
        bool _badMessageSize;
        /// <summary>
        /// Takes alternating key and value pairs, such as CreateMessage("command", "x", "n", 5).
        /// </summary>
        public static Dictionary<string, byte[]> CreateMessage(params object[] items)
        {
            return CreateMessageFromArray(items);
        }

        private static readonly byte[] TRUE_AS_BYTES = Encoding.ASCII.GetBytes("1");
        private static readonly byte[] FALSE_AS_BYTES = Encoding.ASCII.GetBytes("0");

        public static Dictionary<string, byte[]> CreateMessageFromArray(object[] items)
        {
            // An odd number of items returns null.  A null key or a null value skips that pair.  A
            // repeated key keeps the last value.
            if ((items.Length % 2) != 0)
                return null; //Invalid call.
            Dictionary<string, byte[]> ret = new Dictionary<string, byte[]>();
            for (int which = 0; which < items.Length; which += 2)
            {
                string key = (string)items[which];
                object value = items[which + 1];
                if ((null == key) || (null == value))
                    continue;
                byte[] converted = value as byte[];
                if (null == converted)
                {
                    // A DateTime becomes seconds as a decimal string.  A double uses the server
                    // number format.  A bool becomes "1" or "0".  Anything else uses ToString in
                    // UTF-8.  A byte[] is passed through as is.
                    if (value is DateTime)
                    {
                        long secs = MiscSupport.ServerFormats.ToTimeT((DateTime)value);
                        string encoded = secs.ToString();
                        converted = Encoding.ASCII.GetBytes(encoded);
                    } else if (value is double)
                    {
                        string encoded = MiscSupport.ServerFormats.ToString((double)value);
                        converted = Encoding.ASCII.GetBytes(encoded);
                    } else if (value is bool)
                    {
                        converted = (bool)value ? TRUE_AS_BYTES : FALSE_AS_BYTES;
                    }
                    else
                    {
                        converted = Encoding.UTF8.GetBytes(value.ToString());
                    }
                }
                ret[key] = converted;
            }
            return ret;
        }

        public enum Status
        {
            scsNew = 0,
            scsConnected = 1,
            scsDisconnected = 2,
        };
        Status _status;
        IListener _miscCallbacks;

        public struct PreviewArgs
        {
            public byte[] body;
            public DateTime originalTimestamp;
            public Dictionary<string, byte[]> originalRequest;
            public static PreviewArgs Empty
            {
                get
                {
                    PreviewArgs retVal;
                    retVal.body = null;
                    retVal.originalTimestamp = DateTime.MinValue;
                    retVal.originalRequest = null;
                    return retVal;
                }
            }
        }

        public class CancelToken
        {
            /// <summary>
            /// This one works even if _info is null
            /// </summary>
            bool _cancelled;
            /// <summary>
            /// This one is used to do the real work.  It's actually a class.  So it's really a pointer.
            /// </summary>
            Info _info;
            /// <summary>
            /// The memory barriers in Cancel and Attach mean that whichever runs second sees the
            /// other's write.  The request is cancelled whether Cancel comes before or after
            /// Attach.
            /// </summary>
            public void Cancel()
            {
                _cancelled = true;
                Thread.MemoryBarrier();
                if (_info != null)
                    _info.Cancel();
            }
            internal void Attach(TalkWithServer talkWithServer, long id)
            {
                _info = new Info(talkWithServer, id);
                Thread.MemoryBarrier();
                if (_cancelled)
                    _info.Cancel();
            }
            public bool IsCanceled
            {
                get
                {
                    return _cancelled;
                }
            }
            private class Info
            {
                private readonly TalkWithServer _talkWithServer;
                private readonly long _id;
                public void Cancel()
                {
                    _talkWithServer.CancelMessage(_id);
                }
                public Info(TalkWithServer talkWithServer, long id)
                {
                    _talkWithServer = talkWithServer;
                    _id = id;
                }
            }
        }
        /// <summary>
        /// This callback is used when we return the data (or null on error) to our
        /// callers.
        /// </summary>
        /// <param name="body">The raw data that we read from the server.  null if the connection is closed or some other fatal error.</param>
        /// <param name="clientId">This is the same value that the surrounding code passed to us when we made the original request.</param>
        public delegate void Response(byte[] body, object clientId);
        private readonly char[] NEWLINE_ONLY = { '\n' };

        /// <summary>
        /// Takes the outstanding requests under the lock and sets the table to null.  This makes a
        /// second call return early, and it makes later sends fail right away.  Callbacks run
        /// outside the lock so a callback can call back into this object.
        /// </summary>
        void ConnectionDown()
        {
            Dictionary<long, OutstandingRequest>.ValueCollection outstandingRequests;
            lock (_lock)
            {
                _status = Status.scsDisconnected;
                if (null == _outstandingRequests)
                    return; //Twice called
                outstandingRequests = _outstandingRequests.Values;
                _outstandingRequests = null;
            }
            IListener miscCallbacks = _miscCallbacks;
            if (null != miscCallbacks)
            {
                try
                {
                    miscCallbacks.OnDisconnected("");
                }
                catch
                {
                }
            }
            foreach (var entry in outstandingRequests)
            {
                if ((null != entry) && (null != entry.callback))
                {
                    SendErrorResponse(entry.clientId, entry.callback, entry.streaming);
                }
            }
        }
        /// <summary>
        /// The warning is logged only for a connection that had reached the connected state.
        /// </summary>
        void ConnectionCallbacks.OnClosed(IConnection connection)
        {
            if ((Status.scsConnected == _status) && (_warningCounter < MAX_WARNINGS_TO_LOG))
            {
                TILogger.Warning("Connection Closed", "");
                _warningCounter++;
            }
            ConnectionDown();
        }
        private Dictionary<long, OutstandingRequest> _outstandingRequests = new Dictionary<long, OutstandingRequest>();
        void ConnectionCallbacks.OnRead(byte[] read, int count, IConnection connection)
        {
            // Each call replaces next_in, so the zlib stream must consume all the input before
            // returning.  Decompressed output builds up in next_out until
            // CheckForCompressedMessage removes complete messages.
            _decompressor.next_in = read;
            _decompressor.next_in_index = 0;
            _decompressor.avail_in = count;
            if (null == _decompressor.next_out)
            {
                _decompressor.next_out = new byte[1024];
                _decompressor.avail_out = _decompressor.next_out.Length;
            }
            bool needsCompressedMessage = false;
            bool badDataReceived = false;
            while ((0 < _decompressor.avail_in && !badDataReceived) || (needsCompressedMessage))
            {
                //As of now we can't handle small amounts of space.  Check.
                if (_decompressor.avail_out < 100)
                {
                    _decompressor.avail_out += _decompressor.next_out.Length;
                    Array.Resize(ref _decompressor.next_out, _decompressor.next_out.Length * 2);
                }
                // Z_SYNC_FLUSH makes all the output available for the data received so far, so a
                // message can be handled as soon as it is complete.
                int ret = _decompressor.inflate(zlib.ZStreamStatic.Z_SYNC_FLUSH);
                if ((ret != zlib.ZStreamStatic.Z_OK) && ((!needsCompressedMessage) || (ret != zlib.ZStreamStatic.Z_BUF_ERROR)))
                {
                    //There's a small chance that the inflate call thinks it's done (Z_OK).  We
                    //can go around the loop twice in this case.  If _decompressor.avail_out is
                    //zero the second time (insufficient buffer space) that's OK.  We'll catch
                    //things up.  As of this writing I don't see an advantage of calling
                    //inflateEnd (as we would do in an exception) in this case.  So I don't
                    //special case the first <c>if</c> statement.

                    badDataReceived = true;
                    continue;
                }
                CheckForCompressedMessage();
                if (_badMessageSize)
                    badDataReceived = true;
            }
            if (badDataReceived)
            {
                if (_warningCounter < MAX_WARNINGS_TO_LOG)
                {
                    TILogger.Warning("Decompressor Error", "");
                    _warningCounter++;
                }
                // A stream error cannot be recovered, because the zlib state is shared across all
                // messages.  The connection is dropped.
                _connection.Disconnect();
            }
        }
        void SendBytes(byte[] data)
        {
            _connection.Send(data);
        }
        /// <summary>
        /// Each piece of output is sent in its own array, trimmed to the bytes actually produced.
        /// The loop continues while input remains or the 10 KB buffer was completely filled.
        /// </summary>
        void CompressAndSendBytes(byte[] data, bool flush)
        {
            _compressor.next_in = data;
            _compressor.next_in_index = 0;
            _compressor.avail_in = _compressor.next_in.Length;
            do
            {
                _compressor.next_out = new byte[10 * 1024];
                _compressor.next_out_index = 0;
                _compressor.avail_out = _compressor.next_out.Length;

                _compressor.deflate(flush ? zlib.ZStreamStatic.Z_SYNC_FLUSH : zlib.ZStreamStatic.Z_NO_FLUSH);
                if (_compressor.next_out_index > 0)
                {
                    if (_compressor.next_out_index < _compressor.next_out.Length)
                    {
                        Array.Resize(ref _compressor.next_out, _compressor.next_out_index);
                    }
                    SendBytes(_compressor.next_out);
                }
            } while (_compressor.avail_in > 0 || _compressor.avail_out == 0);
        }
        /// <summary>
        /// Add some more bytes to a message we may send to this server in the near future.
        /// This call should not block.  To force output, call
        /// <see cref="FlushCompressionBufferSoon"/>
        /// </summary>
        /// <param name="data">The buffer.</param>
        void CompressAndSendBytes(byte[] data)
        {
            if (0 == data.Length)
                return;
            // Holds back the newest buffer so a flush can compress it together with the flush
            // marker.  Earlier buffers are compressed without flushing.
            if (null != _toCompress)
                CompressAndSendBytes(_toCompress, false);
            _toCompress = data;
        }

        /// <summary>
        /// Add a 32 bit integer to a message we may send to this server in the near future.
        /// </summary>
        /// <remarks>
        /// The integer is always sent least significant byte first, no matter which
        /// operating system we are running under.
        /// </remarks>
        /// <param name="i">The value to send.</param>
        void CompressAndSendInteger(int i)
        {
            byte[] j = new byte[4];
            j[0] = (byte)i;
            j[1] = (byte)(i >> 8);
            j[2] = (byte)(i >> 16);
            j[3] = (byte)(i >> 24);
            CompressAndSendBytes(j);
        }
        /// <summary>
        /// A field is written as a 4 byte little endian length followed by the bytes.  Example:
        /// "abc" is sent as 03 00 00 00 61 62 63.
        /// </summary>
        void CompressAndSendWithSize(byte[] data)
        {
            CompressAndSendInteger(data.Length);
            CompressAndSendBytes(data);
        }
        void CompressAndSendWithSize(string data)
        {
            CompressAndSendWithSize(System.Text.Encoding.ASCII.GetBytes(data));
        }
        void FlushCompressionBuffer()
        {
            if (null != _toCompress)
            {
                CompressAndSendBytes(_toCompress, true);
                _toCompress = null;
            }
        }

        /// <summary>
        /// You have called <c>CompressAndSendWithSize</c> enough that you expect we will start
        /// sending packets.  Rather than flushing right away, this schedules the flush on the
        /// thread pool, which increases the chance of combining multiple messages into one packet.
        /// 
        /// <para>
        /// This call should be fast, non-blocking, and safe across multiple threads.  You
        /// don't need to be in the synchronized block.
        /// </para>
        /// </summary>
        void FlushCompressionBufferSoon()
        {
            lock (_lock)
            {
                // Only one flush is queued at a time.  Anything added before it runs goes out with
                // that same flush.
                if (!_flushIsPending)
                {
                    _flushIsPending = true;
                    ThreadPool.QueueUserWorkItem(FlushCompressionBufferCallback);
                }
            }
        }
        void FlushCompressionBufferCallback(object state)
        {
            // Yields the thread, giving other senders a chance to add to the buffer before the
            // flush.
            Thread.Sleep(0);
            lock (_lock)
            {
                FlushCompressionBuffer();
                _flushIsPending = false;
            }
        }

        private static Encoding _utf8WithException = Encoding.GetEncoding("utf-8", new EncoderExceptionFallback(), new DecoderExceptionFallback());
        private static Encoding _latin1 = Encoding.GetEncoding("Latin1", new EncoderReplacementFallback(), new DecoderReplacementFallback());
        /// <summary>
        /// Tries strict UTF-8 first.  Invalid input falls back to Latin-1, which decodes any byte.
        /// </summary>
        public static string BytesToStr(byte[] bytes)
        {
            try
            {
                return _utf8WithException.GetString(bytes);
            }
            catch
            {

            }
            return _latin1.GetString(bytes);
        }

        /// <summary>
        /// Get a 32 bit little endian number from the data array.
        /// </summary>
        /// <param name="data">The buffer in which to read the value from.</param>
        /// <param name="start">The position in the buffer of interest.</param>
        /// <returns>The value.</returns>
        private static int UnmarshalInt(byte[] data, int start)
        {
            return (data[start]) + (data[start + 1] << 8) + (data[start + 2] << 16) + (data[start + 3] << 24);
        }

        /// <summary>
        /// Reads 8 bytes least significant first, building the value from the top byte down.
        /// Example: 01 00 00 00 00 00 00 00 gives 1.
        /// </summary>
        private static long UnmarshalInt64(byte[] data, int start)
        {
            long retVal = 0;
            start += 7;
            for (var i = 0; i < 8; i++)
            {
                retVal <<= 8;
                retVal += data[start];
                start--;
            }
            return retVal;
        }
        private static long _lastMessageId = 0;
        /// <summary>
        /// This checks the uncompressed data for messages from the server.  We should have
        /// sent the request to the server, and now the response has come back.
        /// 
        /// This should be called after every decompress action, or every time we receive
        /// new raw data from the server.  When we have enough data we do the callback.
        /// </summary>
        private void CheckForCompressedMessage()
        {
            int bytesUsed = 0;
            // Each response has a 12 byte header: an 8 byte id and a 4 byte body length, both
            // little endian, followed by the body.
            while (_decompressor.next_out_index - bytesUsed >= 12)
            {
                long messageId = UnmarshalInt64(_decompressor.next_out, bytesUsed);
                // body size is the size of actual data, not counting the message ID or size field.
                int bodySize = UnmarshalInt(_decompressor.next_out, bytesUsed + 8);
                // A negative length, or a length that would overflow when 12 is added, is treated
                // as corrupt data.
                if (bodySize < 0 || bodySize > int.MaxValue - 12)
                {
                    _badMessageSize = true;
                    break;
                }
                int entireMessageSize = bodySize + 12;
                // If this is not true then the remaining data is the body of a message we don't yet have.
                if (_decompressor.next_out_index - bytesUsed < entireMessageSize)
                    break;
                // Copy just the body of the message out
                byte[] body = new byte[bodySize];
                Array.Copy(_decompressor.next_out, bytesUsed + 12, body, 0, bodySize);
                // Tell the user the response is here.
                SendGoodResponse(messageId, body);
                bytesUsed += entireMessageSize;
            }
            // Moves the unused tail of the buffer to the front, and gives the space from the
            // handled messages back to avail_out.
            if (bytesUsed > 0)
            {
                Array.Copy(_decompressor.next_out, bytesUsed, _decompressor.next_out, 0, _decompressor.next_out_index - bytesUsed);
                _decompressor.next_out_index -= bytesUsed;
                _decompressor.avail_out += bytesUsed;
            }
        }

        /// <summary>
        /// Reports failure to the caller by passing a null body.  Streaming requests get no
        /// preview.
        /// </summary>
        void SendErrorResponse(object clientId, Response callback, bool streaming)
        {
            var miscCallbacks = _miscCallbacks;
            if (miscCallbacks != null && !streaming)
            {
                try
                {
                    miscCallbacks.OnMessagePreview(PreviewArgs.Empty);
                }
                catch
                {
                }
            }
            if (null != callback)
            {
                try
                {
                    callback(null, clientId);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// When one of the servers behind our connection goes down, the server uses a special message
        /// to close our open requests.  The closed requests are explicitly named in the message.
        /// 
        /// The list of command names are things like "get_market_snapshot".  What we'll get back is a
        /// string like this.
        /// 0
        /// 2999
        /// $ G:Technical_feed:1
        /// get_market_snapshot
        /// 
        /// Line 1 = Id of the first message we're sending the failure message for.  Inclusive.
        /// Line 2 = Id of the last message we're sending the failure message for.  Inclusive.
        /// Line 3 = Another way of saying which connection has gone down.
        /// Line 4.. = List of command names.  Searching is case sensative.  Last line always seems to be empty.
        /// This says that all get_market_snapshot messages with ids from 0 through 2999 are bad.
        /// </summary>
        /// <param name="body">One way of saying which connection has gone down and which messages we're listing as disconnected.</param>
        void OneServerDisconnected(byte[] body)
        {
            // Splits on LF only.  A CR at the end of a line would stay part of the text, so the
            // ids would fail to parse and the message would be ignored.
            string[] lines = BytesToStr(body).Split(NEWLINE_ONLY);
            if (lines.Length < 2)
                return;
            long firstId;
            if (!long.TryParse(lines[0], out firstId))
                return;
            long lastId;
            if (!long.TryParse(lines[1], out lastId))
                return;
            var commandNames = new HashSet<string>();
            for (int i = 2; i < lines.Length; i++)
            {
                string line = lines[i];
                if ("" == line)
                    continue;
                commandNames.Add(line);
            }

            var idsToRemove = new SortedDictionary<long, OutstandingRequest>();
            lock (_lock)
            {
                if (null == _outstandingRequests)
                    return;
                foreach (var entry in _outstandingRequests)
                {
                    byte[] commandNameBytes;
                    // A request is removed only when its id is in the inclusive range and its
                    // "command" field exactly matches one of the listed names.
                    if ((firstId <= entry.Key) && (entry.Key <= lastId)
                        && entry.Value.originalRequest.TryGetValue("command", out commandNameBytes)
                        && commandNames.Contains(BytesToStr(commandNameBytes)))
                    {
                        idsToRemove[entry.Key] = entry.Value;
                    }
                }
                foreach (var entry in idsToRemove)
                {
                    _outstandingRequests.Remove(entry.Key);
                }
            }
            var sb = new StringBuilder();
            sb.Append(DateTime.Now.ToShortTimeString());
            sb.Append(" One server disconnected.  First id = ");
            sb.Append(firstId);
            sb.Append(", last id = ");
            sb.Append(lastId);
            sb.Append(", found ");
            sb.Append(idsToRemove.Count);
            sb.Append(" messages, commands = (");
            bool first = true;
            foreach (var commandName in commandNames)
            {
                if (first)
                    first = false;
                else
                    sb.Append(", ");
                sb.Append(commandName);
            }
            sb.Append(").");
            foreach (var entry in idsToRemove)
            {
                SendErrorResponse(entry.Value.clientId, entry.Value.callback, entry.Value.streaming);
            }
        }

        /// <summary>
        /// We have received a response from the server.  This tries to handle it.
        /// 
        /// <para>
        /// If this fails via an exception the client callback may disappear silently.
        /// </para>
        /// </summary>
        /// <param name="msgId">What the original request said we should expect.</param>
        /// <param name="body">The remote host data sent to us.</param>
        void SendGoodResponse(long msgId, byte[] body)
        {
            // An id of -1 is the server's notice that part of it has gone down, not a reply to a
            // request.
            if (-1 == msgId)
            {
                OneServerDisconnected(body);
                return;
            }
            OutstandingRequest request = null;
            lock (_lock)
            {
                if (null == _outstandingRequests)
                    return;
                _outstandingRequests.TryGetValue(msgId, out request);
                if (null == request)
                    return;
                // Streaming requests stay registered and receive every later reply with the same
                // id.
                if (!request.streaming)
                    _outstandingRequests.Remove(msgId);
            }
            if (request.callback != null)
            {
                var miscCallbacks = _miscCallbacks;
                if (miscCallbacks != null)
                {
                    try
                    {
                        PreviewArgs args;
                        args.body = body;
                        args.originalTimestamp = request.timestamp;
                        args.originalRequest = request.originalRequest;
                        miscCallbacks.OnMessagePreview(args);
                        if ((body == null) && (_warningCounter < MAX_WARNINGS_TO_LOG))
                        {
                            TILogger.Warning(String.Format("MessageId:{0}, Null Body", msgId), "");
                            _warningCounter++;
                        }
                    }
                    catch
                    {
                    }
                }
                try
                {
                    request.callback(body, request.clientId);
                }
                catch
                {
                }
            }
        }
        void ConnectionCallbacks.OnAutoRetry(IConnection source, string msg)
        {
            var miscCallbacks = _miscCallbacks;
            if (miscCallbacks != null)
            {
                try
                {
                    miscCallbacks.OnAutoRetry(msg);
                }
                catch
                {
                }
            }
        }

        public TalkWithServer(IConnectionFactory connectionFactory, IListener miscCallbacks)
        {
            _sessionId++;
            // The decompressor serves as the lock object only because it is created with the
            // object and never replaced.
            _lock = _decompressor; //Anything would be OK.
            // 5 is the deflate compression level.
            _compressor.deflateInit(5);
            _decompressor.inflateInit();
            _miscCallbacks = miscCallbacks;
            _connection = connectionFactory.CreateConnection(this);
            TIUserSession.ConnectionType = _connection.GetType().Name; //Records which kind of connection we use.
        }

        public void Connect()
        {
            _connection.Connect();
            // This text is sent without compression, before any compressed data.  It asks the
            // server for zlib64 output and tells it our input is plain zlib.
            SendBytes(Encoding.ASCII.GetBytes("command=set_output&mode=zlib64\r\ncommand=set_input&mode=zlib\r\n"));
        }

        /// <summary>
        /// A message needs at least one field besides message_id.  Otherwise it is rejected.
        /// </summary>
        static bool ValidMessage(Dictionary<string, byte[]> message)
        {
            foreach (var entry in message)
            {
                if (!string.IsNullOrEmpty (entry.Key) && (entry.Key != "message_id"))
                    return true;
            }
            return false;
        }

        public Status GetStatus()
        {
            return _status;
        }

        void CancelMessage(long messageId)
        {
            lock (_lock)
            {
                _outstandingRequests?.Remove(messageId);
            }
        }

        public void SendMessage(Dictionary<String, byte[]> message, Response response = null, bool streaming = false, object clientId = null, CancelToken cancelToken = null)
        {
            lock (_lock)
            {
                // Everything from here to the flush runs under the lock.  This keeps one message's
                // fields together in the compressed stream.
                if (null != _outstandingRequests && _status != Status.scsDisconnected && ValidMessage(message))
                {
                    long id = 0;
                    if (response != null)
                    {
                        OutstandingRequest outstandingRequest = new OutstandingRequest();
                        outstandingRequest.callback = response;
                        outstandingRequest.streaming = streaming;
                        outstandingRequest.clientId = clientId;
                        outstandingRequest.originalRequest = message;
                        // Ids are shared by all instances and start at 1.  Id 0 means no reply is
                        // expected, so no message_id field is sent.
                        id = ++_lastMessageId;
                        _outstandingRequests.Add(id, outstandingRequest);
                        if (null != cancelToken)
                        {
                            Thread.MemoryBarrier();
                            cancelToken.Attach(this, id);
                            // If the token was already cancelled, Attach has removed the request,
                            // so nothing is sent.
                            if (cancelToken.IsCanceled)
                                return;
                        }
                    }
                    if (id != 0)
                    {
                        CompressAndSendWithSize("message_id");
                        CompressAndSendWithSize(System.Convert.ToString(id));
                    }
                    foreach (var entry in message)
                    {
                        if (!string.IsNullOrEmpty(entry.Key) && (entry.Key != "message_id"))
                        {
                            CompressAndSendWithSize(entry.Key);
                            CompressAndSendWithSize(entry.Value);
                        }
                    }
                    // end of arguments, start on body.
                    CompressAndSendInteger(0);
                    FlushCompressionBufferSoon();
                    return;
                }
            }
            // A rejected message or a closed connection still calls back with null, so the caller
            // always gets an answer.
            SendErrorResponse(clientId, response, streaming);
        }

        public void Disconnect()
        {
            // The listener is cleared first, so a disconnect we ask for does not raise
            // OnDisconnected.
            _miscCallbacks = null;
            ConnectionDown();
            _connection.Disconnect();
        }
        ~TalkWithServer()
        {
            Disconnect();
        }
        public void OnConnected(IConnection connection)
        {
            lock (_lock)
            {
                // A Disconnect that came first stays final.
                if (Status.scsDisconnected != _status)
                    _status = Status.scsConnected;
            }
        }
        public void OnError(Exception ex)
        {
            if (_errorCounter < MAX_ERRORS_TO_LOG)
            {
                TILogger.Error(ex.Message, ex, "");
                _errorCounter++;
            }
        }
        private class OutstandingRequest
        {
            /// <summary>
            /// How we tell the rest of the program when this message has completed.
            /// </summary>

            public Response callback;
            /// <summary>
            /// Is this a one-time message, or can we expect to receive more messages of this type in the future?
            /// </summary>

            public bool streaming;
            /// <summary>
            /// This value is given to us in the request message.  We don't touch it.  We save
            /// it here and in the response we give it back to the client so the client might
            /// do some work to match the new response up to the old request.
            /// </summary>

            public object clientId;
            /// <summary>
            /// Relevant info from the request message.  We include this when we call back with
            /// the response, via a <see cref="PreviewArgs"/> structure.
            /// 
            /// Some clients will need a little more of the original request than the above
            /// <c>clientId</c> so we return it.  Normally the clients care about the command name.
            /// </summary>
            public Dictionary<string, byte[]> originalRequest;


            /// <summary>
            /// The time when we created this object.  We give this back to the client in the
            /// <see cref="PreviewArgs"/> structure.
            /// </summary>
            public readonly DateTime timestamp = DateTime.Now;
        }
    }

}
