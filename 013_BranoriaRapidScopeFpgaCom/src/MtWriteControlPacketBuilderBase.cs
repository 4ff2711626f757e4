/*
 * Builds Mt control-write packets from a sender, an address and a data word.
 * MtWriteControlPacketBuilderBase.SetField fills a fixed header, optionally writes the address
 * bytes to Addr 2 and Addr 3, writes Data to the control code given by the subclass, and ends with
 * a NODATA write from the base class. Each subclass only answers the two abstract hooks.
 */
using Branoria.RapidScope.Plugin;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Branoria.RapidScope.FpgaCom
{
    public abstract class MtWriteControlPacketBuilderBase : CommandPacketBuilderBase
    {
        public enum Parameter : int
        {
            Sender = 0,
            Address,
            Data,
            // 必ず一番最後にする
            Size
        }

        /// <summary>
        /// Chooses how many address commands precede the control write: none, the low byte only, or
        /// both bytes.
        /// </summary>
        protected abstract AcadrNeed IsAcadrNeeded();

        protected abstract UInt16 GetControlCommand();

        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            // No receivers or user data are set here, unlike the read builders, which take a
            // Receivers argument.
            packet.Sender = (Node)args[(int)Parameter.Sender];
            packet.CommandType = (CommandType)0x00003906;
            packet.CodeType = 2;
            packet.NumCycle = 1;
            packet.LoopControl = 1;
            packet.ProgramUpdate = 1;
            List<BatchCommand> commandList = new List<BatchCommand>();

            // LowOnly adds one address command and LowAndHigh adds two; NotNeeded skips both.
            if (this.IsAcadrNeeded() != AcadrNeed.NotNeeded)
            {
                BatchCommand ctrlreg112Command = new BatchCommand()
                {
                    Command1 = (byte)CommandType.CONTROL_SYSTEM_REG_COMMAND,
                    Command2 = (byte)Command2.NODATA,
                    Addr = 0x0002,
                    Data = (ushort)(args[(int)Parameter.Address] % 256)
                };
                commandList.Add(ctrlreg112Command);

                // Unlike the read base, which always sends the Addr 3 command once any address is
                // needed, this base omits it under LowOnly.
                if(this.IsAcadrNeeded() == AcadrNeed.LowAndHigh)
                {
                    // The high byte is Address / 0x100 mod 256, so 0x1234 gives 0x12 here and 0x34
                    // in the low command.
                    BatchCommand ctrlreg112CommandHighAcadr = new BatchCommand()
                    {
                        Command1 = (byte)CommandType.CONTROL_SYSTEM_REG_COMMAND,
                        Command2 = (byte)Command2.NODATA,
                        Addr = 0x0003,
                        Data = (ushort)(args[(int)Parameter.Address] / 0x100 % 256)
                    };
                    commandList.Add(ctrlreg112CommandHighAcadr);
                }
            }

            // Added after any address commands, with the subclass code in Addr and the caller's
            // full 32-bit data word.
            BatchCommand ctrlreg113Command = new BatchCommand()
            {
                Command1 = (byte)CommandType.CONTROL_SYSTEM_REG_COMMAND,
                Command2 = (byte)Command2.NODATA,
                Addr = GetControlCommand(),
                Data = (UInt32)args[(int)Parameter.Data]
            };
            commandList.Add(ctrlreg113Command);

            // Every packet ends with this NODATA write, so the list holds two to four commands
            // depending on the address mode.
            BatchCommand nodataCommand = base.CreateWriteValueBatchCommand(Command2.NODATA, 0);
            commandList.Add(nodataCommand);

            packet.BatchCommands = commandList.ToArray();
        }
    }

    /// <summary>
    /// Writes Data to control code 1 with no address commands, which gives a two-command packet.
    /// </summary>
    public class MtWriteControlCommandPacketBuilder : MtWriteControlPacketBuilderBase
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

    public class MtWriteAcadrLowCommandPacketBuilder : MtWriteControlPacketBuilderBase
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

    public class MtWriteAcadrHighCommandPacketBuilder : MtWriteControlPacketBuilderBase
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
    /// With LowOnly, the low address byte goes to Addr 2 before Data is written to control code 4,
    /// three commands in all.
    /// </summary>
    public class MtWriteDebugRegisterCommandPacketBuilder : MtWriteControlPacketBuilderBase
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

    public class MtWriteCpuRegisterCommandPacketBuilder : MtWriteControlPacketBuilderBase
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
    public class MtWriteMemoryRawCommandPacketBuilder : MtWriteControlPacketBuilderBase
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
