using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Branoria.RapidScope.Plugin;

namespace Branoria.MtProxy.Common
{
    /// <summary>
    /// One response of an API. On the wire it is 32 bytes, each field big-endian: Sender,
    /// Receivers, ParameterId, ApiToken (4 bytes each), Data, Data2 (8 bytes each).
    /// ParameterId holds the API id above <see cref="EncodeDefine.ParameterIdApiIdShiftBit"/>.
    /// An error response comes from <see cref="Node.Proxy"/> with the error code in Data and the
    /// error report number in Data2.
    /// </summary>
    public struct ResponseData
    {
        public const int Size = 32;

        public Node Sender;
        public Node Receivers;
        public uint ParameterId;
        public uint ApiToken;
        public ulong Data;
        public ulong Data2;
        /// <summary>Not sent: set from Data when an error response is read, or by the reader itself.</summary>
        public uint ErrorCode;

        public bool IsErrorData()
        {
            return Sender == Node.Proxy || ErrorCode != 0;
        }

        public byte[] ToByteArray()
        {
            var buffer = new byte[Size];
            NetworkByteOrderBitConverter.UInt32ToByte((uint)Sender, buffer, 0);
            NetworkByteOrderBitConverter.UInt32ToByte((uint)Receivers, buffer, 4);
            NetworkByteOrderBitConverter.UInt32ToByte(ParameterId, buffer, 8);
            NetworkByteOrderBitConverter.UInt32ToByte(ApiToken, buffer, 12);
            NetworkByteOrderBitConverter.UInt32ToByte((uint)(Data >> 32), buffer, 16);
            NetworkByteOrderBitConverter.UInt32ToByte((uint)Data, buffer, 20);
            NetworkByteOrderBitConverter.UInt32ToByte((uint)(Data2 >> 32), buffer, 24);
            NetworkByteOrderBitConverter.UInt32ToByte((uint)Data2, buffer, 28);
            return buffer;
        }

        public static ResponseData FromByteArray(byte[] buffer, int offset)
        {
            var responseData = new ResponseData
            {
                Sender = (Node)NetworkByteOrderBitConverter.ByteToUInt32(buffer, offset),
                Receivers = (Node)NetworkByteOrderBitConverter.ByteToUInt32(buffer, offset + 4),
                ParameterId = NetworkByteOrderBitConverter.ByteToUInt32(buffer, offset + 8),
                ApiToken = NetworkByteOrderBitConverter.ByteToUInt32(buffer, offset + 12),
                Data = ((ulong)NetworkByteOrderBitConverter.ByteToUInt32(buffer, offset + 16) << 32) | NetworkByteOrderBitConverter.ByteToUInt32(buffer, offset + 20),
                Data2 = ((ulong)NetworkByteOrderBitConverter.ByteToUInt32(buffer, offset + 24) << 32) | NetworkByteOrderBitConverter.ByteToUInt32(buffer, offset + 28),
            };
            if (responseData.Sender == Node.Proxy)
            {
                responseData.ErrorCode = (uint)responseData.Data;
            }
            return responseData;
        }
    }

    /// <summary>
    /// A record of a stream API. On the wire each record starts with two big-endian words: its
    /// kind (<see cref="SamplingDataList.Kind"/> or <see cref="ErrorReportForStreamQueue.Kind"/>)
    /// and the number of words that follow.
    /// </summary>
    public interface IStreamResult
    {
        byte[] ToByteArray();
    }

    /// <summary>
    /// One sample of the board's main loop, or, with ErrorCode set, the error that ended a stream.
    /// </summary>
    public struct SamplingData : IStreamResult
    {
        public uint Time;
        public uint Ch;
        public uint Data;
        public uint ErrorCode;
        public uint ErroReportNumber;

        public const int WordCount = 5;

        public byte[] ToByteArray()
        {
            return new SamplingDataList { this }.ToByteArray();
        }

        internal void WriteTo(byte[] buffer, int offset)
        {
            NetworkByteOrderBitConverter.UInt32ToByte(Time, buffer, offset);
            NetworkByteOrderBitConverter.UInt32ToByte(Ch, buffer, offset + 4);
            NetworkByteOrderBitConverter.UInt32ToByte(Data, buffer, offset + 8);
            NetworkByteOrderBitConverter.UInt32ToByte(ErrorCode, buffer, offset + 12);
            NetworkByteOrderBitConverter.UInt32ToByte(ErroReportNumber, buffer, offset + 16);
        }

        public static SamplingData FromByteArray(byte[] buffer, int offset)
        {
            return new SamplingData
            {
                Time = NetworkByteOrderBitConverter.ByteToUInt32(buffer, offset),
                Ch = NetworkByteOrderBitConverter.ByteToUInt32(buffer, offset + 4),
                Data = NetworkByteOrderBitConverter.ByteToUInt32(buffer, offset + 8),
                ErrorCode = NetworkByteOrderBitConverter.ByteToUInt32(buffer, offset + 12),
                ErroReportNumber = NetworkByteOrderBitConverter.ByteToUInt32(buffer, offset + 16),
            };
        }
    }

    /// <summary>
    /// Samples sent as one record: kind 0, then five words per sample (time, channel, data,
    /// error code, error report number).
    /// </summary>
    public class SamplingDataList : List<SamplingData>, IStreamResult
    {
        public const uint Kind = 0;

        public byte[] ToByteArray()
        {
            var buffer = new byte[8 + Count * SamplingData.WordCount * 4];
            NetworkByteOrderBitConverter.UInt32ToByte(Kind, buffer, 0);
            NetworkByteOrderBitConverter.UInt32ToByte((uint)(Count * SamplingData.WordCount), buffer, 4);
            for (var i = 0; i < Count; i++)
            {
                this[i].WriteTo(buffer, 8 + i * SamplingData.WordCount * 4);
            }
            return buffer;
        }

