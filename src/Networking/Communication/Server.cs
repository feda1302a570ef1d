/*
 * Start registers the message handlers, opens the listener and begins an accept loop that wraps
 * each new connection in a ClientState. Each client's receiver passes messages to
 * OnMessageReceived, which looks up the handler by id, and its disconnect event removes the client
 * again. Send only queues bytes in each client's sender; Update flushes those queues. The client
 * list is shared by the accept, receive and update threads, so every access locks it, and
 * iteration works on snapshots from GetClients.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using AlvoLor.Shared.RemoteConsole.Networking.Messages;

namespace AlvoLor.Shared.RemoteConsole.Networking.Communication
{
    /// <summary>
    /// Accepts clients over TCP, hands each received message to the handler registered for its id,
    /// and sends the messages queued for each client on Update.
    /// </summary>
    public class Server
    {
        private readonly IPAddress ipAddress;
        private readonly int port;

        private TcpListener listener;

        // Touched by the accept and receive threads and by Update's thread; lock before use
        private readonly List<ClientState> clients = new List<ClientState>();
        private readonly Dictionary<short, Action<NetworkMessage>> messageHandlers =
            new Dictionary<short, Action<NetworkMessage>>();

        public Server()
        {
        }

        public Server(IPAddress ipAddress, int port)
        {
            this.ipAddress = ipAddress;
            this.port = port;
        }

        public void Start()
        {
            // Runs before the listener opens, so the first message from a client already finds its
            // handler.
            RegisterMessageHandlers();

            listener = new TcpListener(ipAddress, port);
            listener.Start();
            // Not awaited: the async void loop returns here at its first await and continues as
            // connections arrive.
            AcceptClients(listener);
        }

        public void Stop()
        {
            // The null check lets Stop run before Start; stopping the listener makes the pending
            // accept throw, which ends the accept loop.
            listener?.Stop();

            foreach (var client in GetClients())
            {
                client.PayloadReceiver.EndReceive();
            }
        }

        public void Update()
        {
            UpdateInternal();
        }

        /// <summary>
        /// Subclasses can replace or extend this; the default sends whatever each client has queued
        /// since the last Update.
        /// </summary>
        protected virtual void UpdateInternal()
        {
            foreach (var client in GetClients())
            {
                client.PayloadSender.SendPayload(false);
            }
        }

        #region Messages

        protected virtual void RegisterMessageHandlers()
        {
        }

        protected void RegisterMessageHandler(short messageId, Action<NetworkMessage> handler)
        {
            // The indexer overwrites, so registering an id a second time replaces the earlier
            // handler.
            messageHandlers[messageId] = handler;
        }

        public void Send(short messageId, MessageBase message)
        {
            // Uses a snapshot, so a client that connects during this loop does not get the
            // message.
            foreach (var client in GetClients())
            {
                Send(messageId, message, client);
            }
        }

        public void Send(short messageId, MessageBase message, ClientState client)
        {
            client.PayloadSender.WriteMessageToPayload(messageId, message);
        }

        private void OnMessageReceived(NetworkMessage message)
        {
            // The handler runs on whatever thread the receiver raises its event on, not on
            // Update's thread.
            if (messageHandlers.TryGetValue(message.MessageId, out var handler))
            {
                handler(message);
            }
            else
            {
                RcDebug.LogWarningFormat("No handler is registered for message id {0}.", message.MessageId);
            }
        }

        #endregion

        #region Clients

        public ClientState GetClient(Socket socket)
        {
            lock (clients)
            {
                // A linear search by socket reference; returns null once the client has been
                // removed or was never added.
                return clients.Find(client => client.Socket == socket);
            }
        }

        private ClientState[] GetClients()
        {
            lock (clients)
            {
                // Copies under the lock so callers can send or stop receiving without holding it.
                return clients.ToArray();
            }
        }

        private async void AcceptClients(TcpListener acceptingListener)
        {
            while (true)
            {
                TcpClient tcpClient;

                try
                {
                    tcpClient = await acceptingListener.AcceptTcpClientAsync();
                }
                catch (Exception exception) when (exception is ObjectDisposedException ||
                                                  exception is SocketException ||
                                                  exception is InvalidOperationException)
                {
                    // The listener was stopped
                    return;
                }

                // The exception filter has already ended the loop for a stopped listener; any
                // other accepted connection is added and the loop waits for the next.
                AddClient(tcpClient);
            }
        }

        private void AddClient(TcpClient tcpClient)
        {
            var client = new ClientState(tcpClient);
            // Captured while the socket is still open, so the disconnect log can name the endpoint
            // later.
            var endPoint = tcpClient.Client.RemoteEndPoint;
            client.PayloadReceiver.OnMessageReceived += OnMessageReceived;
            client.PayloadReceiver.OnDisconnected += () => RemoveClient(client, endPoint);

            lock (clients)
            {
                clients.Add(client);
            }

            RcDebug.LogFormat("Client {0} connected.", endPoint);
            // Receiving starts only after the client is listed and its handlers are attached, so a
            // handler that calls GetClient with the message's socket finds it.
            client.PayloadReceiver.BeginReceive();
        }

        private void RemoveClient(ClientState client, EndPoint endPoint)
        {
            lock (clients)
            {
                clients.Remove(client);
            }

            RcDebug.LogFormat("Client {0} disconnected.", endPoint);
        }

        #endregion
    }
}
