/*
 * Pairs a byte array with the count of valid bytes in it, so a reused or oversized buffer can
 * carry a shorter payload without copying.
 */
using System;

namespace Pridavan.Base.Networking
{
    public class VDataBuffer
    {
        public byte[] Data { get; private set; }
        public int Length { get; private set; }

        public VDataBuffer(byte[] data)
        {
            this.Data = data;
            this.Length = data.Length;
        }

        public VDataBuffer(byte[] data, int length)
        {
            // A length equal to data.Length is accepted; only a larger length throws.
            if (length > data.Length)
            {
                throw new ArgumentOutOfRangeException("length", "length cannot be longer then data buffer size");
            }

            this.Data = data;
            this.Length = length;
        }
    }
}
