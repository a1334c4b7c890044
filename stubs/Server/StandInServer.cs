// The stand-in for the server that the library talks to, which can't be had here: it speaks the
// library's protocol over TCP, HTTP and WebSocket on 127.0.0.1 and computes every reply
// from the request it got.  Tests start it in-process; Program.cs starts it from the command line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StandIn
{
    public class StandInServer
    {
        TcpListener _tcp;
        HttpListener _http;
        int _httpPort;
        int _lastSessionId;
        readonly ConcurrentDictionary<string, Session> _httpSessions = new ConcurrentDictionary<string, Session>();

        public void Start(int tcpPort, int httpPort)
        {
            _httpPort = httpPort;
            _tcp = new TcpListener(IPAddress.Loopback, tcpPort);
            _tcp.Start();
            _http = new HttpListener();
            _http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
            _http.Start();
            Task.Run(AcceptTcp);
            Task.Run(AcceptHttp);
        }

        async Task AcceptTcp()
        {
            while (true)
            {
                Socket socket = await _tcp.AcceptSocketAsync();
                var stream = new NetworkStream(socket, true);
                var session = new Session(stream, bytes => socket.Send(bytes), () =>
                {
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                });
                _ = Task.Run(session.Run);
            }
        }

        async Task AcceptHttp()
        {
            while (true)
            {
                HttpListenerContext context = await _http.GetContextAsync();
                _ = Task.Run(() => HandleHttp(context));
            }
        }

        async Task HandleHttp(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (path == "/Read.php")
                    StartReadSession(context.Response);
                else if (path == "/Write.php")
                    Write(context);
                else if (path == "/ws" && context.Request.IsWebSocketRequest)
                    await StartWebSocketSession(context);
                else
                    Answer(context.Response, 404);
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
        }

        static void Answer(HttpListenerResponse response, int status)
        {
            response.StatusCode = status;
            response.Close();
        }

        void StartReadSession(HttpListenerResponse response)
        {
            string id = Interlocked.Increment(ref _lastSessionId).ToString();
            var input = new AnonymousPipeServerStream(PipeDirection.Out);
            Stream output = response.OutputStream;
            response.SendChunked = true;
            var session = new Session(new AnonymousPipeClientStream(PipeDirection.In, input.ClientSafePipeHandle), bytes =>
            {
                output.Write(bytes);
                output.Flush();
            }, () =>
            {
                input.Dispose();
                response.Close();
            });
            session.HttpInput = input;
            _httpSessions[id] = session;
            session.Send(Encoding.ASCII.GetBytes("stand-in\r\nhttp://127.0.0.1:" + _httpPort + "/Write.php?session=" + id + "\r\n"));
            session.Run();
            _httpSessions.TryRemove(id, out _);
        }

        /// <summary>
        /// A POST of "sequence=N&amp;body=P64".  A retried sequence that was taken already is answered
        /// 200 and not taken again.
        /// </summary>
        void Write(HttpListenerContext context)
        {
            Session session;
            if (!_httpSessions.TryGetValue(context.Request.QueryString["session"] ?? "", out session))
            {
                Answer(context.Response, 404);
                return;
            }
            string form = new StreamReader(context.Request.InputStream).ReadToEnd();
            var fields = form.Split('&').Select(pair => pair.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
            lock (session)
            {
                if (session.FailWrites > 0)
                {
                    session.FailWrites--;
                    Answer(context.Response, 503);
                    return;
                }
                if (int.Parse(fields["sequence"]) == session.NextSequence)
                {
                    session.NextSequence++;
                    session.HttpInput.Write(P64Decode(fields["body"]));
                }
            }
            Answer(context.Response, 200);
        }

        const string P64_ALPHABET = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_-";

        /// <summary>
        /// 4 characters give 3 bytes as in Base64; a final partial character holds the leftover
        /// bits at its top.
        /// </summary>
        static byte[] P64Decode(string text)
        {
            var bytes = new List<byte>();
            int bits = 0, bitCount = 0;
            foreach (char c in text)
            {
                bits = (bits << 6) | P64_ALPHABET.IndexOf(c);
                bitCount += 6;
                if (bitCount >= 8)
                {
                    bitCount -= 8;
                    bytes.Add((byte)(bits >> bitCount));
                    bits &= (1 << bitCount) - 1;
                }
            }
            return bytes.ToArray();
        }

        async Task StartWebSocketSession(HttpListenerContext context)
        {
            WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var input = new AnonymousPipeServerStream(PipeDirection.Out);
            var session = new Session(new AnonymousPipeClientStream(PipeDirection.In, input.ClientSafePipeHandle),
                bytes => socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, CancellationToken.None).Wait(),
                () =>
                {
                    input.Dispose();
                    socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
                });
            Task run = Task.Run(session.Run);
            try
            {
                var buffer = new byte[8192];
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    input.Write(buffer, 0, result.Count);
                }
            }
            catch (Exception)
            {
            }
            session.Close();
            await run;
        }
    }

    /// <summary>
    /// One client's session: plain text lines, then a zlib stream of requests.  Replies go out as
    /// one zlib stream, sync-flushed after each.
    /// </summary>
    class Session
    {
        readonly Stream _input;
        readonly Action<byte[]> _send;
        readonly Action _close;
        readonly MemoryStream _compressed = new MemoryStream();
        readonly ZLibStream _compressor;
        bool _closed;
        public int FailWrites;
        public int NextSequence;
        public Stream HttpInput;

        public Session(Stream input, Action<byte[]> send, Action close)
        {
            _input = input;
            _send = send;
            _close = close;
            _compressor = new ZLibStream(_compressed, CompressionLevel.Optimal);
        }

        public void Run()
        {
            try
            {
                // The plain text ends with the line that switches the input to zlib.
                var line = new StringBuilder();
                while (true)
                {
                    int b = _input.ReadByte();
                    if (b < 0)
                        throw new EndOfStreamException();
                    if (b != '\n')
                        line.Append((char)b);
                    else if (line.ToString() == "command=set_input&mode=zlib\r")
                        break;
                    else
                        line.Clear();
                }
                using var requests = new ZLibStream(_input, CompressionMode.Decompress);
                while (true)
                    Handle(ReadRequest(requests));
            }
            catch (Exception)
            {
                // The input ended, or it was not the protocol: either way the session is over.
            }
            Close();
        }

        static List<KeyValuePair<string, byte[]>> ReadRequest(Stream requests)
        {
            var fields = new List<KeyValuePair<string, byte[]>>();
            while (true)
            {
                byte[] key = ReadField(requests);
                if (key.Length == 0)
                    return fields;
                fields.Add(new KeyValuePair<string, byte[]>(Encoding.UTF8.GetString(key), ReadField(requests)));
            }
        }

        static byte[] ReadField(Stream requests)
        {
            byte[] length = new byte[4];
            requests.ReadExactly(length);
            byte[] field = new byte[BitConverter.ToInt32(length)];
            requests.ReadExactly(field);
            return field;
        }

        void Handle(List<KeyValuePair<string, byte[]>> fields)
        {
            string Field(string key) =>
                fields.Where(f => f.Key == key).Select(f => Encoding.UTF8.GetString(f.Value)).LastOrDefault();
            if (Field("command") == "close")
            {
                Close();
                return;
            }
            if (Field("fail_writes") != null)
                lock (this)
                    FailWrites = int.Parse(Field("fail_writes"));
            string id = Field("message_id");
            if (id == null)
                return;
            long messageId = long.Parse(id);
            var body = new StringBuilder();
            foreach (var field in fields.Where(f => f.Key != "message_id"))
                body.Append(field.Key + "=" + Encoding.UTF8.GetString(field.Value) + "\n");
            if (Field("command") == "server_down")
            {
                string names = string.Concat((Field("commands") ?? "").Split(',').Select(name => name + "\n"));
                Reply(-1, "1\n" + id + "\nstand-in\n" + names);
            }
            int repeat = int.Parse(Field("repeat") ?? "0");
            var replies = repeat > 0
                ? Enumerable.Range(1, repeat).Select(i => body + "reply=" + i + "\n").ToList()
                : new List<string> { body.ToString() };
            int delay = int.Parse(Field("delay") ?? "0");
            if (delay > 0)
                Task.Delay(delay).ContinueWith(_ => replies.ForEach(reply => Reply(messageId, reply)));
            else
                replies.ForEach(reply => Reply(messageId, reply));
        }

        void Reply(long messageId, string body)
        {
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
            lock (_compressed)
            {
                if (_closed)
                    return;
                _compressor.Write(BitConverter.GetBytes(messageId));
                _compressor.Write(BitConverter.GetBytes(bodyBytes.Length));
                _compressor.Write(bodyBytes);
                _compressor.Flush();
                Send(_compressed.ToArray());
                _compressed.SetLength(0);
            }
        }

        /// <summary>
        /// Bytes as they are, outside the zlib stream.  A failed send ends the session.
        /// </summary>
        public void Send(byte[] bytes)
        {
            try
            {
                _send(bytes);
            }
            catch (Exception)
            {
                Close();
            }
        }

        public void Close()
        {
            lock (_compressed)
            {
                if (_closed)
                    return;
                _closed = true;
            }
            try
            {
                _close();
            }
            catch (Exception)
            {
            }
        }
    }
}
