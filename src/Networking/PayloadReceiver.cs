using AlvoLor.Shared.RemoteConsole.Networking.Messages;
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace AlvoLor.Shared.RemoteConsole.Networking
{
    /// <summary>
    /// Reads framed payloads off a socket. Each payload has a 4-byte header (Int16 message id,
    /// UInt16 body length) and then the body, and payloads with id 100 hold several messages in
    /// that same layout.
    /// </summary>
    public class PayloadReceiver
    {
        public Socket Socket => socket;
        public bool IsRunning => isRunning;

        private const int HeaderSize = 4;

        private readonly Socket socket;

        // Payload overview
        private bool isReceivingPayload;
        private short payloadMessageId;
        private int payloadSize;

        // Incoming data buffer
        private int nextReceiveOffset;

        // State
        private bool isRunning;

        // Messages
        public event Action<NetworkMessage> OnMessageReceived;
        public event Action OnDisconnected;

        private readonly NetworkBuffer payload = new NetworkBuffer(256);

        private readonly NetworkBuffer incomingDataBuffer = new NetworkBuffer(1024);
        private readonly List<NetworkMessage> payloadMessages = new List<NetworkMessage>(15);

        public PayloadReceiver(Socket socket)
        {
            this.socket = socket;

            incomingDataBuffer.EnsureBufferSize(HeaderSize);
        }

        public void BeginReceive()
        {
            isRunning = true;

            if (!socket.Connected)
            {
                EndReceive();
            }

            try
            {
                var incomingBytes = incomingDataBuffer.Buffer;

                // Asynchronously receive all data immediately
                socket.BeginReceive(incomingBytes, nextReceiveOffset, incomingBytes.Length - nextReceiveOffset,
                    SocketFlags.None, OnDataReceived, null);
            }
            catch (Exception exception)
            {

                RcDebug.LogFormat(
                    "PayloadReceiver encountered an unexpected \"{0}\". Ending connection. Stack trace: {1}",
                    exception.GetType().Name, exception.StackTrace);
                EndReceive();
            }
        }

        public void EndReceive()
        {
            if (!isRunning)
            {
                return;
            }

            // Closed even when a reset has already left it not connected, so its handle is released
            socket.Close();

            isRunning = false;
            OnDisconnectedInternal();
        }

        // Our job: Build a payload while handling any extra data
        private void ProcessIncomingData(int startPosition, int bytesRead)
        {
            if (!isReceivingPayload)
            {
                // Not enough messageData to read a single message
                if (bytesRead < HeaderSize)
                {
                    // Move data to the start of the array, and skip the the next bytes that we read
                    Array.Copy(incomingDataBuffer.Buffer, startPosition, incomingDataBuffer.Buffer, 0, bytesRead);
                    // The next BeginReceive appends after these kept bytes, and OnDataReceived
                    // adds them back into the count before parsing from offset 0.
                    nextReceiveOffset = bytesRead;
                    return;
                }

                // Only runs once the whole header is in the buffer. A header split across receives
                // is moved to the front of the buffer and completed by the next read.
                StartPayload(startPosition);
            }

            // We need to write at least a header to the buffer before we can know where it ends
            var payloadPosition = payload.Position;

            // Copy the payload to a buffer
            var bytesToRead = Math.Min(Math.Max(payloadSize - payloadPosition, 0), bytesRead);
            // Writes no more than what is still missing from the current frame. Anything past the
            // frame end is left for the next payload.
            payload.Write(incomingDataBuffer.Buffer, startPosition, bytesToRead);

            // Bytes that belong to the next payload
            var extraBytesRead = Math.Max(bytesRead - bytesToRead, 0);

            // End of payload data
            if (payload.Position >= payloadSize)
            {
                // FinishPayload runs before the extra bytes are parsed, because StartPayload
                // reuses the payload buffer and would overwrite the frame still being dispatched.
                FinishPayload();
            }

            // We have extra data from the next payload!
            if (extraBytesRead > 0)
            {
                // Process another payload
                ProcessIncomingData(startPosition + bytesToRead, extraBytesRead);
            }
        }

        private void OnDataReceived(IAsyncResult ar)
        {
            // Ended here already; a reset from the other side is ended below like a remote close
            if (!isRunning)
            {
                return;
            }

            int bytesReceived;

            try
            {
                // A failed EndReceive is treated like a zero-byte read, which the remote close
                // also produces, and both end the connection.
                bytesReceived = socket.EndReceive(ar);
            }
            catch
            {
                bytesReceived = 0;
            }

            // Disconnect condition
            if (bytesReceived == 0)
            {
                EndReceive();
                return;
            }

            // Counts the leftover partial header kept at the buffer start, so ProcessIncomingData
            // sees both the old and the new bytes from offset 0.
            bytesReceived += nextReceiveOffset;

            incomingDataBuffer.SeekZero();
            nextReceiveOffset = 0;

            // Process our data
            ProcessIncomingData(0, bytesReceived);

            // Keep retrieving data
            BeginReceive();
        }

        private void StartPayload(int startPosition)
        {
            // Reset existing payload if available
            payload.SeekZero();

            // Set incoming data position
            incomingDataBuffer.Position = startPosition;

            // Now we know how much of the incoming buffer is required
            payloadMessageId = incomingDataBuffer.ReadInt16();
            // The UInt16 body length is extended to the full frame size, so a body of 10 gives a
            // payloadSize of 14, the largest being 4 + 65535.
            payloadSize = HeaderSize + incomingDataBuffer.ReadUInt16();

            // Start our payload
            isReceivingPayload = true;

            // Don't skip any data, since we do that in ProcessIncomingData later
            incomingDataBuffer.Position = startPosition;
        }

        private void FinishPayload()
        {
            if (!isReceivingPayload)
            {
                return;
            }

            isReceivingPayload = false;
            OnPayloadReceived();
        }

        private void ProcessPayload()
        {
            try
            {
                bool isSuccessful;
                var totalMessages = 0;

                // Is this a bundled message
                if (payloadMessageId == 100)
                {
                    // Unpack message(s) from this payload
                    isSuccessful = TryUnpackPayload(out var messages);

                    // Enumerate messages if successful
                    if (isSuccessful)
                    {
                        if (messages.Count == 0)
                        {
                            RcDebug.Log("Unpacked an empty payload.");
                        }

                        for (var i = 0; i < messages.Count; i++)
                        {
                            var message = messages[i];
                            OnMessageReceivedInternal(message);
                        }
                    }
                }

                // Not bundled message, invoke normally
                else
                {
                    // The message is built over the shared payload buffer. Listeners run on the
                    // receive thread before the next frame reuses that buffer.
                    var message = new NetworkMessage(socket, payloadMessageId, (ushort) (payloadSize - HeaderSize),
                        payload.Buffer, 0, payloadSize);
                    OnMessageReceivedInternal(message);

                    isSuccessful = true;
                    totalMessages = 1;
                }

                // We're done with the payload
                OnPayloadProcessed(isSuccessful, totalMessages);
            }
            catch (Exception exception)
            {
                OnPayloadProcessFailed(exception);
            }
        }

        #region Utility

        /// <summary>
        /// Returns a list that is reused for every payload and cleared on each call. It is only
        /// valid until the next payload is unpacked.
        /// </summary>
        private bool TryUnpackPayload(out List<NetworkMessage> networkMessages)
        {
            // Start out with an empty list
            networkMessages = payloadMessages;
            networkMessages.Clear();

            try
            {
                // Skip initial payload header
                payload.Position = HeaderSize;

                while (payload.Position < payloadSize)
                {
                    // Messages are structured equally to payloads
                    // <MessageId> + <MessageSize> + <BinaryMessage>
                    var head = payload.Position;

                    // Stops on a truncated inner header instead of reading past the declared frame
                    // end.
                    if (head + HeaderSize > payloadSize)
                    {
                        RcDebug.Log("Bundled message header exceeds payload size.");
                        return false;
                    }
                    
                    var messageId = payload.ReadInt16();
                    var messageSize = payload.ReadUInt16();
                    var messageSizeFull = HeaderSize + messageSize;

                    // The inner size is checked against the outer frame. For example, with a
                    // payload of 20, a message at 16 declaring 8 bytes would end at 28 and is
                    // rejected.
                    if (head + messageSizeFull > payloadSize)
                    {
                        RcDebug.Log("Bundled message exceeds payload size.");
                        return false;
                    }
                    var message = new NetworkMessage(socket, messageId, messageSize, payload.Buffer, head,
                        messageSizeFull);

                    payloadMessages.Add(message);

                    // Moves by the size each message declares, so whatever body it holds can never
                    // shift where the next message starts.
                    payload.Position = head + messageSizeFull;
                }

                return true;
            }
            catch (Exception exception)
            {
                RcDebug.LogFormat("Unexpected \"{0}\" whilst reading payload.", exception);
                return false;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Subclasses that override this without calling ProcessPayload stop messages from being
        /// dispatched.
        /// </summary>
        protected virtual void OnPayloadReceived()
        {
            ProcessPayload();
        }

        protected virtual void OnPayloadProcessed(bool wasSuccessful, int totalMessages)
        {
        }

        protected virtual void OnPayloadProcessFailed(Exception exception)
        {
            RcDebug.LogErrorFormat("Failed to process payload due to an unexpected {0}. Stack trace: {1}",
                exception.GetType().Name, exception.StackTrace);
        }

        protected virtual void OnMessageReceivedInternal(NetworkMessage message)
        {
            OnMessageReceived?.Invoke(message);
        }

        protected virtual void OnDisconnectedInternal()
        {
            OnDisconnected?.Invoke();
        }

        #endregion
    }
}
