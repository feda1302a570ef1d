/*
 * Fixed game state for tests: mode Deathmatch, scene Arena, matchmaking on and tickrate 64, with
 * the caller choosing max players, uptime and the players, who are added in the given order.
 */
using System;
using AlvoLor.Shared.RemoteConsole.GameManagement.States;

namespace AlvoLor.Shared.RemoteConsole.Tests
{
    public class TestGameState : GameState
    {
        public TestGameState(int maxPlayers, TimeSpan upTime, params string[] playerNames)
        {
            GameMode = "Deathmatch";
            Scene = "Arena";
            MaxPlayers = maxPlayers;
            IsUsingMatchmaking = true;
            Tickrate = 64;
            UpTime = upTime;
            foreach (var name in playerNames)
            {
                Players.Add(new TestPlayerState(name));
            }
        }

        /// <summary>
        /// Needed because PlayerState only lets subclasses set Name.
        /// </summary>
        private class TestPlayerState : PlayerState
        {
            public TestPlayerState(string name)
            {
                Name = name;
            }
        }
    }
}
