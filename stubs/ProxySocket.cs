// Stand-in for the Mentalis ProxySocket library, which no registry serves.  It keeps the members
// that TcpIpConnection uses and does a real SOCKS4 or SOCKS5 (RFC 1928, RFC 1929) handshake.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Org.Mentalis.Network.ProxySocket
{
    public enum ProxyTypes
    {
        None,
        Socks4,
        Socks5
    }

    /// <summary>
    /// A socket that reaches its host through a SOCKS proxy.  Once Connect returns, it carries
    /// the tunnelled stream as a plain connected socket.  A refusal throws.
    /// </summary>
    public class ProxySocket : Socket
    {
        public IPEndPoint ProxyEndPoint { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyPass { get; set; }
        public ProxyTypes ProxyType { get; set; }

        public ProxySocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
            : base(addressFamily, socketType, protocolType)
        {
        }

        public new void Connect(string host, int port)
        {
            base.Connect(ProxyEndPoint);
            // In this stub a ProxyType of None falls through to the SOCKS5 handshake. The Mentalis
            // class instead refuses a connect by host name without a proxy type or endpoint,
            // throwing NotSupportedException.
            if (ProxyType == ProxyTypes.Socks4)
                Socks4Connect(host, port);
            else
                Socks5Connect(host, port);
        }

        void Socks4Connect(string host, int port)
        {
            IPAddress address = Array.Find(Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork)
                ?? throw new IOException("SOCKS4 needs an IPv4 address for " + host);
            byte[] user = Encoding.ASCII.GetBytes(ProxyUser ?? "");
            byte[] request = new byte[9 + user.Length];
            request[0] = 4;
            request[1] = 1;
            request[2] = (byte)(port >> 8);
            request[3] = (byte)port;
            address.GetAddressBytes().CopyTo(request, 4);
            user.CopyTo(request, 8);
            Send(request);
            byte[] reply = ReceiveExactly(8);
            if (reply[1] != 90)
                throw new IOException("SOCKS4 proxy refused the connection, code " + reply[1]);
        }

        void Socks5Connect(string host, int port)
        {
            bool withPassword = !string.IsNullOrEmpty(ProxyUser);
            Send(new byte[] { 5, 1, (byte)(withPassword ? 2 : 0) });
            byte[] method = ReceiveExactly(2);
            if (method[0] != 5 || method[1] != (withPassword ? 2 : 0))
                throw new IOException("SOCKS5 proxy accepts none of the offered methods");
            if (withPassword)
            {
                byte[] user = Encoding.UTF8.GetBytes(ProxyUser);
                byte[] pass = Encoding.UTF8.GetBytes(ProxyPass ?? "");
                byte[] login = new byte[3 + user.Length + pass.Length];
                login[0] = 1;
                login[1] = (byte)user.Length;
                user.CopyTo(login, 2);
                login[2 + user.Length] = (byte)pass.Length;
                pass.CopyTo(login, 3 + user.Length);
                Send(login);
                if (ReceiveExactly(2)[1] != 0)
                    throw new IOException("SOCKS5 proxy refused the user name or password");
            }
            byte[] target;
            byte addressType;
            if (IPAddress.TryParse(host, out IPAddress address))
            {
                target = address.GetAddressBytes();
                addressType = (byte)(target.Length == 4 ? 1 : 4);
            }
            else
            {
                byte[] name = Encoding.ASCII.GetBytes(host);
                target = new byte[1 + name.Length];
                target[0] = (byte)name.Length;
                name.CopyTo(target, 1);
                addressType = 3;
            }
            byte[] request = new byte[6 + target.Length];
            request[0] = 5;
            request[1] = 1;
            request[3] = addressType;
            target.CopyTo(request, 4);
            request[4 + target.Length] = (byte)(port >> 8);
            request[5 + target.Length] = (byte)port;
            Send(request);
            byte[] reply = ReceiveExactly(4);
            if (reply[1] != 0)
                throw new IOException("SOCKS5 proxy refused the connection, code " + reply[1]);
            // The bound address that follows is not needed; it is read past.
            int boundLength = reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : ReceiveExactly(1)[0];
            ReceiveExactly(boundLength + 2);
        }

        byte[] ReceiveExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int done = 0; done < count;)
            {
                int n = Receive(buffer, done, count - done, SocketFlags.None);
                if (n <= 0)
                    throw new IOException("The proxy closed the connection during the handshake");
                done += n;
            }
            return buffer;
        }
    }
}
