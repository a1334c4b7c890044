// The stand-in for the server that the library talks to, which can't be had here.  It is started
// as `dotnet run --project stubs/Server -- TCP_PORT HTTP_PORT`, binds 127.0.0.1 only and runs until
// it is stopped.  StandInServer.cs does the work.
using System;
using System.Threading;

namespace StandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            var server = new StandInServer();
            server.Start(int.Parse(args[0]), int.Parse(args[1]));
            Console.WriteLine("TCP: 127.0.0.1:" + args[0]);
            Console.WriteLine("HTTP: http://127.0.0.1:" + args[1] + "/Read.php, WebSocket: ws://127.0.0.1:" + args[1] + "/ws");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
