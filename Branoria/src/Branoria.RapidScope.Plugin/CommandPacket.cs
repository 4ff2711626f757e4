using System;
using System.Collections.Generic;
using System.Linq;
using Branoria.MtProxy.Common;

namespace Branoria.RapidScope.Plugin
{
    public delegate void InterruptResponseCallbackEventHandler(ref ResponseData responseData);

    /// <summary>
    /// A command to the FPGA board: a header and its batch commands.
    /// </summary>
    public struct CommandPacket
    {
        public const byte Header = 0x02;
        public const byte Footer = 0x1A;
        /// <summary>Bytes before the batch commands: header, length, type, request id, code
        /// type, cycles, loop control, program update and the number of batch commands (2).</summary>
        public const int HeaderSize = 13;
        public const int BatchCommandSize = 8;

        public Node Sender;
        public Node Receivers;
        public CommandType CommandType;
        public byte CodeType;
        public byte NumCycle;
        public byte LoopControl;
        public byte ProgramUpdate;
        public BatchCommand[] BatchCommands;
        /// <summary>Goes into the response's ParameterId: API id in the upper 16 bits.</summary>
        public uint AdditionalUserData;
        public uint ApiToken;
        public ushort RequestId;
        /// <summary>Receives the board's response, if the caller waits for it.</summary>
        public SingleResultQueue InterruptResponseQueue;
        /// <summary>Called with the board's response.</summary>
        public InterruptResponseCallbackEventHandler InterruptResponseCallback;

        /// <summary>
        /// Names of the Command1 codes, for the log; codes without a name show as numbers.
        /// </summary>
        public static readonly Dictionary<Command1, string> Command1NameTable =
            Enumerable.Range(0, 256).ToDictionary(
                c => (Command1)c,
                c => Enum.IsDefined(typeof(Command1), (byte)c) ? ((Command1)c).ToString() : string.Format("0x{0:X2}", c));

        /// <summary>
        /// A packet is valid once a builder has set its batch commands (possibly none) and its
        /// length fits the length field.
        /// </summary>
        public bool IsValid
        {
            get { return BatchCommands != null && GetSize() <= ushort.MaxValue; }
        }

        public uint GetSize()
        {
            return (uint)(HeaderSize + BatchCommandSize * (BatchCommands == null ? 0 : BatchCommands.Length) + 1);
        }

        /// <summary>
        /// The packet as the board reads it. Multi-byte fields are little-endian:
        /// 0x02, length (2), command type (2), request id (2), code type, cycles, loop control,
        /// program update, number of batch commands (2), then each batch command as Command1,
        /// Command2, Addr (2), Data (4), and 0x1A.
        /// </summary>
        public byte[] ToBinary()
        {
            var size = GetSize();
            var data = new byte[size];
            var commands = BatchCommands ?? new BatchCommand[0];
            data[0] = Header;
            data[1] = (byte)size;
            data[2] = (byte)(size >> 8);
            data[3] = (byte)CommandType;
            data[4] = (byte)((uint)CommandType >> 8);
            data[5] = (byte)RequestId;
            data[6] = (byte)(RequestId >> 8);
            data[7] = CodeType;
            data[8] = NumCycle;
            data[9] = LoopControl;
            data[10] = ProgramUpdate;
            data[11] = (byte)commands.Length;
            data[12] = (byte)(commands.Length >> 8);
            var offset = HeaderSize;
            foreach (var command in commands)
            {
                data[offset] = command.Command1;
                data[offset + 1] = command.Command2;
                data[offset + 2] = (byte)command.Addr;
                data[offset + 3] = (byte)(command.Addr >> 8);
                for (var i = 0; i < 4; i++)
                {
                    data[offset + 4 + i] = (byte)(command.Data >> (8 * i));
                }
                offset += BatchCommandSize;
            }
            data[offset] = Footer;
            return data;
        }

        /// <summary>
        /// This packet with the other's batch commands appended; the header stays this one's,
        /// and the response goes to both packets' callbacks.
        /// </summary>
        public CommandPacket Merge(ref CommandPacket other)
        {
            var merged = this;
            merged.BatchCommands = (BatchCommands ?? new BatchCommand[0]).Concat(other.BatchCommands ?? new BatchCommand[0]).ToArray();
            merged.InterruptResponseCallback += other.InterruptResponseCallback;
            return merged;
        }

        public CommandPacket Merge(CommandPacket other)
        {
            return Merge(ref other);
        }
    }

    /// <summary>
    /// Fills a command packet from the arguments of one kind of command.
    /// </summary>
    public abstract class CommandPacketBuilderBase
    {
        protected abstract void SetField(ref CommandPacket packet, params uint[] args);

        internal CommandPacket Build(uint[] args)
        {
            var packet = new CommandPacket();
            SetField(ref packet, args);
            return packet;
        }

        /// <summary>
        /// A batch command that writes a value into the table Command2 names.
        /// </summary>
        protected BatchCommand CreateWriteValueBatchCommand(Command2 command2, uint value)
        {
            return new BatchCommand
            {
                Command1 = (byte)Command1.WriteValue,
                Command2 = (byte)command2,
                Addr = 0,
                Data = value
            };
        }
    }

    /// <summary>
    /// Makes packets with one builder.
    /// </summary>
    public class CommandPacketDirector
    {
        private readonly CommandPacketBuilderBase _builder;

        public CommandPacketDirector(CommandPacketBuilderBase builder)
        {
            _builder = builder;
        }

        public CommandPacket Construct(params uint[] args)
        {
            return _builder.Build(args);
        }
    }
}
