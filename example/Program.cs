// The library's start: connects over one transport, sends one request of key=value pairs and
// prints the reply.  See the README for the commands that run it against the stand-in server.
using System;
using System.Collections.Generic;
using System.Threading;
using CyleNia.ServerConnection;

namespace Example
{
    /// <summary>
    /// Prints every event TalkWithServer reports to its listener as one console line; Main hands
    /// one of these to the TalkWithServer it builds.
    /// </summary>
    class Listener : TalkWithServer.IListener
    {
        public void OnDisconnected(string errorMessage)
        {
            Console.WriteLine("Disconnected. " + errorMessage);
        }

        public void OnAutoRetry(string errorMessage)
        {
            Console.WriteLine("Retrying: " + errorMessage);
        }

        public void OnMessagePreview(TalkWithServer.PreviewArgs args)
        {
            // A null body is printed as no reply; otherwise only the body's size in bytes is
            // shown, not its content.
            Console.WriteLine(args.body == null ? "Preview: no reply" : "Preview: a reply of " + args.body.Length + " bytes");
        }
    }

    static class Program
    {
        const string Usage = "usage: tcp|http|ws ADDRESS [--socks HOST:PORT] [--socks-version 4|5] key=value...";

        static int Main(string[] args)
        {
            // Both the transport word and the address are required. Exit code 2 marks a usage
            // error, here and again when the pairs come out odd.
            if (args.Length < 2)
            {
                Console.WriteLine(Usage);
                return 2;
            }
            var pairs = new List<object>();
            // Options and key=value pairs may be mixed in any order after the address. Each option
            // takes the argument that follows it, which ++i then skips past.
            for (int i = 2; i < args.Length; i++)
            {
                if (args[i] == "--socks")
                {
                    string[] proxy = args[++i].Split(':');
                    TcpIpConnection.SocksAddress = proxy[0];
                    TcpIpConnection.SocksPort = proxy[1];
                }
                else if (args[i] == "--socks-version")
                {
                    TcpIpConnection.SetSocksVersion(args[++i]);
                }
                else
                {
                    // Splitting at the first "=" only keeps any later ones in the value, so
                    // "a=b=c" adds "a" and "b=c".
                    pairs.AddRange(args[i].Split('=', 2));
                }
            }
            IConnectionFactory factory;
            // Any transport word other than tcp or http picks the web socket factory.
            if (args[0] == "tcp")
            {
                string[] hostPort = args[1].Split(':');
                factory = new TcpIpConnectionFactory(hostPort[0], int.Parse(hostPort[1]));
            }
            else if (args[0] == "http")
            {
                factory = new HttpConnectionFactory(args[1]);
            }
            else
            {
                factory = new WebSocketConnectionFactory(args[1]);
            }
            // CreateMessage gives null for an odd number of items: an argument without "=".
            Dictionary<string, byte[]> message = TalkWithServer.CreateMessage(pairs.ToArray());
            if (message == null)
            {
                Console.WriteLine(Usage);
                return 2;
            }
            var talkWithServer = new TalkWithServer(factory, new Listener());
            talkWithServer.Connect();
            // The callback sets this event once, for a reply or for a null body. Main waits on it
            // so that Disconnect comes only after the outcome was printed.
            var replied = new ManualResetEventSlim();
            talkWithServer.SendMessage(message, (body, clientId) =>
            {
                Console.WriteLine(body == null ? "No reply came." : "Reply:\n" + TalkWithServer.BytesToStr(body));
                replied.Set();
            });
            replied.Wait();
            talkWithServer.Disconnect();
            return 0;
        }
    }
}
