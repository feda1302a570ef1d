/*
 * Runs either side of the remote console from the command line. In server mode it builds a game
 * state from the arguments, hosts it through a loopback GameServer subclass and calls Update about
 * every 10 ms until Enter or Ctrl+C. In console mode it connects to the given port, sends one
 * empty request with id 200 and prints each id 200 reply. Both sides stop through
 * StopOnEnterOrCtrlC, and the console also stops when the connection drops. The static gameState
 * field links Main to the server subclass, so it must be set before the server is built.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AlvoLor.Shared.RemoteConsole.GameManagement;
using AlvoLor.Shared.RemoteConsole.GameManagement.Messages;
using AlvoLor.Shared.RemoteConsole.GameManagement.States;
using AlvoLor.Shared.RemoteConsole.Networking;

namespace AlvoLor.Shared.RemoteConsole.Example
{
    /// <summary>
    /// Plays both parts on this machine: a game that hosts a GameServer, and a remote console that
    /// asks it for its state and prints every state it receives.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Printed for any argument list that neither branch of Main accepts, after which Main
        /// returns 1.
        /// </summary>
        private const string Usage = "usage: server PORT MODE SCENE MAXPLAYERS [PLAYER...] | console PORT";

        // Read by ExampleGameServer.CreateGameState, which GameServer's constructor calls
        private static ExampleGameState gameState;

        /// <summary>
        /// Returns 0 after a normal run and 1 for bad arguments or a failed connection, so scripts
        /// can tell them apart.
        /// </summary>
        private static int Main(string[] args)
        {
            // Sends the library's log messages to standard output, for example the connect and
            // disconnect lines Server writes.
            RcDebug.OnLogMessageReceived += Console.WriteLine;

            // Needs at least five arguments, a port that fits a ushort (0 to 65535) and an int
            // player limit; for example "server 7777 Deathmatch Arena 16 alice bob" gives mode
            // Deathmatch, scene Arena, limit 16 and players alice and bob. Anything that fails
            // falls through to the console test and then to the usage text.
            if (args.Length >= 5 && args[0] == "server" && ushort.TryParse(args[1], out var port) &&
                int.TryParse(args[4], out var maxPlayers))
            {
                // Assigned before RunServer builds the server, since CreateGameState returns this
                // field and would otherwise hand back null.
                gameState = new ExampleGameState(args[2], args[3], maxPlayers, args.Skip(5));
                RunServer(port);
                return 0;
            }

            // Reuses the port variable declared by the out in the first test; its scope reaches
            // this statement. Exactly two arguments are accepted here.
            if (args.Length == 2 && args[0] == "console" && ushort.TryParse(args[1], out port))
            {
                return RunConsole(port);
            }

            Console.WriteLine(Usage);
            return 1;
        }

        /// <summary>
        /// Drives the server from this thread: every Update runs here, and Stop runs once the stop
        /// signal is set.
        /// </summary>
        private static void RunServer(int port)
        {
            var server = new ExampleGameServer(port);
            server.Start();
            Console.WriteLine("Serving 127.0.0.1:{0}; Enter or Ctrl+C stops.", port);

            var stop = StopOnEnterOrCtrlC();
            // Wait(10) returns true once the event is set and otherwise times out after 10 ms, so
            // Update runs at most about 100 times a second.
            while (!stop.Wait(10))
            {
                server.Update();
            }

            server.Stop();
        }

        private static int RunConsole(int port)
        {
            // The using declaration disposes the client on each return path, including the failed
            // connect.
            using var client = new TcpClient();
            try
            {
                // Throws SocketException when nothing listens on the port; the message is shown
                // and Main exits with 1.
                client.Connect(IPAddress.Loopback, port);
            }
            catch (SocketException exception)
            {
                Console.WriteLine(exception.Message);
                return 1;
            }

            // Created before the receiver so the disconnect handler below has an event to set.
            var stop = StopOnEnterOrCtrlC();
            var receiver = new PayloadReceiver(client.Client);
            receiver.OnMessageReceived += message =>
            {
                // Frames with any other id are ignored; only 200 is decoded as a GameStateMessage.
                if (message.MessageId == 200)
                {
                    Print(message.ReadMessage<GameStateMessage>().GameState);
                }
            };
            // A closed connection ends the wait below just as Enter or Ctrl+C does.
            receiver.OnDisconnected += stop.Set;
            receiver.BeginReceive();

            // The request is an empty message with the id of the reply
            var request = new NetworkWriter();
            // StartMessage writes the four-byte header with a zero length and FinishMessage
            // patches in the body length, here 0, so the request is four bytes in all.
            request.StartMessage(200);
            request.FinishMessage();
            var sender = new PayloadSender(client);
            sender.WriteToPayload(request.GetMessageData());
            sender.SendPayload(false);

            // Blocks until Enter, Ctrl+C or a disconnect; replies are printed by the receiver's
            // handler meanwhile.
            stop.Wait();
            return 0;
        }

        /// <summary>
        /// Each call adds one more CancelKeyPress handler and starts one more reader thread; each
        /// run mode calls it once.
        /// </summary>
        private static ManualResetEventSlim StopOnEnterOrCtrlC()
        {
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, eventArgs) =>
            {
                // Keeps the process alive after Ctrl+C so the caller can leave its loop, call Stop
                // or return normally.
                eventArgs.Cancel = true;
                stop.Set();
            };
            // Without a terminal, ReadLine returns null at once and only Ctrl+C stops
            new Thread(() =>
            {
                if (Console.ReadLine() != null)
                {
                    stop.Set();
                }
            }) { IsBackground = true }.Start();
            return stop;
        }

        /// <summary>
        /// Prints the state's own properties, then each player's properties indented by two spaces,
        /// with a blank line after each state.
        /// </summary>
        private static void Print(GameState state)
        {
            PrintProperties(state, string.Empty);
            Console.WriteLine("Players:");
            foreach (var player in state.Players)
            {
                PrintProperties(player, "  ");
            }

            Console.WriteLine();
        }

        private static void PrintProperties(object component, string indent)
        {
            // TypeDescriptor lists the public properties; DisplayName comes from a [DisplayName]
            // attribute or else the property name, and a null value prints as empty text.
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(component))
            {
                Console.WriteLine("{0}{1}: {2}", indent, property.DisplayName, property.GetValue(component));
            }
        }

        /// <summary>
        /// Binds to the loopback address only, so just local consoles can connect.
        /// </summary>
        private class ExampleGameServer : GameServer
        {
            public ExampleGameServer(int port) : base(IPAddress.Loopback, port)
            {
            }

            protected override GameState CreateGameState() => gameState;

            /// <summary>
            /// Each Update first copies the elapsed time into the state and then calls
            /// SendGameState, so what goes out carries this tick's uptime.
            /// </summary>
            protected override void UpdateGameStateInternal()
            {
                gameState.RefreshUpTime();
                SendGameState();
            }
        }

        private class ExampleGameState : GameState
        {
            /// <summary>
            /// Starts when the state is constructed in Main, a moment before the server starts.
            /// </summary>
            private readonly Stopwatch upTime = Stopwatch.StartNew();

            public ExampleGameState(string gameMode, string scene, int maxPlayers, IEnumerable<string> playerNames)
            {
                GameMode = gameMode;
                Scene = scene;
                MaxPlayers = maxPlayers;
                IsUsingMatchmaking = false;
                // Fixed at 64 whatever the real update rate is; the loop in RunServer runs at most
                // about 100 times a second.
                Tickrate = 64;
                // Players are made from the arguments after MAXPLAYERS, kept in command-line
                // order.
                Players.AddRange(playerNames.Select(name => new ExamplePlayerState(name)));
            }

            public void RefreshUpTime()
            {
                UpTime = upTime.Elapsed;
            }
        }

        private class ExamplePlayerState : PlayerState
        {
            public ExamplePlayerState(string name)
            {
                Name = name;
            }
        }
    }
}
