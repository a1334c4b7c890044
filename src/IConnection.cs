using System.Collections.Generic;

namespace CyleNia.ServerConnection
{
    /// <summary>
    /// One transport to the server.  TalkWithServer connects it, sends raw bytes through it and
    /// disconnects it; what comes back is reported through <see cref="ConnectionCallbacks"/>.
    /// </summary>
    public interface IConnection
    {
        void Connect();
        void Disconnect();
        void Send(byte[] message);
        void Send(List<byte[]> messages);
    }
}
