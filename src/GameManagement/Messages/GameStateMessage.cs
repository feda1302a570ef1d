/*
 * Wraps a game state as a network message whose payload is only that state's own fields, in the
 * state's order.
 */
using AlvoLor.Shared.RemoteConsole.GameManagement.States;
using AlvoLor.Shared.RemoteConsole.Networking;
using AlvoLor.Shared.RemoteConsole.Networking.Messages;

namespace AlvoLor.Shared.RemoteConsole.GameManagement.Messages
{
    public class GameStateMessage : MessageBase
    {
        public GameState GameState;

        public GameStateMessage()
        {
        }
        
        public GameStateMessage(GameState gameState)
        {
            GameState = gameState;
        }

        /// <summary>
        /// Assumes GameState was set, which holds for the state that both GameServer constructors
        /// build.
        /// </summary>
        protected override void Serialize(NetworkWriter writer)
        {
            GameState.Serialize(writer);
        }
        
        protected override void Deserialize(NetworkReader reader)
        {
            // A fresh state is made on every read, so the parameterless constructor is enough on
            // the receiving side.
            GameState = new GameState();
            GameState.Deserialize(reader);
        }
    }
}
