/*
 * Bundles an accepted TcpClient with a PayloadSender and a PayloadReceiver built over it, so the
 * server can look a client up by socket and queue sends or end receiving through one object.
 */
using System.Net.Sockets;

namespace AlvoLor.Shared.RemoteConsole.Networking.Communication
{
    /// <summary>
    /// One connected client with the sender and receiver over its connection.
    /// </summary>
    public class ClientState
    {
        public TcpClient TcpClient => tcpClient;
        /// <summary>
        /// The value Server.GetClient compares against to find a client.
        /// </summary>
        public Socket Socket => tcpClient.Client;
        public PayloadSender PayloadSender => payloadSender;
        public PayloadReceiver PayloadReceiver => payloadReceiver;

        private readonly TcpClient tcpClient;
        private readonly PayloadSender payloadSender;
        private readonly PayloadReceiver payloadReceiver;

        public ClientState(TcpClient tcpClient)
        {
            this.tcpClient = tcpClient;
            payloadSender = new PayloadSender(tcpClient);
            payloadReceiver = new PayloadReceiver(tcpClient.Client);
        }
    }
}
