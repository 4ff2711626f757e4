using System;
using System.Collections.Generic;
using System.Text;

namespace Branoria.MtProxy.Common
{
    /// <summary>
    /// Conversions between the 32-bit big-endian words of the wire and values, bytes and strings.
    /// Bytes and strings are packed four to a word, first byte highest, and the last word is
    /// padded with zeros; a string ends at its first zero byte.
    /// </summary>
    public static class NetworkByteOrderBitConverter
    {
        public static void UInt32ToByte(uint value, byte[] buffer, int offset)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        public static uint ByteToUInt32(byte[] buffer, int offset)
        {
            return ((uint)buffer[offset] << 24) | ((uint)buffer[offset + 1] << 16) | ((uint)buffer[offset + 2] << 8) | buffer[offset + 3];
        }

        public static uint[] ByteToUInt32(byte[] buffer, int offset, int size)
        {
            var words = new uint[(size + 3) / 4];
            for (var i = 0; i < size; i++)
            {
                words[i / 4] |= (uint)buffer[offset + i] << (8 * (3 - i % 4));
            }
            return words;
        }

        public static byte[] UInt32ToByte(uint[] words, int size)
        {
            var bytes = new byte[size];
            for (var i = 0; i < size; i++)
            {
                bytes[i] = (byte)(words[i / 4] >> (8 * (3 - i % 4)));
            }
            return bytes;
        }

        public static uint[] StringToUInt32(string value)
        {
            var bytes = new List<byte>(Encoding.UTF8.GetBytes(value));
            bytes.Add(0);
            return ByteToUInt32(bytes.ToArray(), 0, bytes.Count);
        }

        public static string UInt32ToString(uint[] words)
        {
            var bytes = UInt32ToByte(words, words.Length * 4);
            var length = Array.IndexOf(bytes, (byte)0);
            return Encoding.UTF8.GetString(bytes, 0, length < 0 ? bytes.Length : length);
        }
    }
}
