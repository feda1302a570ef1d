/*
 * Runs a TestGameServer on a free loopback port with one connected TcpClient, and checks its
 * behavior over the wire: an id 200 request is answered with the state, an id without a handler is
 * logged, a closed client is removed, and Stop ends the connection. xUnit builds a new instance
 * for each test, so the constructor and Dispose bracket every test. Log lines are collected
 * through the static RcDebug event.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AlvoLor.Shared.RemoteConsole.GameManagement;
using AlvoLor.Shared.RemoteConsole.GameManagement.Messages;
using AlvoLor.Shared.RemoteConsole.GameManagement.States;
using AlvoLor.Shared.RemoteConsole.Networking;
using Xunit;

namespace AlvoLor.Shared.RemoteConsole.Tests
{
    public class GameServerTests : IDisposable
    {
        private readonly ConcurrentQueue<string> logs = new();
        private readonly TestGameServer server;
        private readonly TcpClient client = new TcpClient();

        public GameServerTests()
        {
            // The event is static, so Dispose must unsubscribe or older tests' queues would keep
            // collecting lines.
            RcDebug.OnLogMessageReceived += logs.Enqueue;

            // A free port on this machine
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();

            server = new TestGameServer(IPAddress.Loopback, port);
            server.Start();
            // Connect can return before the server's accept loop has taken the client; tests that
            // need the server side wait through ServerSideSocket.
            client.Connect(IPAddress.Loopback, port);
        }

        public void Dispose()
        {
            RcDebug.OnLogMessageReceived -= logs.Enqueue;
            client.Dispose();
            server.Stop();
        }

        [Fact]
        public void RequestIsAnsweredWithTheServersState()
        {
            var replies = new ConcurrentQueue<GameState>();
            var receiver = new PayloadReceiver(client.Client);
            receiver.OnMessageReceived += message =>
                replies.Enqueue(message.ReadMessage<GameStateMessage>().GameState);
            receiver.BeginReceive();

            Request(200);

            // Update is called inside the wait because queued replies are only sent when Update
            // runs; the wait gives up after 5 s.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                server.Update();
                return replies.Count > 0;
            }, 5000));
            replies.TryDequeue(out var state);
            Assert.Equal(server.GameState.Scene, state.Scene);
            Assert.Equal(server.GameState.MaxPlayers, state.MaxPlayers);
            // The players must arrive in the order TestGameServer added them.
            Assert.Equal(new[] { "alice", "bob" }, state.Players.Select(player => player.Name));
        }

        [Fact]
        public void MessageWithNoHandlerIsLogged()
        {
            // No handler exists for 201, so the server's warning with that id is expected in the
            // log.
            Request(201);

            Assert.True(SpinWait.SpinUntil(() => logs.Contains("No handler is registered for message id 201."), 5000));
        }

        [Fact]
        public void DisconnectedClientIsDropped()
        {
            var socket = ServerSideSocket();
            Assert.NotNull(server.GetClient(socket));

            // Closing our end makes the server's receiver raise its disconnect event, which
            // removes the client from the list.
            client.Close();

            Assert.True(SpinWait.SpinUntil(() => server.GetClient(socket) == null, 5000));
        }

        [Fact]
        public void StoppingTheServerEndsTheClientsConnection()
        {
            var disconnected = new ManualResetEventSlim();
            var receiver = new PayloadReceiver(client.Client);
            receiver.OnDisconnected += disconnected.Set;
            receiver.BeginReceive();
            // Ensures the server has accepted and started receiving from this client before Stop,
            // so Stop has a receiver to end.
            ServerSideSocket();

            server.Stop();

            Assert.True(disconnected.Wait(5000));
        }

        /// <summary>
        /// Waits until the server has served this test's client, and returns the client's socket on
        /// the server's side.
        /// </summary>
        private Socket ServerSideSocket()
        {
            // The handler for id 1 records the socket, so a non-null LastSocket means the server
            // accepted the client and read its message.
            Request(TestGameServer.RecordSocketMessageId);
            Assert.True(SpinWait.SpinUntil(() => server.LastSocket != null, 5000));
            return server.LastSocket;
        }

        /// <summary>
        /// Sends an empty message with the given id, as a remote console sends its request.
        /// </summary>
        private void Request(short messageId)
        {
            var writer = new NetworkWriter();
            writer.StartMessage(messageId);
            writer.FinishMessage();

            var sender = new PayloadSender(client);
            sender.WriteToPayload(writer.GetMessageData());
            sender.SendPayload(false);
        }

        private class TestGameServer : GameServer
        {
            public const short RecordSocketMessageId = 1;

            public Socket LastSocket { get; private set; }

            public TestGameServer(IPAddress ipAddress, int port) : base(ipAddress, port)
            {
            }

            /// <summary>
            /// Fixed values the first test compares against: 16 max players, 42 s uptime, players
            /// alice and bob.
            /// </summary>
            protected override GameState CreateGameState() =>
                new TestGameState(16, TimeSpan.FromSeconds(42), "alice", "bob");

            protected override void RegisterMessageHandlers()
            {
                // Keeps the handlers the base class registers, which the id 200 reply depends on.
                base.RegisterMessageHandlers();
                RegisterMessageHandler(RecordSocketMessageId, message => LastSocket = message.Socket);
            }
        }
    }
}
