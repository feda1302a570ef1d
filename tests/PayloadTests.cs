/*
 * Checks PayloadSender and PayloadReceiver over a real loopback connection. Each test connects a
 * receiver that decodes every message as a GameStateMessage into a queue, then feeds it a bundle
 * from PayloadSender, hand-built frames sent one byte at a time, or a malformed bundle. The
 * hand-built bytes show the layout: an outer frame whose body holds complete inner frames, each
 * with its own id and length.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AlvoLor.Shared.RemoteConsole.GameManagement.Messages;
using AlvoLor.Shared.RemoteConsole.GameManagement.States;
using AlvoLor.Shared.RemoteConsole.Networking;
using Xunit;

namespace AlvoLor.Shared.RemoteConsole.Tests
{
    public class PayloadTests : IDisposable
    {
        private readonly ConcurrentQueue<(short Id, GameState State)> received = new();
        private readonly ConcurrentQueue<string> logs = new();
        /// <summary>
        /// One message serves every test; the test expects 300 to arrive as 44 (300 minus 256) and
        /// 90.7 s to arrive as 90 s.
        /// </summary>
        private readonly GameStateMessage message =
            new GameStateMessage(new TestGameState(300, TimeSpan.FromSeconds(90.7), "alice", "bob"));
        /// <summary>
        /// Kept in fields so Dispose can close both ends of the connection.
        /// </summary>
        private TcpClient client;
        private Socket receiverSocket;

        public PayloadTests()
        {
            RcDebug.OnLogMessageReceived += logs.Enqueue;
        }

        public void Dispose()
        {
            RcDebug.OnLogMessageReceived -= logs.Enqueue;
            client?.Dispose();
            receiverSocket?.Dispose();
        }

        [Fact]
        public void QueuedMessagesArriveWithTheirIdsAndFields()
        {
            var sender = new PayloadSender(ConnectReceiver());
            sender.WriteMessageToPayload(200, message);
            sender.WriteMessageToPayload(201, message);
            // Both messages were queued before this single send, so they travel together and must
            // come out in queue order.
            sender.SendPayload(false);

            AssertBothMessagesReceived();
        }

        [Fact]
        public async Task BytesArrivingOneAtATimeGiveTheSameMessages()
        {
            // An outer frame with id 100 whose body is the two complete inner frames, as a bundled
            // payload is laid out.
            var bytes = Frame(100, writer =>
            {
                writer.Write(Frame(200, message.SerializeInternal));
                writer.Write(Frame(201, message.SerializeInternal));
            });
            var stream = ConnectReceiver().GetStream();
            foreach (var b in bytes)
            {
                // Awaited, so the waits leave the receiver a thread to read each byte on
                await stream.WriteAsync(new[] { b });
                // The pause spreads the bytes over separate reads, so the receiver must piece
                // together split headers and bodies.
                await Task.Delay(1);
            }

            AssertBothMessagesReceived();
        }

        [Fact]
        public void BundledMessageOverrunningItsFrameIsDropped()
        {
            // The outer body is 8 bytes: an inner header with id 5 claiming a 10-byte body, then
            // only 4 bytes, so 4 + 10 exceeds 8.
            var bytes = Frame(100, writer =>
            {
                writer.Write((short) 5);
                writer.Write((ushort) 10);
                writer.Write(new byte[4]);
            });
            ConnectReceiver().GetStream().Write(bytes);

            Assert.True(SpinWait.SpinUntil(() => logs.Contains("Bundled message exceeds payload size."), 5000));
            // The overrunning message is not delivered at all.
            Assert.Empty(received);
        }

        /// <summary>
        /// Builds one frame with the given id, whose body the callback writes between StartMessage
        /// and FinishMessage.
        /// </summary>
        private static byte[] Frame(short messageId, Action<NetworkWriter> writeBody)
        {
            var writer = new NetworkWriter();
            writer.StartMessage(messageId);
            writeBody(writer);
            writer.FinishMessage();
            return writer.GetMessageData();
        }

        /// <summary>
        /// Connects a loopback client to a PayloadReceiver that reads each message as a GameStateMessage.
        /// </summary>
        private TcpClient ConnectReceiver()
        {
            // Accepts exactly one connection and then stops the listener; the accepted socket
            // stays open.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // NoDelay turns off Nagle's algorithm so each small write goes out at once.
            client = new TcpClient { NoDelay = true };
            client.Connect(IPAddress.Loopback, ((IPEndPoint) listener.LocalEndpoint).Port);
            receiverSocket = listener.AcceptSocket();
            listener.Stop();

            var receiver = new PayloadReceiver(receiverSocket);
            receiver.OnMessageReceived += networkMessage =>
                received.Enqueue((networkMessage.MessageId, networkMessage.ReadMessage<GameStateMessage>().GameState));
            receiver.BeginReceive();
            return client;
        }

        private void AssertBothMessagesReceived()
        {
            // Waits up to 5 s for exactly two messages.
            Assert.True(SpinWait.SpinUntil(() => received.Count == 2, 5000));
            Assert.Equal(new short[] { 200, 201 }, received.Select(message => message.Id));
            foreach (var (_, state) in received)
            {
                Assert.Equal("Deathmatch", state.GameMode);
                Assert.Equal("Arena", state.Scene);
                // 300 minus 256, the value the received state is expected to hold.
                Assert.Equal(44, state.MaxPlayers);
                Assert.True(state.IsUsingMatchmaking);
                Assert.Equal(64, state.Tickrate);
                // The 0.7 s is expected to be dropped on the way.
                Assert.Equal(TimeSpan.FromSeconds(90), state.UpTime);
                Assert.Equal(new[] { "alice", "bob" }, state.Players.Select(player => player.Name));
            }
        }
    }
}
