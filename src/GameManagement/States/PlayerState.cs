/*
 * Holds one player's name, which travels as a single length-prefixed UTF-8 string; subclasses set
 * it through the protected setter, and it starts empty rather than null.
 */
using System.ComponentModel;
using AlvoLor.Shared.RemoteConsole.Networking;

namespace AlvoLor.Shared.RemoteConsole.GameManagement.States
{
    public class PlayerState
    {
        [DisplayName("Name")]
        public string Name { get; protected set; } = string.Empty;

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(Name);
        }

        public void Deserialize(NetworkReader reader)
        {
            Name = reader.ReadString();
        }
    }
}
