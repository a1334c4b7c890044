namespace CyleNia.ServerConnection
{
    /// <summary>
    /// Makes the connection that a TalkWithServer uses.
    /// </summary>
    public interface IConnectionFactory
    {
        IConnection CreateConnection(ConnectionCallbacks connectionCallbacks);
        bool UsesHTTP();
        bool UsesSocks();
    }
}
