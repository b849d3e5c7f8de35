/*
 * Sequential reader over a byte array that keeps a read position and converts fixed-size values
 * between the buffer's declared byte order and the machine's. Every read copies bytes at the
 * position and advances it under a private SafeLock. Read<T> then reverses the bytes when the two
 * orders differ and copies a primitive, or marshals any other type, into T. Checksum feeds bytes
 * already consumed to a caller's callback, and Reset rewinds to the start.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

using Pridavan.Base.Core;

namespace Pridavan.Utility
{
    public class NetworkReader : BaseDisposable
    {
        private bool bufferIsLitteEndian;
        private byte[] mBuffer;
        private long mIndex;
        private SafeLock mLock = new SafeLock();

        public long Index
        {
            get
            {
                long val = 0;
                using (mLock.Enter())
                {
                    val = mIndex;
                }
                return val;
            }
        }

        public NetworkReader(byte[] data, Endian mode)
        {
            bufferIsLitteEndian = mode == Endian.Little;
            mBuffer = data;
            mIndex = 0;
        }

        public void Reset()
        {
            using (mLock.Enter())
            {
                mIndex = 0;
            }
        }

        /// <summary>
        /// Passes the current position as the end, so the callback sees every byte read so far.
        /// After reading 6 bytes, it gets bytes 0 to 5.
        /// </summary>
        public void Checksum(Action<byte> checkByte)
        {
            Checksum(0, mIndex, checkByte);
        }

        /// <summary>
        /// The second argument acts as an exclusive end index, not a count. Offset 2 and length 6
        /// visit bytes 2 to 5.
        /// </summary>
        public void Checksum(long offset, long length, Action<byte> checkByte)
        {
            using (mLock.Enter())
            {
                for (long i = offset; i < length; i++)
                {
                    checkByte(mBuffer[i]);
                }
            }
        }

        public byte Read()
        {
            byte result;
            using (mLock.Enter())
            {
                result = mBuffer[mIndex++];
            }
            return result;
        }

        public byte[] Read(int length)
        {
            return Read((long)length);
        }

        /// <summary>
        /// Reading past the end makes Array.Copy throw before mIndex moves, so the position is
        /// unchanged on failure.
        /// </summary>
        public byte[] Read(long length)
        {
            byte[] result = null;
            using (mLock.Enter())
            {
                result = new byte[length];
                Array.Copy(mBuffer, mIndex, result, 0, length);
                mIndex += length;
            }
            return result;
        }

        public T Read<T>()
        {
            // Calculate our size
            int len = 0;
            // Enums are sized by their underlying type, so an int-backed enum reads 4 bytes.
            // Primitives take their managed size, as NetworkWriter writes them (1 byte for a bool,
            // 2 for a char); other types use their marshalled size.
            if (typeof(T).IsEnum)
                len = Marshal.SizeOf(Enum.GetUnderlyingType(typeof(T)));
            else if (typeof(T).IsPrimitive)
                len = Buffer.ByteLength(new T[1]);
            else
                len = Marshal.SizeOf(typeof(T));

            // Copy the bits out from the buffer
            byte[] buff;
            using (mLock.Enter())
            {
                buff = new byte[len];
                Array.Copy(mBuffer, mIndex, buff, 0, len);
                mIndex += len;
            }

            // Do we need to flip the bits?
            bool sameEndian = BitConverter.IsLittleEndian == bufferIsLitteEndian;
            // The whole copy is reversed, which swaps the byte order of a single primitive. For
            // example, big-endian bytes 00 00 01 02 read on a little-endian machine give the int
            // 258.
            if (!sameEndian)
                Array.Reverse(buff);

            // A primitive is copied straight into T, so its buffer needs no pinning.
            if (typeof(T).IsPrimitive)
            {
                T[] value = new T[1];
                Buffer.BlockCopy(buff, 0, value, 0, len);
                return value[0];
            }

            // Actually puck the bits out to the reveiver buffer
            var pinnedPacket = System.Runtime.InteropServices.GCHandle.Alloc(buff, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {                
                if (typeof(T).IsEnum)
                {
                    return (T)Marshal.PtrToStructure(pinnedPacket.AddrOfPinnedObject(), Enum.GetUnderlyingType(typeof(T)));
                }
                else
                {
                    return (T)Marshal.PtrToStructure(pinnedPacket.AddrOfPinnedObject(), typeof(T));
                }
            }
            finally
            {
                pinnedPacket.Free();
            }
        }

        protected override void Dispose(bool disposing)
        {
        }
    }
}
