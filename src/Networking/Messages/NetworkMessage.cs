using System;
using System.Net.Sockets;

namespace AlvoLor.Shared.RemoteConsole.Networking.Messages
{
    /// <summary>
    /// One received frame, held over the receiver's buffer: read it during the handler call, since
    /// the buffer is reused for the next payload.
    /// </summary>
    public class NetworkMessage
    {
        public Socket Socket => socket;
        public short MessageId => messageId;

        private readonly Socket socket;
        private readonly short messageId;
        private readonly ushort bodySize;
        private readonly byte[] buffer;
        private readonly int offset;
        private readonly int length;

        /// <param name="offset">Start of the frame in buffer, header included.</param>
        /// <param name="length">Size of the whole frame, header included.</param>
        public NetworkMessage(Socket socket, short messageId, ushort bodySize, byte[] buffer, int offset, int length)
        {
            this.socket = socket;
            this.messageId = messageId;
            this.bodySize = bodySize;
            this.buffer = buffer;
            this.offset = offset;
            this.length = length;
        }

        public T ReadMessage<T>() where T : MessageBase, new()
        {
            // The body is the end of the frame, after its header
            var body = buffer.AsSpan(offset + length - bodySize, bodySize).ToArray();
            var message = new T();
            message.DeserializeInternal(new NetworkReader(body));
            return message;
        }
    }
}
