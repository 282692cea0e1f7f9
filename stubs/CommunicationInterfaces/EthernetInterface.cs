// Replacement for the maker's CommunicationInterfaces library (not available here): a reader
// reached over TCP.
using System.Net.Sockets;

namespace CommunicationInterfaces
{
    /// <summary>
    /// A TCP connection to a reader.
    /// </summary>
    public class EthernetInterface : StreamInterface
    {
        public EthernetInterface(string ipAddress, int tcpPort)
        {
            TcpClient client = new TcpClient();
            client.NoDelay = true;
            client.Connect(ipAddress, tcpPort);
            NetworkStream stream = client.GetStream();
            Open(stream, stream);
        }

        protected override bool ZeroReadIsEnd
        {
            get { return true; }
        }
    }
}
