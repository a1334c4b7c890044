using System;

namespace CyleNia.ServerConnection
{
    /// <summary>
    /// What a connection reports to its owner.
    /// </summary>
    public interface ConnectionCallbacks
    {
        void OnConnected(IConnection connection);
        /// <summary>
        /// The first count bytes of data arrived.  The array may be reused after this returns.
        /// </summary>
        void OnRead(byte[] data, int count, IConnection connection);
        /// <summary>
        /// Sent at most once per connection.
        /// </summary>
        void OnClosed(IConnection connection);
        void OnAutoRetry(IConnection connection, string message);
        void OnError(Exception exception);
    }
}
