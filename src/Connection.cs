/*
 * Three IConnectionFactory implementations each build one transport, TCP/IP, HTTP or WebSocket,
 * bound to the callbacks passed to CreateConnection. Callers choose the transport by choosing the
 * factory, and can ask it through UsesHTTP and UsesSocks. Only the TCP/IP factory reports sockets;
 * the other two report HTTP.
 */
namespace CyleNia.ServerConnection
{
    public class TcpIpConnectionFactory : IConnectionFactory
    {
        public string Address { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// Leaves Address null and Port zero. Set both before calling CreateConnection, which reads
        /// them each time it is called.
        /// </summary>
        public TcpIpConnectionFactory()
        {
        }
        public TcpIpConnectionFactory(string address, int port)
        {
            Address = address;
            Port = port;
        }
        public IConnection CreateConnection(ConnectionCallbacks connectionCallbacks)
        {
            return new TcpIpConnection(Address, Port, connectionCallbacks);
        }

        public bool UsesHTTP()
        {
            return false;
        }
        public bool UsesSocks()
        {
            return true;
        }
    }
    public class HttpConnectionFactory : IConnectionFactory
    {
        public string InitialUrl { get; set; }
        /// <summary>
        /// A null URL is stored as is; HttpConnection replaces a null or empty URL with its own
        /// default read URL.
        /// </summary>
        public HttpConnectionFactory(string initialUrl = null)
        {
            InitialUrl = initialUrl;
        }
        public IConnection CreateConnection(ConnectionCallbacks connectionCallbacks)
        {
            // The local struct is filled field by field, so every field must be assigned before it
            // can be passed.
            HttpOptions options;
            options.InitialUrl = InitialUrl;
            options.ConnectionCallbacks = connectionCallbacks;
            return new HttpConnection(options);
        }

        public bool UsesHTTP() {
            return true;
        }
        public bool UsesSocks()
        {
            return false;
        }
    }


    public class WebSocketConnectionFactory : IConnectionFactory
    {
        public string InitialUrl { get; set; }
        public WebSocketConnectionFactory(string initialUrl = null)
        {
            InitialUrl = initialUrl;
        }
        public IConnection CreateConnection(ConnectionCallbacks connectionCallbacks)
        {
            // Same options as the HTTP factory; only the connection type differs.
            HttpOptions options;
            options.InitialUrl = InitialUrl;
            options.ConnectionCallbacks = connectionCallbacks;
            return new WebSocketConnection(options);
        }

        public bool UsesHTTP()
        {
            return true;
        }
        public bool UsesSocks()
        {
            return false;
        }
    }
}
