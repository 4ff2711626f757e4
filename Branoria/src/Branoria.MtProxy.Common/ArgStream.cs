using System;
using System.Collections.Generic;
using System.IO;
using Branoria.RapidScope.Plugin;

namespace Branoria.MtProxy.Common
{
    /// <summary>
    /// The words of a request, read in order: API type, API id, token, then the API's arguments.
    /// </summary>
    public interface IArgStream
    {
        uint ReadUInt();
        Node ReadNode();
        /// <summary>A string packed into the following words, up to its zero byte.</summary>
        string ReadString();
        /// <summary>size bytes packed into the following (size + 3) / 4 words.</summary>
        byte[] ReadBytes(int size);
        /// <summary>Ends reading: the handler has taken all its arguments.</summary>
        void ReadFinished();
        /// <summary>Starts again at the first word.</summary>
        void Rewind();
    }

    /// <summary>
    /// Reads the words of a request from the first length bytes of a stream.
    /// </summary>
    public class ArgStream : IArgStream, IDisposable
    {
        private readonly Stream _stream;
        private readonly long _start;
        private readonly long _end;
        private bool _finished;

        public ArgStream(Stream stream, int length)
        {
            _stream = stream;
            _start = stream.Position;
            _end = _start + length;
        }

        public uint ReadUInt()
        {
            if (_finished)
            {
                throw new InvalidApiParameterException("Argument read after the end of the arguments.");
            }
            var word = new byte[4];
            if (_end - _stream.Position < word.Length || _stream.Read(word, 0, word.Length) != word.Length)
            {
                throw new InvalidApiParameterException("Too few arguments.");
            }
            return NetworkByteOrderBitConverter.ByteToUInt32(word, 0);
        }

        public Node ReadNode()
        {
            return (Node)ReadUInt();
        }

        public string ReadString()
        {
            var words = new List<uint>();
            uint word;
            do
            {
                word = ReadUInt();
                words.Add(word);
            }
            while ((word & 0xFF000000) != 0 && (word & 0x00FF0000) != 0 && (word & 0x0000FF00) != 0 && (word & 0x000000FF) != 0);
            return NetworkByteOrderBitConverter.UInt32ToString(words.ToArray());
        }

        public byte[] ReadBytes(int size)
        {
            if (size < 0)
            {
                throw new InvalidApiParameterException(string.Format("Invalid data size: {0}", size));
            }
            var words = new uint[(size + 3) / 4];
            for (var i = 0; i < words.Length; i++)
            {
                words[i] = ReadUInt();
            }
            return NetworkByteOrderBitConverter.UInt32ToByte(words, size);
        }

        public void ReadFinished()
        {
            _finished = true;
        }

        public void Rewind()
        {
            _stream.Position = _start;
            _finished = false;
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}
