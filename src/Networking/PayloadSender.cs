using System.Net.Sockets;
using AlvoLor.Shared.RemoteConsole.Networking.Messages;

namespace AlvoLor.Shared.RemoteConsole.Networking
{
    /// <summary>
    /// Collects serialized messages into a single id-100 bundle and writes the bundle to the stream
    /// as one frame.
    /// </summary>
    public class PayloadSender
    {
        public TcpClient Client => client;
        public bool HasPayload => hasPayload;

        private readonly TcpClient client;

        // Does the current payload hold any data?
        private bool hasPayload;

        // Cache NetworkWriter's and their respected buffers as far as possible
        private readonly NetworkWriter payloadWriter = new NetworkWriter();
        private readonly NetworkWriter messageWriter = new NetworkWriter();

        public PayloadSender(TcpClient client)
        {
            this.client = client;
        }

        #region Messages

        public void StartPayload()
        {
            payloadWriter.StartMessage(100);
        }

        /// <summary>
        /// The message is serialized into a separate writer and then copied into the payload, so
        /// each bundled message carries its own 4-byte header.
        /// </summary>
        public void WriteMessageToPayload(short messageType, MessageBase message)
        {
            // Prepare a new message
            lock (messageWriter)
            {
                // Serialize this message
                messageWriter.StartMessage(messageType);
                message.SerializeInternal(messageWriter);

                messageWriter.FinishMessage();
                var messageData = messageWriter.GetMessageData();

                // Write to payload
                WriteToPayload(messageData);
            }
        }

        public void WriteToPayload(byte[] buffer)
        {
            lock (payloadWriter)
            {
                // Start a new payload
                if (!hasPayload)
                {
                    // Opens the bundle header lazily on the first message, so a sender with
                    // nothing queued never writes an empty frame.
                    StartPayload();
                }

                // Write our raw data to the payload stream
                payloadWriter.Write(buffer);
                hasPayload = true;
            }
        }

        /// <summary>
        /// Does nothing when no message is queued or the socket is not connected, and the queued
        /// data stays in place in both cases.
        /// </summary>
        public void SendPayload(bool startNewPayload)
        {
            // Not connected, can't send a payload
            if (!client.Client.Connected)
            {
                return;
            }

            lock (payloadWriter)
            {
                // No messages to send; checked under the lock, as another thread may have just sent them
                if (!hasPayload)
                {
                    return;
                }

                payloadWriter.FinishMessage();
                var messageData = payloadWriter.GetMessageData();

                // Send to client
                Client.GetStream().Write(messageData, 0, messageData.Length);

                // Resets the writer after the write, so the next StartPayload begins a fresh
                // header at position 0.
                payloadWriter.SeekZero();
                hasPayload = false;

                // Start another payload automatically?
                if (startNewPayload)
                {
                    // Only writes the header and leaves hasPayload false, so WriteToPayload will
                    // call StartPayload again when the next message arrives.
                    StartPayload();
                }
            }
        }

        #endregion
    }
}
