/*
 * Base for message bodies: subclasses implement the protected Serialize and Deserialize, and the
 * public Internal wrappers let networking code call them.
 */
namespace AlvoLor.Shared.RemoteConsole.Networking.Messages
{
    public abstract class MessageBase
    {
        public void SerializeInternal(NetworkWriter writer)
        {
            Serialize(writer);
        }

        public void DeserializeInternal(NetworkReader reader)
        {
            Deserialize(reader);
        }

        protected abstract void Serialize(NetworkWriter writer);
        protected abstract void Deserialize(NetworkReader reader);
    }
}
