/*
 * Sends requests over TCP, HTTP and WebSocket, each through the connection its factory builds, and
 * over TCP through a SOCKS5 proxy process started for the test. Bodies are checked against the
 * expected echo. For TCP the client id passed with each request is checked too, so replies that
 * arrive out of order must still reach their own callbacks. The HTTP test sizes its requests so
 * the encoded text spans two POSTs and ends on each remainder length. The proxy test writes a
 * temporary config, waits until the port accepts connections, and points the static SOCKS settings
 * at it. It then clears those settings and checks the proxy's log for the connect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using CyleNia.ServerConnection;
using Xunit;
using static CyleNia.ServerConnection.Tests.Harness;

namespace CyleNia.ServerConnection.Tests
{
    /// <summary>
    /// Request and reply over each transport, through the connection that the factory makes.
    /// </summary>
    public class TransportTests
    {
        [Fact]
        public void TcpRepliesGoToTheirOwnCallbacksAndClientIds()
        {
            TalkWithServer talkWithServer = ConnectTcp();
            // The slow request goes first but answers after 300 ms, so the fast reply returns
            // first and must still reach its own callback with client id second.
            var first = Ask(talkWithServer, "first", "command", "slow", "delay", 300);
            var second = Ask(talkWithServer, "second", "command", "fast");
            Assert.Equal(("command=fast\n", (object)"second"), Wait(second));
            Assert.Equal(("command=slow\ndelay=300\n", (object)"first"), Wait(first));
            talkWithServer.Disconnect();
        }

        [Fact]
        public void HttpCarriesALongRequestAndEveryFinalP64Remainder()
        {
            TalkWithServer talkWithServer = Connect(new HttpConnectionFactory(ReadUrl));
            // A fixed seed makes the random bytes, and so the compressed request sizes, the same
            // on every run.
            var random = new Random(7);
            var bytes = new byte[9000];
            random.NextBytes(bytes);
            // Over 6000 bytes after compression, so it spans two POSTs.
            string big = Convert.ToBase64String(bytes);
            Assert.Equal("big=" + big + "\n", Wait(Ask(talkWithServer, null, "big", big)).body);
            // One request at a time, of new text.  With the long one's second POST, the POSTs leave
            // 0, 1 and 2 bytes for the final P64 character.
            for (int length = 30; length <= 35; length++)
            {
                random.NextBytes(bytes);
                string value = Convert.ToBase64String(bytes, 0, length);
                Assert.Equal("v=" + value + "\n", Wait(Ask(talkWithServer, null, "v", value)).body);
            }
            talkWithServer.Disconnect();
        }

        [Fact]
        public void WebSocketRequestGetsItsReply()
        {
            TalkWithServer talkWithServer = Connect(new WebSocketConnectionFactory(WebSocketUrl));
            Assert.Equal("command=echo\nn=1\n", Wait(Ask(talkWithServer, null, "command", "echo", "n", 1)).body);
            talkWithServer.Disconnect();
        }

        [Fact]
        public void Socks5ProxyCarriesTheSession()
        {
            int proxyPort = FreePort();
            string config = Path.GetTempFileName();
            File.WriteAllText(config, "logoutput: stderr\ninternal: 127.0.0.1 port = " + proxyPort +
                "\nexternal: 127.0.0.1\nsocksmethod: none\nclientmethod: none\nuser.privileged: root\nuser.unprivileged: nobody\n" +
                "client pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }\nsocks pass { from: 127.0.0.0/8 to: 0.0.0.0/0 log: connect }\n");
            // Standard error is read to the end in the background, so the proxy cannot block on a
            // full pipe and its log is available after exit.
            var danted = Process.Start(new ProcessStartInfo("danted", "-f " + config) { RedirectStandardError = true });
            var log = danted.StandardError.ReadToEndAsync();
            try
            {
                // Polls every 100 ms for at most 100 tries, about ten seconds, until the proxy's
                // port accepts a connection.
                for (int tries = 0; !Listening(proxyPort); tries++)
                {
                    Assert.True(tries < 100, "danted did not start");
                    Thread.Sleep(100);
                }
                TcpIpConnection.SocksAddress = "127.0.0.1";
                TcpIpConnection.SocksPort = proxyPort.ToString();
                TcpIpConnection.SetSocksVersion("5");
                TalkWithServer talkWithServer = ConnectTcp();
                Assert.Equal("command=echo\n", Wait(Ask(talkWithServer, null, "command", "echo")).body);
                talkWithServer.Disconnect();
            }
            finally
            {
                TcpIpConnection.SocksAddress = null;
                TcpIpConnection.SocksPort = null;
                // Kill(true) ends the whole process tree, and WaitForExit lets the log read reach
                // end of stream before log.Result is used.
                danted.Kill(true);
                danted.WaitForExit();
                File.Delete(config);
            }
            // The log must show a TCP connect to the server's port, proving the session went
            // through the proxy. The \b keeps a longer port number from matching.
            Assert.Matches("tcp/connect .* 127.0.0.1." + TcpPort + "\\b", log.Result);
        }

        /// <summary>
        /// Reports whether a TCP connect to the loopback port succeeds, closing the client at once.
        /// </summary>
        static bool Listening(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Dispose();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
