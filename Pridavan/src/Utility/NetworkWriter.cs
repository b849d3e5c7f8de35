/*
 * Builds an outgoing byte sequence in a growable list: callers append raw bytes, primitive or enum
 * values and padding in the order the message needs, then take the result from GetBuffer, which
 * returns a new array of everything written so far. Multi-byte values come from BitConverter and
 * are reversed whenever the host byte order differs from the order chosen at construction.
 * Checksum lets a caller-supplied action read back a range of the written bytes to build a check
 * value without changing them.
 */
using Pridavan.Base.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pridavan.Utility
{
    /// <summary>
    /// 字节序
    /// </summary>
    public enum Endian
    {
        /// <summary>
        /// 小端序
        /// </summary>
        Little,
        /// <summary>
        /// 大端序
        /// </summary>
        Big,
    }

    /// <summary>
    /// 网络数据写入工具
    /// </summary>
    public class NetworkWriter : BaseDisposable
    {
        /// <summary>
        /// True when multi-byte values must be stored least significant byte first; Write&lt;T&gt;
        /// compares it with the host order to decide whether to reverse.
        /// </summary>
        bool bufferIsLitteEndian;

        List<byte> mBuffer;

        /// <summary>
        /// 网络工具写入
        /// </summary>
        /// <param name="mode"></param>
        public NetworkWriter(Endian mode)
        {
            bufferIsLitteEndian = mode == Endian.Little;
            mBuffer = new List<byte>();
        }
        /// <summary>
        /// 获取字节数组
        /// </summary>
        /// <returns></returns>
        public byte[] GetBuffer() => mBuffer.ToArray();

        /// <summary>
        /// 获取校验码
        /// </summary>
        /// <param name="checkByte"></param>
        public void Checksum(System.Action<byte> checkByte)
        {
            Checksum(0, mBuffer.Count, checkByte);
        }

        /// <summary>
        /// 获取校验码
        /// </summary>
        /// <param name="offset">起始位置</param>
        /// <param name="length">获取长度</param>
        /// <param name="checkByte">逐个字节检验的操作</param>
        public void Checksum(int offset, int length, System.Action<byte> checkByte)
        {
            // The range is not clamped, so an offset plus length past the written count throws
            // from the list indexer.
            for (int i = offset; i < offset + length; i++)
            {
                checkByte.Invoke(mBuffer[i]);
            }
        }
        /// <summary>
        /// 写入填充数据
        /// </summary>
        /// <param name="block">长度 byte</param>
        /// <param name="padding">填充数据</param>
        public void WritePadding(int block, byte padding)
        {
            int parity = 0;
            // parity is the written count modulo block; for example, with 13 bytes written and
            // block 4, parity is 1 and the loop adds 3 bytes to reach 16, while a count that is
            // already a multiple adds nothing.
            Math.DivRem(mBuffer.Count, block, out parity);
            if (parity > 0)
            {
                for (int i = block; i > parity; i--)
                {
                    mBuffer.Add(padding);
                }
            }
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="data">字节数据</param>
        public void Write(byte data)
        {
            mBuffer.Add(data);
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="data">数据</param>
        public void Write(byte[] data)
        {
            mBuffer.AddRange(data);
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="offset">写入位置</param>
        /// <param name="length">写入长度</param>
        public void Write(byte[] data, int offset, int length)
        {
            // Copies just the requested slice; Array.Copy throws if offset plus length runs past
            // the source array.
            byte[] buffer = new byte[length];
            Array.Copy(data, offset, buffer, 0, length);
            mBuffer.AddRange(buffer);
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="val">数据</param>
        public void Write<T>(T val)
        {
            byte[] buffer = null;
            // Enums are written as their underlying integral type; byte-backed enums are handled
            // directly because BitConverter has no GetBytes overload for a single byte.
            if (typeof(T).IsEnum)
            {
                Type UnderType = Enum.GetUnderlyingType(typeof(T));
                if (UnderType.FullName == "System.Byte")
                {
                    buffer = new byte[] { (byte)Convert.ChangeType(val, UnderType) };
                }
                else
                {
                    var method = typeof(BitConverter).GetMethod("GetBytes", new Type[] { UnderType });
                    buffer = (byte[])method.Invoke(null, new object[] { val });
                }

            }
            else
            {
                // T must be a type with a matching BitConverter.GetBytes overload, such as int or
                // double.
                var method = typeof(BitConverter).GetMethod("GetBytes", new Type[] { typeof(T) });
                buffer = (byte[])method.Invoke(null, new object[] { val });
            }


            // For example, writing int 0x01020304 with Endian.Big on a little-endian host gives 04
            // 03 02 01 from GetBytes, reversed here to 01 02 03 04.
            if (BitConverter.IsLittleEndian != bufferIsLitteEndian)
            {
                Array.Reverse(buffer);
            }
            mBuffer.AddRange(buffer);
        }

        /// <summary>
        /// 释放托管资源
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
        }
    }
}
