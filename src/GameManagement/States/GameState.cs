/*
 * Holds a snapshot of a game's settings, up-time and player list, with a display name on each
 * setting, and converts it to and from a network stream. The reader takes the values by position
 * with no tags, so Serialize and Deserialize must keep the same field order. The setters are
 * protected, so code outside a subclass changes the settings only through Deserialize, while the
 * player list stays public.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using AlvoLor.Shared.RemoteConsole.Networking;

namespace AlvoLor.Shared.RemoteConsole.GameManagement.States
{
    public class GameState
    {
        [DisplayName("Game mode")]
        public string GameMode { get; protected set; } = string.Empty;
        [DisplayName("Scene")]
        public string Scene { get; protected set; } = string.Empty;
        [DisplayName("Max players")]
        public int MaxPlayers { get; protected set; } = 0;
        [DisplayName("Is Using Matchmaking")]
        public bool IsUsingMatchmaking { get; protected set; } = false;
        [DisplayName("Tickrate")]
        public int Tickrate { get; protected set; } = 0;
        
        [DisplayName("Up-time")]
        public TimeSpan UpTime { get; protected set; } = TimeSpan.Zero;
        
        public List<PlayerState> Players = new List<PlayerState>();

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(GameMode);
            writer.Write(Scene);
            // Values above 255 wrap on the wire. A MaxPlayers of 300 is sent as 44, and Tickrate
            // behaves the same way.
            writer.Write((byte)MaxPlayers);
            writer.Write(IsUsingMatchmaking);
            writer.Write((byte)Tickrate);
            // The cast drops the fraction, so 90.7 seconds of up-time arrives as 90.
            writer.Write((long)UpTime.TotalSeconds);
            
            // The count is also a byte and wraps the same way, and only as many players as it
            // says are written, so the reader stays in step.
            byte playerCount = (byte)Players.Count;
            writer.Write(playerCount);
            for (int i = 0; i < playerCount; i++)
            {
                Players[i].Serialize(writer);
            }
        }
        
        public void Deserialize(NetworkReader reader)
        {
            GameMode = reader.ReadString();
            Scene = reader.ReadString();
            MaxPlayers = reader.ReadByte();
            IsUsingMatchmaking = reader.ReadBoolean();
            Tickrate = reader.ReadByte();
            long totalSeconds = reader.ReadInt64();
            UpTime = TimeSpan.FromSeconds((double)totalSeconds);
            
            // The list is cleared first so that reading into a reused state replaces the players
            // instead of appending to them.
            Players.Clear();
            byte playerCount = reader.ReadByte();
            for (int i = 0; i < playerCount; i++)
            {
                PlayerState player = new PlayerState();
                player.Deserialize(reader);
                Players.Add(player);
            }
        }
    }
}
