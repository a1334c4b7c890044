using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CyleNia.ServerConnection;
using StandIn;
using Xunit;

// The tests share static settings (SOCKS, HTTP timeout), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyleNia.ServerConnection.Tests
{
    /// <summary>
    /// The stand-in server, started once in this process on free loopback ports, and the helpers
    /// that drive TalkWithServer against it.
    /// </summary>
    static class Harness
    {
        public static readonly TimeSpan PATIENCE = TimeSpan.FromSeconds(20);
        public static readonly int TcpPort = FreePort();
        public static readonly int HttpPort = FreePort();
        public static string ReadUrl => "http://127.0.0.1:" + HttpPort + "/Read.php";
        public static string WebSocketUrl => "ws://127.0.0.1:" + HttpPort + "/ws";

        static Harness()
        {
            new StandInServer().Start(TcpPort, HttpPort);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static TalkWithServer Connect(IConnectionFactory factory, Listener listener = null)
        {
            var talkWithServer = new TalkWithServer(factory, listener ?? new Listener());
            talkWithServer.Connect();
            return talkWithServer;
        }

        public static TalkWithServer ConnectTcp(Listener listener = null)
        {
            return Connect(new TcpIpConnectionFactory("127.0.0.1", TcpPort), listener);
        }

        /// <summary>
        /// Sends the pairs and gives the first reply's body as text (null for a null body) with
        /// the client id that came back.
        /// </summary>
        public static Task<(string body, object clientId)> Ask(TalkWithServer talkWithServer, object clientId, params object[] pairs)
        {
            var reply = new TaskCompletionSource<(string, object)>(TaskCreationOptions.RunContinuationsAsynchronously);
            talkWithServer.SendMessage(TalkWithServer.CreateMessage(pairs),
                (body, id) => reply.TrySetResult((body == null ? null : TalkWithServer.BytesToStr(body), id)), clientId: clientId);
            return reply.Task;
        }

        public static T Wait<T>(Task<T> task)
        {
            Assert.True(task.Wait(PATIENCE), "no answer came");
            return task.Result;
        }
    }

    class Listener : TalkWithServer.IListener
    {
        public readonly ManualResetEventSlim Disconnected = new ManualResetEventSlim();
        public int AutoRetries;
        public readonly ConcurrentQueue<TalkWithServer.PreviewArgs> Previews = new ConcurrentQueue<TalkWithServer.PreviewArgs>();

        public void OnDisconnected(string errorMessage)
        {
            Disconnected.Set();
        }

        public void OnAutoRetry(string errorMessage)
        {
            Interlocked.Increment(ref AutoRetries);
        }

        public void OnMessagePreview(TalkWithServer.PreviewArgs args)
        {
            Previews.Enqueue(args);
        }
    }
}
