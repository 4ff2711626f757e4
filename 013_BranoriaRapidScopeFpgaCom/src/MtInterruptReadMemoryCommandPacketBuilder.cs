/*
 * Builds memory-read and control-read packets for the Mt interface.
 * MtInterruptReadMemoryCommandPacketBuilder splits a read of any byte count into chunks of at most
 * four bytes, and AddReadMemoryCommand turns each chunk into one batch command with size bits and
 * an external-memory flag. MtReadControlPacketBuilderBase builds a fixed header and optionally two
 * commands that carry address bytes, followed by a final special read. Each subclass only chooses,
 * through IsAcadrNeeded and GetControlCommand, whether the address commands appear and which
 * control code lands in Addr of the final command.
 */
using Branoria.MtProxy.Common;
using Branoria.RapidScope.Plugin;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Branoria.RapidScope.FpgaCom
{
    public class MtInterruptReadMemoryCommandPacketBuilder : CommandPacketBuilderBase
    {
        public enum Parameter : int
        {
            Sender = 0,
            Receivers,
            Address,
            DataSize,
            // 必ず一番最後にする
            Size
        }

        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            packet.Sender = (Node)args[(int)Parameter.Sender];
            packet.Receivers = (Node)args[(int)Parameter.Receivers];
            packet.CommandType = (CommandType)0x00003505;
            packet.CodeType = 2;
            packet.NumCycle = 1;
            packet.LoopControl = 1;
            packet.ProgramUpdate = 1;
            // Header user data keeps 5 in bits 16 and up and ORs the full Address argument into
            // the low bits; for example address 0x1234 gives 0x00051234.
            packet.AdditionalUserData = (0x5u << 16) | args[(int)Parameter.Address];
            List<BatchCommand> commandList = new List<BatchCommand>();

            // The external-memory test uses the full 32-bit address before it is cast to the
            // 16-bit readAddress, and the same flag applies to every chunk of this read.
            bool isExtmemAccess = MtProxyConstants.ExtmemStartAddress <= args[(int)Parameter.Address];
            ushort readAddress = (ushort)args[(int)Parameter.Address];
            int readSize = (int)args[(int)Parameter.DataSize];

            // Emits one command per chunk of at most four bytes. A DataSize of 10 at address 0x100
            // gives chunks of 4, 4 and 2 bytes at 0x100, 0x104 and 0x108. A DataSize of 0 adds
            // nothing, which leaves BatchCommands as an empty array.
            while(0 < readSize)
            {
                int tmpSize;
                if (4 < readSize)
                {
                    tmpSize = 4;
                }
                else
                {
                    tmpSize = readSize;
                }
                this.AddReadMemoryCommand(commandList, isExtmemAccess, readAddress, tmpSize);
                // Advancing by the chunk size keeps the chunks contiguous. The loop ends exactly
                // at zero because tmpSize never exceeds what is left.
                readAddress += (ushort)tmpSize;
                readSize -= tmpSize;
            }

            packet.BatchCommands = commandList.ToArray();
        }

        /// <summary>
        /// Appends one read command for a chunk of one to four bytes. The size code goes into
        /// Command2 as (size - 1) * 2, and bit 7 marks an external-memory address.
        /// </summary>
        protected void AddReadMemoryCommand(List<BatchCommand> commandList, bool isExtmemAccess, ushort readAddress, int readSize)
        {
            BatchCommand ctrlreg113Command = new BatchCommand()
            {
                Command1 = (byte)0x00000030,
                Command2 = (byte)0x00000041,
            };
            // 読出しサイズオプション
            switch (readSize)
            {
                // Size 1 leaves the base value 0x41. Size 4 gives 0x41 | 0x06 = 0x47, which
                // becomes 0xC7 with the external flag.
                case 1:
                    ctrlreg113Command.Command2 |= 0x00;
                    break;
                case 2:
                    ctrlreg113Command.Command2 |= 0x02;
                    break;
                case 3:
                    ctrlreg113Command.Command2 |= 0x04;
                    break;
                case 4:
                    ctrlreg113Command.Command2 |= 0x06;
                    break;
                default:
                    // Sizes outside 1 to 4 throw; SetField only passes chunk sizes within that
                    // range.
                    throw new ArgumentException();
            }
            if (isExtmemAccess)
            {
                ctrlreg113Command.Command2 |= 0x80;
            }
            ctrlreg113Command.Addr = readAddress;
            commandList.Add(ctrlreg113Command);
        }
    }

    /// <summary>
    /// Shared builder for Mt control reads. Subclasses supply only the two abstract hooks, and
    /// SetField assembles the packet, so the command order is the same for every subclass.
    /// </summary>
    public abstract class MtReadControlPacketBuilderBase : CommandPacketBuilderBase
    {
        public enum Parameter : int
        {
            Sender = 0,
            Receivers,
            Address,            
            ApiID,
            // 必ず一番最後にする
            Size
        }

        /// <summary>
        /// Decides whether the address commands precede the final read and, if so, whether the
        /// second one carries the high address byte or zero.
        /// </summary>
        protected abstract AcadrNeed IsAcadrNeeded();

        /// <summary>
        /// Control code placed in Addr of the final READ_FPGA_SPECIAL command.
        /// </summary>
        protected abstract UInt16 GetControlCommand();

        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            packet.Sender = (Node)args[(int)Parameter.Sender];
            packet.Receivers = (Node)args[(int)Parameter.Receivers];
            packet.CommandType = (CommandType)0x3505;
            packet.CodeType = 2;
            packet.NumCycle = 1;
            packet.LoopControl = 1;
            packet.ProgramUpdate = 1;
            // ApiID goes to bits 16 and up and the Address argument is OR-ed into the low bits, so
            // ApiID 2 with address 0x40 gives 0x00020040.
            packet.AdditionalUserData = (UInt32)((args[(int)Parameter.ApiID] << 16) | args[(int)Parameter.Address]);
            List<BatchCommand> commandList = new List<BatchCommand>();

            // Whenever address commands are needed, both are added, writing to Addr 2 and Addr 3.
            // The low byte is Address mod 256, so 0x1234 gives 0x34.
            if(this.IsAcadrNeeded() != AcadrNeed.NotNeeded)
            {
                BatchCommand ctrlreg112Command = new BatchCommand()
                {
                    Command1 = (byte)CommandType.CONTROL_SYSTEM_REG_COMMAND,
                    Command2 = (byte)Command2.NODATA,
                    Addr = 0x0002,
                    Data = (ushort)(args[(int)Parameter.Address] % 256)
                };
                commandList.Add(ctrlreg112Command);

                // Under LowOnly this second command is still sent, but with data 0. Only
                // LowAndHigh sends the next byte, so 0x1234 gives 0x12 here.
                BatchCommand ctrlreg112CommandHighAcadr = new BatchCommand()
                {
                    Command1 = (byte)CommandType.CONTROL_SYSTEM_REG_COMMAND,
                    Command2 = (byte)Command2.NODATA,
                    Addr = 0x0003,
                    Data = this.IsAcadrNeeded() == AcadrNeed.LowAndHigh?(ushort)((args[(int)Parameter.Address] >> 8) % 256):(ushort)0
                };
                commandList.Add(ctrlreg112CommandHighAcadr);
            }

            // Added last, after any address commands; its Data keeps its default value.
            BatchCommand ctrlreg113Command = new BatchCommand()
            {
                Command1 = (byte)CommandType.CONTROL_SYSTEM_REG_COMMAND,
                Command2 = (byte)Command2.READ_FPGA_SPECIAL,
                Addr = this.GetControlCommand()
            };
            commandList.Add(ctrlreg113Command);

            packet.BatchCommands = commandList.ToArray();
        }
    }

    /// <summary>
    /// Control code 0 with no address commands, so the packet holds a single batch command.
    /// </summary>
    public class MtReadIdCommandPacketBuilder : MtReadControlPacketBuilderBase
    {
        protected override AcadrNeed IsAcadrNeeded()
        {
            return AcadrNeed.NotNeeded;
        }

        protected override UInt16 GetControlCommand()
        {
            return 0;
        }
    }

    public class MtReadStatusCommandPacketBuilder : MtReadControlPacketBuilderBase
    {
        protected override AcadrNeed IsAcadrNeeded()
        {
            return AcadrNeed.NotNeeded;
        }

        protected override UInt16 GetControlCommand()
        {
            return 1;
        }
    }

    public class MtReadAcadrLowCommandPacketBuilder : MtReadControlPacketBuilderBase
    {
        protected override AcadrNeed IsAcadrNeeded()
        {
            return AcadrNeed.NotNeeded;
        }

        protected override UInt16 GetControlCommand()
        {
            return 2;
        }
    }

    public class MtReadAcadrHighCommandPacketBuilder : MtReadControlPacketBuilderBase
    {
        protected override AcadrNeed IsAcadrNeeded()
        {
            return AcadrNeed.NotNeeded;
        }

        protected override UInt16 GetControlCommand()
        {
            return 3;
        }
    }

    /// <summary>
    /// LowOnly, so the packet carries the low address byte at Addr 2, a zero at Addr 3, and then
    /// the read with code 4, three commands in all; the CPU register reader below differs only in
    /// using code 5.
    /// </summary>
    public class MtReadDebugRegisterCommandPacketBuilder : MtReadControlPacketBuilderBase
    {
        protected override AcadrNeed IsAcadrNeeded()
        {
            return AcadrNeed.LowOnly;
        }

        protected override UInt16 GetControlCommand()
        {
            return 4;
        }
    }

    public class MtReadCpuRegisterCommandPacketBuilder : MtReadControlPacketBuilderBase
    {
        protected override AcadrNeed IsAcadrNeeded()
        {
            return AcadrNeed.LowOnly;
        }

        protected override UInt16 GetControlCommand()
        {
            return 5;
        }
    }
    public class MtReadMemoryRawCommandPacketBuilder : MtReadControlPacketBuilderBase
    {
        protected override AcadrNeed IsAcadrNeeded()
        {
            return AcadrNeed.NotNeeded;
        }

        protected override UInt16 GetControlCommand()
        {
            return 6;
        }
    }
}
