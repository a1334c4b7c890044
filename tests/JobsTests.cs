/*
 * Exercises TalkWithServer beyond a single request and reply: streaming replies, cancel tokens,
 * outage notices, the server or the caller ending the session, refused connects, reply previews,
 * rejected messages and HTTP write retries. Each test opens its own session through the shared
 * Harness helpers. Ask returns a task of body and client id that Wait blocks on. The command names
 * sent to the test server, such as slow, close, server_down or fail_writes, choose how it answers.
 * Tests that change static settings, such as the SOCKS proxy, HttpConnection.Timeout or the Trace
 * listeners, put them back before returning.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CyleNia.ServerConnection;
using Xunit;
using static CyleNia.ServerConnection.Tests.Harness;

namespace CyleNia.ServerConnection.Tests
{
    /// <summary>
    /// TalkWithServer's jobs beyond a plain request and reply, against the stand-in.
    /// </summary>
    public class JobsTests
    {
        [Fact]
        public void StreamingRequestGetsEveryReplyThenNullWhenTheConnectionGoes()
        {
            TalkWithServer talkWithServer = ConnectTcp();
            var bodies = new BlockingCollection<string>();
            // streaming: true lets one request receive many replies. The callback turns a null
            // body into a null entry, so the test can see the end that the lost connection brings.
            talkWithServer.SendMessage(TalkWithServer.CreateMessage("command", "ticks", "repeat", 3),
                (body, clientId) => bodies.Add(body == null ? null : TalkWithServer.BytesToStr(body)), streaming: true);
            // repeat=3 asks for three replies, each echoing the request with reply numbered 1, 2
            // and 3 in that order.
            for (int i = 1; i <= 3; i++)
            {
                Assert.True(bodies.TryTake(out string body, PATIENCE));
                Assert.Equal("command=ticks\nrepeat=3\nreply=" + i + "\n", body);
            }
            // Asking the server to close ends the session, and that must hand the still-open
            // streaming request its final null.
            talkWithServer.SendMessage(TalkWithServer.CreateMessage("command", "close"));
            Assert.True(bodies.TryTake(out string last, PATIENCE));
            Assert.Null(last);
        }

        [Fact]
        public void CancelledRequestsAreNeverAnswered()
        {
            TalkWithServer talkWithServer = ConnectTcp();
            int calls = 0;
            // A token cancelled before the send means the close request must never go out.
            var before = new TalkWithServer.CancelToken();
            before.Cancel();
            // Were it sent, this would close the session and the last request would get null.
            talkWithServer.SendMessage(TalkWithServer.CreateMessage("command", "close"),
                (body, clientId) => Interlocked.Increment(ref calls), cancelToken: before);
            // This token is cancelled only after its request has been sent, while the server is
            // still holding the 300 ms reply, so that reply must be dropped on arrival.
            var after = new TalkWithServer.CancelToken();
            talkWithServer.SendMessage(TalkWithServer.CreateMessage("command", "slow", "delay", 300),
                (body, clientId) => Interlocked.Increment(ref calls), cancelToken: after);
            after.Cancel();
            // The 600 ms request outlasts the 300 ms one, so by the time it answers, the cancelled
            // reply has had time to come back and be ignored.
            Assert.Equal("command=later\ndelay=600\n", Wait(Ask(talkWithServer, null, "command", "later", "delay", 600)).body);
            // Neither callback ran: the first request was never sent, and the second one's reply
            // was discarded.
            Assert.Equal(0, calls);
            talkWithServer.Disconnect();
        }

        [Fact]
        public void OutageNoticeFailsOnlyTheNamedCommand()
        {
            TalkWithServer talkWithServer = ConnectTcp();
            // Both requests wait 500 ms at the server, so they are still pending when the outage
            // notice arrives.
            var quotes = Ask(talkWithServer, null, "command", "quotes", "delay", 500);
            var news = Ask(talkWithServer, null, "command", "news", "delay", 500);
            // server_down names quotes as the failing command, so only pending requests for quotes
            // may be failed.
            Wait(Ask(talkWithServer, null, "command", "server_down", "commands", "quotes"));
            // Once the notice's own reply is back, quotes has already been completed with a null
            // body, while news still gets its real reply afterwards.
            Assert.True(quotes.IsCompleted);
            Assert.Null(quotes.Result.body);
            Assert.Equal("command=news\ndelay=500\n", Wait(news).body);
            talkWithServer.Disconnect();
        }

        [Fact]
        public void ServerClosingTheConnectionFailsEveryRequest()
        {
            var listener = new Listener();
            TalkWithServer talkWithServer = ConnectTcp(listener);
            // Both requests wait a second at the server, so they are still pending when the close
            // arrives.
            var first = Ask(talkWithServer, null, "command", "slow", "delay", 1000);
            var second = Ask(talkWithServer, null, "command", "slower", "delay", 1000);
            talkWithServer.SendMessage(TalkWithServer.CreateMessage("command", "close"));
            // The server ended the session, so the listener's Disconnected signal must be set.
            Assert.True(listener.Disconnected.Wait(PATIENCE));
            Assert.Null(Wait(first).body);
            Assert.Null(Wait(second).body);
            Assert.Equal(TalkWithServer.Status.scsDisconnected, talkWithServer.GetStatus());
            // After a disconnect, a new request completes at once with a null body instead of
            // waiting.
            var late = Ask(talkWithServer, null, "command", "late");
            Assert.True(late.IsCompleted);
            Assert.Null(late.Result.body);

            // A reset instead of a close goes the same way.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var resetListener = new Listener();
            talkWithServer = Connect(new TcpIpConnectionFactory("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port), resetListener);
            var reset = Ask(talkWithServer, null, "command", "reset");
            using (Socket peer = server.AcceptSocket())
                peer.LingerState = new LingerOption(true, 0);
            server.Stop();
            Assert.True(resetListener.Disconnected.Wait(PATIENCE));
            Assert.Null(Wait(reset).body);
        }

        [Fact]
        public void CallersDisconnectFailsRequestsWithoutOnDisconnected()
        {
            var listener = new Listener();
            // The caller's own Disconnect must fail the pending request with null but, unlike a
            // server close, must leave Disconnected unset.
            TalkWithServer talkWithServer = ConnectTcp(listener);
            var pending = Ask(talkWithServer, null, "command", "slow", "delay", 1000);
            talkWithServer.Disconnect();
            Assert.Null(Wait(pending).body);
            Assert.False(listener.Disconnected.IsSet);

            // A disconnect while a SOCKS4 proxy holds the connect back stays a disconnect.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            // A plain listener plays the SOCKS4 proxy, so the test decides when the handshake
            // reply goes back.
            proxy.Start();
            // These proxy settings are static and used by every later TcpIpConnection, which is
            // why the finally block clears them and sets version 5 again.
            TcpIpConnection.SocksAddress = "127.0.0.1";
            TcpIpConnection.SocksPort = ((IPEndPoint)proxy.LocalEndpoint).Port.ToString();
            TcpIpConnection.SetSocksVersion("4");
            try
            {
                talkWithServer = ConnectTcp();
                using (Socket client = proxy.AcceptSocket())
                {
                    client.ReceiveTimeout = (int)PATIENCE.TotalMilliseconds;
                    // The connect request is read, then the caller disconnects while the proxy's
                    // reply is still unsent.
                    client.Receive(new byte[64]);
                    talkWithServer.Disconnect();
                    // The reply comes only after Disconnect. A Receive that returns 0 shows the
                    // client closed its end instead of carrying on with the session.
                    client.Send(new byte[] { 0, 90, 0, 0, 0, 0, 0, 0 });
                    Assert.Equal(0, client.Receive(new byte[64]));
                }
                Assert.Equal(TalkWithServer.Status.scsDisconnected, talkWithServer.GetStatus());
            }
            finally
            {
                TcpIpConnection.SocksAddress = null;
                TcpIpConnection.SocksPort = null;
                TcpIpConnection.SetSocksVersion("5");
                proxy.Stop();
            }
        }

        [Fact]
        public void RefusedConnectionIsLoggedThenReportedAsDisconnected()
        {
            var log = new StringWriter();
            // Trace output goes to a StringWriter so the refusal message can be checked, and the
            // listener is removed in finally because Trace.Listeners is process-wide.
            var trace = new TextWriterTraceListener(log);
            Trace.Listeners.Add(trace);
            try
            {
                var listener = new Listener();
                TalkWithServer talkWithServer = Connect(new TcpIpConnectionFactory("127.0.0.1", FreePort()), listener);
                var pending = Ask(talkWithServer, null, "command", "nowhere");
                Assert.True(listener.Disconnected.Wait(PATIENCE));
                Assert.Null(Wait(pending).body);
                Assert.Contains("Error: Connection refused", log.ToString());
            }
            finally
            {
                Trace.Listeners.Remove(trace);
            }
        }

        [Fact]
        public void PreviewShowsEachReplyWithItsRequest()
        {
            var listener = new Listener();
            TalkWithServer talkWithServer = ConnectTcp(listener);
            // start is taken before the send, so the preview's original timestamp must lie between
            // it and the moment of the check.
            DateTime start = DateTime.Now;
            var request = TalkWithServer.CreateMessage("command", "peek");
            var replied = new ManualResetEventSlim();
            talkWithServer.SendMessage(request, (body, clientId) => replied.Set());
            Assert.True(replied.Wait(PATIENCE));
            // The preview carries the reply body together with the very same request object, which
            // Assert.Same checks by reference.
            Assert.True(listener.Previews.TryDequeue(out TalkWithServer.PreviewArgs preview));
            Assert.Equal("command=peek\n", TalkWithServer.BytesToStr(preview.body));
            Assert.Same(request, preview.originalRequest);
            Assert.InRange(preview.originalTimestamp, start, DateTime.Now);
            talkWithServer.Disconnect();
        }

        [Fact]
        public void RejectedMessageGetsNullAtOnceWithAnEmptyPreview()
        {
            var listener = new Listener();
            TalkWithServer talkWithServer = ConnectTcp(listener);
            // An empty message and one holding only message_id are both refused. Each task is
            // already complete with a null body, and each one queues an Empty preview.
            foreach (var rejected in new[] { Ask(talkWithServer, null), Ask(talkWithServer, null, "message_id", "7") })
            {
                Assert.True(rejected.IsCompleted);
                Assert.Null(rejected.Result.body);
                Assert.True(listener.Previews.TryDequeue(out TalkWithServer.PreviewArgs preview));
                Assert.Equal(TalkWithServer.PreviewArgs.Empty, preview);
            }
            talkWithServer.Disconnect();
        }

        [Fact]
        public void HttpWritesAreRetriedTwiceThenTheConnectionGoes()
        {
            var listener = new Listener();
            TalkWithServer talkWithServer = Connect(new HttpConnectionFactory(ReadUrl), listener);
            // After fail_writes 2, the next request still succeeds, and the listener counts
            // exactly two automatic retries.
            Wait(Ask(talkWithServer, null, "fail_writes", 2));
            Assert.Equal("command=after\n", Wait(Ask(talkWithServer, null, "command", "after")).body);
            Assert.Equal(2, listener.AutoRetries);
            // Three failing writes are one more than the retries allow, so the connection drops
            // and the pending request gets null.
            Wait(Ask(talkWithServer, null, "fail_writes", 3));
            var lost = Ask(talkWithServer, null, "command", "lost");
            Assert.True(listener.Disconnected.Wait(PATIENCE));
            Assert.Null(Wait(lost).body);

            // Setting values map as follows: zero or below reads back 6000, 1 to 499 reads back
            // 500, and 500 or more is kept. For example, -5 gives 6000 and 499 gives 500.
            foreach (var (set, expected) in new[] { (0, 6000), (-5, 6000), (1, 500), (499, 500), (500, 500), (7000, 7000) })
            {
                HttpConnection.Timeout = set;
                Assert.Equal(expected, HttpConnection.Timeout);
            }
            // Timeout is static, so setting 0 puts back the 6000 value for later tests.
            HttpConnection.Timeout = 0;
        }
    }
}
