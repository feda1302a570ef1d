namespace AlvoLor.Shared.RemoteConsole.Networking
{
    /// <summary>
    /// Reads a message body back in the form NetworkWriter writes it.
    /// </summary>
    public class NetworkReader : NetworkBuffer
    {
        public NetworkReader(byte[] body) : base(body)
        {
        }
    }
}
