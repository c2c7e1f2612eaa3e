/*
 * Opens a TCP link to one fixed host and port and returns its network stream, as the
 * IConnectionFactory that TalkWithServer calls for each connection.
 */
using System.IO;
using System.Net.Sockets;

namespace CyleNia.ServerConnection
{
    /// <summary>Connects to the server over TCP, at the host and port the caller gives.</summary>
    public class TcpConnectionFactory : IConnectionFactory
    {
        public string Host { get; private set; }
        public int Port { get; private set; }

        public TcpConnectionFactory(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public Stream CreateConnection()
        {
            // Nagle is off, so small frames are sent without delay.
            var client = new TcpClient { NoDelay = true };
            try
            {
                client.Connect(Host, Port);
            }
            catch
            {
                // A failed connect closes the client before rethrowing.
                client.Close();
                throw;
            }
            return client.GetStream();
        }
    }
}
