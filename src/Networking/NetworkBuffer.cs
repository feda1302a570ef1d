/*
 * Underlies NetworkWriter and NetworkReader. Every write goes through Extend, which grows the
 * array as needed and advances the one shared position; every read goes through Take, which slices
 * at that position and advances it.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace AlvoLor.Shared.RemoteConsole.Networking
{
    /// <summary>
    /// A byte array with one position that reads and writes advance. Numbers are little-endian,
    /// and a string is its UTF-8 byte length as a UInt16 followed by those bytes.
    /// </summary>
    public class NetworkBuffer
    {
        /// <summary>
        /// May be longer than the written data, and Resize swaps in a new array, so a reference
        /// kept from earlier can be stale.
        /// </summary>
        public byte[] Buffer => buffer;

        /// <summary>
        /// Settable so NetworkWriter can go back and patch the length field, then return to the
        /// end.
        /// </summary>
        public int Position
        {
            get => position;
            set => position = value;
        }

        private byte[] buffer;
        private int position;

        public NetworkBuffer(int capacity)
        {
            buffer = new byte[capacity];
        }

        /// <summary>
        /// Wraps the given array without copying; reading starts at position 0.
        /// </summary>
        public NetworkBuffer(byte[] buffer)
        {
            this.buffer = buffer;
        }

        public void EnsureBufferSize(int size)
        {
            if (buffer.Length < size)
            {
                // Array.Resize copies the old bytes. A 256-byte buffer that must hold 300 grows to
                // 512, while one that must hold 600 grows straight to 600.
                Array.Resize(ref buffer, Math.Max(size, buffer.Length * 2));
            }
        }

        public void SeekZero()
        {
            position = 0;
        }

        #region Reading

        public byte ReadByte() => Take(1)[0];
        public bool ReadBoolean() => ReadByte() != 0;
        public short ReadInt16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public long ReadInt64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        /// <summary>
        /// Reads the two-byte length first and then that many bytes; for example 02 00 68 69 gives
        /// "hi".
        /// </summary>
        public string ReadString() => Encoding.UTF8.GetString(Take(ReadUInt16()));

        private ReadOnlySpan<byte> Take(int count)
        {
            // The span constructor throws ArgumentOutOfRangeException if fewer than count bytes
            // remain, and the position is not advanced then.
            var span = new ReadOnlySpan<byte>(buffer, position, count);
            position += count;
            return span;
        }

        #endregion

        #region Writing

        public void Write(byte value) => Extend(1)[0] = value;
        public void Write(bool value) => Write((byte) (value ? 1 : 0));
        public void Write(short value) => BinaryPrimitives.WriteInt16LittleEndian(Extend(2), value);
        public void Write(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Extend(2), value);
        public void Write(long value) => BinaryPrimitives.WriteInt64LittleEndian(Extend(8), value);

        public void Write(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            // Writes the two-byte byte-count prefix, so "hi" becomes 02 00 followed by its two
            // bytes.
            Write((ushort) bytes.Length);
            Write(bytes);
        }

        public void Write(byte[] data) => Write(data, 0, data.Length);
        public void Write(byte[] data, int offset, int count) => data.AsSpan(offset, count).CopyTo(Extend(count));

        private Span<byte> Extend(int count)
        {
            // Growing first guarantees the span below fits inside the array.
            EnsureBufferSize(position + count);
            var span = new Span<byte>(buffer, position, count);
            position += count;
            return span;
        }

        #endregion
    }
}
