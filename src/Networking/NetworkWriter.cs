using System;

namespace AlvoLor.Shared.RemoteConsole.Networking
{
    /// <summary>
    /// Writes one frame at a time: Int16 message id, UInt16 body length, then the body.
    /// </summary>
    public class NetworkWriter : NetworkBuffer
    {
        private const int HeaderSize = 4;

        public NetworkWriter() : base(256)
        {
        }

        public void StartMessage(short messageId)
        {
            SeekZero();
            Write(messageId);
            // Body length, filled in by FinishMessage
            Write((ushort) 0);
        }

        public void FinishMessage()
        {
            var end = Position;
            Position = sizeof(short);
            Write((ushort) (end - HeaderSize));
            Position = end;
        }

        public byte[] GetMessageData() => Buffer.AsSpan(0, Position).ToArray();
    }
}