        /// <summary>
        /// Reads the header of the next stream record: its kind and its words.
        /// </summary>
        internal static uint ReadRecord(BinaryReader reader, out byte[] words)
        {
            var header = ReadExactly(reader, 8);
            var kind = NetworkByteOrderBitConverter.ByteToUInt32(header, 0);
            words = ReadExactly(reader, checked((int)NetworkByteOrderBitConverter.ByteToUInt32(header, 4) * 4));
            return kind;
        }

        private static byte[] ReadExactly(BinaryReader reader, int count)
        {
            var bytes = reader.ReadBytes(count);
            if (bytes.Length != count)
            {
                throw new EndOfStreamException("The stream ended inside a record.");
            }
            return bytes;
        }

        /// <summary>
        /// Reads the next record of a sample stream; an error report record gives one sample that
        /// carries the error.
        /// </summary>
        public static SamplingDataList Read(BinaryReader reader)
        {
            byte[] words;
            var list = new SamplingDataList();
            if (ReadRecord(reader, out words) == Kind)
            {
                for (var offset = 0; offset + SamplingData.WordCount * 4 <= words.Length; offset += SamplingData.WordCount * 4)
                {
                    list.Add(SamplingData.FromByteArray(words, offset));
                }
            }
            else
            {
                var report = ErrorReportForStreamQueue.FromWords(words);
                list.Add(new SamplingData { ErrorCode = report.ErrorCode, ErroReportNumber = report.Number });
            }
            return list;
        }
    }

    /// <summary>
    /// An error report sent as one record: kind 1, then the error code, the report number and the
    /// message as a packed string (empty for the periodic "no error" report).
    /// </summary>
    public class ErrorReportForStreamQueue : IStreamResult
    {
        public const uint Kind = 1;

        public uint ErrorCode { get; private set; }
        public uint Number { get; private set; }
        public string Message { get; private set; }

        public ErrorReportForStreamQueue(uint errorCode, uint number, string message)
        {
            ErrorCode = errorCode;
            Number = number;
            Message = message;
        }

        public byte[] ToByteArray()
        {
            var message = NetworkByteOrderBitConverter.StringToUInt32(Message ?? "");
            var buffer = new byte[16 + message.Length * 4];
            NetworkByteOrderBitConverter.UInt32ToByte(Kind, buffer, 0);
            NetworkByteOrderBitConverter.UInt32ToByte((uint)(2 + message.Length), buffer, 4);
            NetworkByteOrderBitConverter.UInt32ToByte(ErrorCode, buffer, 8);
            NetworkByteOrderBitConverter.UInt32ToByte(Number, buffer, 12);
            for (var i = 0; i < message.Length; i++)
            {
                NetworkByteOrderBitConverter.UInt32ToByte(message[i], buffer, 16 + i * 4);
            }
            return buffer;
        }

        internal static ErrorReportForStreamQueue FromWords(byte[] words)
        {
            var message = new uint[(words.Length - 8) / 4];
            for (var i = 0; i < message.Length; i++)
            {
                message[i] = NetworkByteOrderBitConverter.ByteToUInt32(words, 8 + i * 4);
            }
            return new ErrorReportForStreamQueue(
                NetworkByteOrderBitConverter.ByteToUInt32(words, 0),
                NetworkByteOrderBitConverter.ByteToUInt32(words, 4),
                NetworkByteOrderBitConverter.UInt32ToString(message));
        }

        /// <summary>
        /// Reads the next record of an error report stream; a sample record (the error that ended
        /// the stream) gives the error of its first sample.
        /// </summary>
        public static ErrorReportForStreamQueue Read(BinaryReader reader)
        {
            byte[] words;
            if (SamplingDataList.ReadRecord(reader, out words) == Kind)
            {
                return FromWords(words);
            }
            var sample = words.Length < SamplingData.WordCount * 4 ? new SamplingData() : SamplingData.FromByteArray(words, 0);
            return new ErrorReportForStreamQueue(sample.ErrorCode, sample.ErroReportNumber, null);
        }
    }

    /// <summary>
    /// The responses of a special API; the server sends the first.
    /// </summary>
    public class SpecialResultQueue : BlockingCollection<ResponseData>
    {
        public SpecialResultQueue() : this(1)
        {
        }

        public SpecialResultQueue(int boundedCapacity) : base(boundedCapacity)
        {
        }

        /// <summary>Set by a handler that has added its last response early.</summary>
        public bool WriteClosed { get; set; }
    }

    /// <summary>
    /// The responses of a single API; the server sends as many as the queue's capacity.
    /// </summary>
    public class SingleResultQueue : SpecialResultQueue
    {
        public SingleResultQueue()
        {
        }

        public SingleResultQueue(int boundedCapacity) : base(boundedCapacity)
        {
        }
    }

    /// <summary>
    /// The records of a stream API; the server sends them until the writer closes the queue.
    /// </summary>
    public class StreamResultQueue : BlockingCollection<IStreamResult>
    {
        private bool _writeClosed;

        public StreamResultQueue()
        {
        }

        public StreamResultQueue(int boundedCapacity) : base(boundedCapacity)
        {
        }

        /// <summary>Set when the reader is gone; the writer then drops its records.</summary>
        public bool ReadClosed { get; set; }

        /// <summary>Set when the writer has added its last record.</summary>
        public bool WriteClosed
        {
            get { return _writeClosed; }
            set
            {
                _writeClosed = value;
                if (value)
                {
                    CompleteAdding();
                }
            }
        }

        public void Clear()
        {
            IStreamResult result;
            while (TryTake(out result))
            {
            }
        }
    }
}
