/*
 * Builds the same single write command as the dummy-writing memory builder, with address and data
 * in one batch command and a size code and external-memory flag in Command2. No NODATA command
 * follows, so the packet holds exactly one batch command.
 */
using Branoria.MtProxy.Common;
using Branoria.RapidScope.Plugin;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Branoria.RapidScope.FpgaCom
{
    public class MtInterruptWriteMemoryNoDummyCommandPacketBuilder : CommandPacketBuilderBase
    {
        public enum Parameter : int
        {
            Sender = 0,
            Address,
            Data,
            DataSize,
            // 必ず一番最後にする
            Size
        }

        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            packet.Sender = (Node)args[(int)Parameter.Sender];
            packet.CommandType = (CommandType)0x00003906;
            packet.CodeType = 2;
            packet.NumCycle = 1;
            packet.LoopControl = 1;
            packet.ProgramUpdate = 1;
            // The address goes into user data unchanged, and its full 32-bit value decides the
            // external flag, while Addr receives it cast to 16 bits.
            packet.AdditionalUserData = args[(int)Parameter.Address];

            List<BatchCommand> commandList = new List<BatchCommand>();
            bool isExtmemAccess = MtProxyConstants.ExtmemStartAddress <= args[(int)Parameter.Address];

            BatchCommand ctrlreg112Command = new BatchCommand()
            {
                Command1 = (byte)0x00000030,
                Command2 = (byte)0x00000040,
                Addr = (ushort)args[(int)Parameter.Address],
                Data = args[(int)Parameter.Data]
            };

            // 書込みサイズオプション
            switch (args[(int)Parameter.DataSize])
            {
                // Byte counts 1 to 4 map to 0x00, 0x02, 0x04 and 0x06, so a four-byte write gives
                // Command2 0x46, or 0xC6 for an external address.
                case 1:
                    ctrlreg112Command.Command2 |= 0x00;
                    break;
                case 2:
                    ctrlreg112Command.Command2 |= 0x02;
                    break;
                case 3:
                    ctrlreg112Command.Command2 |= 0x04;
                    break;
                case 4:
                    ctrlreg112Command.Command2 |= 0x06;
                    break;
                default:
                    // A DataSize of 0 or above 4 throws ArgumentException before any batch command
                    // is stored in the packet.
                    throw new ArgumentException();
            }
            if (isExtmemAccess)
            {
                ctrlreg112Command.Command2 |= 0x80;
            }
            commandList.Add(ctrlreg112Command);

            packet.BatchCommands = commandList.ToArray();
        }
    }
}
