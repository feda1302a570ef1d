/*
 * Extends the networking server with a game state that is built once per instance through an
 * overridable factory, refreshed on a throttle and sent to clients under message id 200. Each
 * server update runs the base update first, then calls the overridable refresh hook at most once
 * every five seconds. An incoming message with id 200 counts as a request and is answered with the
 * current state to its sender only.
 */
using System;
using System.Net;
using AlvoLor.Shared.RemoteConsole.GameManagement.Messages;
using AlvoLor.Shared.RemoteConsole.GameManagement.States;
using AlvoLor.Shared.RemoteConsole.Networking.Communication;
using AlvoLor.Shared.RemoteConsole.Networking.Messages;

namespace AlvoLor.Shared.RemoteConsole.GameManagement
{
    public class GameServer : Server
    {
        private readonly GameState gameState;
        public GameState GameState => gameState;

        /// <summary>
        /// This is set at construction, so the first refresh runs no earlier than five seconds
        /// after the server is created.
        /// </summary>
        private DateTime lastGameStateUpdate = DateTime.Now;

        public GameServer()
        {
            gameState = CreateGameState();
        }

        public GameServer(IPAddress ipAddress, int port) : base(ipAddress, port)
        {
            gameState = CreateGameState();
        }

        protected override void UpdateInternal()
        {
            base.UpdateInternal();
            UpdateGameState();
        }

        private void UpdateGameState()
        {
            // If the last refresh was at 10.0 s, an update at 13.0 s returns here, and one at 15.2
            // s refreshes and resets the timer.
            if ((DateTime.Now - lastGameStateUpdate).TotalSeconds < 5)
                return;
            
            lastGameStateUpdate = DateTime.Now;
            
            UpdateGameStateInternal();
        }

        protected virtual void UpdateGameStateInternal() { }

        protected virtual GameState CreateGameState() => new GameState();

        protected override void RegisterMessageHandlers()
        {
            base.RegisterMessageHandlers();
            RegisterMessageHandler(200, OnGameStateRequestReceived);
        }
        
        public void SendGameState() => Send(200, new GameStateMessage(gameState));
        public void SendGameState(ClientState client) => Send(200, new GameStateMessage(gameState), client);
        
        private void OnGameStateRequestReceived(NetworkMessage message)
        {
            ClientState client = GetClient(message.Socket);
            // A request from a socket the server does not know as a client gets no reply.
            if (client == null)
            {
                return;
            }
            
            SendGameState(client);
        }
    }
}
