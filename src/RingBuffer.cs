/*
 * Only a read position and a count are kept; writes derive their position from them, and each copy
 * splits at most once, where the array ends.
 */
using System;

namespace Restreamer
{
    /// <summary>
    /// First-in, first-out byte buffer of a fixed capacity that wraps around its end.
    /// </summary>
    class RingBuffer
    {
        byte[] buffer;
        int readPosition;
        int count;

        public RingBuffer(int capacity)
        {
            buffer = new byte[capacity];
        }

        public int GetMaxWriteSize()
        {
            return buffer.Length - count;
        }

        public int GetMaxReadSize()
        {
            return count;
        }

        public void WriteBinary(byte[] data, int length)
        {
            // Callers must keep length within GetMaxWriteSize. With capacity 10, readPosition 7
            // and count 2, writing 3 bytes starts at 9: first is 1 byte at index 9, and the other
            // 2 go to indexes 0 and 1.
            int writePosition = (readPosition + count) % buffer.Length;
            int first = Math.Min(length, buffer.Length - writePosition);
            Array.Copy(data, 0, buffer, writePosition, first);
            Array.Copy(data, first, buffer, 0, length - first);
            count += length;
        }

        public void ReadBinary(byte[] dest, int length)
        {
            int first = Math.Min(length, buffer.Length - readPosition);
            Array.Copy(buffer, readPosition, dest, 0, first);
            Array.Copy(buffer, 0, dest, first, length - first);
            readPosition = (readPosition + length) % buffer.Length;
            count -= length;
        }
    }
}
