/*
 * Builds one packet that steps the target and reads back its state. SetField fills the header,
 * then three helpers append to a shared list in a fixed order: the step command, then
 * address-select and special-read pairs, then a status read and a trailing NODATA write. The batch
 * commands follow the order of the helper calls, so reordering the calls changes the packet.
 */
using Branoria.RapidScope.Plugin;
using System.Collections.Generic;
using System.Linq;

namespace Branoria.RapidScope.FpgaCom
{
    public class MtStepInCommandPacketBuilder : CommandPacketBuilderBase
    {
        public enum Parameter : int
        {
            Sender = 0,
            Receivers,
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
            // Fixed user data 0x04020000; unlike the Mt control reads, it carries no
            // caller-supplied address or API id.
            packet.AdditionalUserData = 0x04020000;
            List<BatchCommand> commandList = new List<BatchCommand>();

            this.AddStepInCommand(commandList);
            this.AddReadPcCommand(commandList);
            this.AddReadCpuStatusCommand(commandList);

            packet.BatchCommands = commandList.ToArray();
        }

        /// <summary>
        /// Appends one NODATA command with Addr 1 and data 8.
        /// </summary>
        protected void AddStepInCommand(List<BatchCommand> commandList)
        {
            BatchCommand ctrlreg112Command = new BatchCommand()
            {
                Command1 = (byte)CommandType.CONTROL_SYSTEM_REG_COMMAND,
                Command2 = (byte)Command2.NODATA,
                Addr = 0x0001,
                Data = 0x0008
            };
            commandList.Add(ctrlreg112Command);
        }

        /// <summary>
        /// Appends five commands. Addr 2 and Addr 3 are set to 0 and a special read with code 5
        /// follows; then Addr 2 is set to 1 and a second special read with code 5 follows, so the
        /// two reads differ only in the low address byte.
        /// </summary>
        protected void AddReadPcCommand(List<BatchCommand> commandList)
        {
            BatchCommand ctrlreg112CommandAcadrLow = new BatchCommand()
            {
                Command1 = (byte)CommandType.CONTROL_SYSTEM_REG_COMMAND,
                Command2 = (byte)Command2.NODATA,
                Addr = 0x0002,
                Data = 0x0000,
            };
            commandList.Add(ctrlreg112CommandAcadrLow);
            BatchCommand ctrlreg112CommandAcadrHigh = new BatchCommand()
            {
                Command1 = (byte)CommandType.CONTROL_SYSTEM_REG_COMMAND,
                Command2 = (byte)Command2.NODATA,
                Addr = 0x0003,
                Data = 0x0000,
            };
            commandList.Add(ctrlreg112CommandAcadrHigh);
            BatchCommand readCpuStatusCommand = new BatchCommand()
            {
                Command1 = (byte)CommandType.CONTROL_SYSTEM_REG_COMMAND,
                Command2 = (byte)Command2.READ_FPGA_SPECIAL,
                Addr = 0x0005
            };
            commandList.Add(readCpuStatusCommand);

            BatchCommand ctrlreg112CommandRunning = new BatchCommand()
            {
                Command1 = (byte)CommandType.CONTROL_SYSTEM_REG_COMMAND,
                Command2 = (byte)Command2.NODATA,
                Addr = 0x0002,
                Data = 0x0001
            };
            commandList.Add(ctrlreg112CommandRunning);
            BatchCommand readRunningCommand = new BatchCommand()
            {
                Command1 = (byte)CommandType.CONTROL_SYSTEM_REG_COMMAND,
                Command2 = (byte)Command2.READ_FPGA_SPECIAL,
                Addr = 0x0005
            };
            commandList.Add(readRunningCommand);
        }

        /// <summary>
        /// Appends a special read with code 1 and then the NODATA write from the base class, which
        /// closes the list, so a StepIn packet holds eight batch commands in total.
        /// </summary>
        protected void AddReadCpuStatusCommand(List<BatchCommand> commandList)
        {
            BatchCommand readCpuStatusCommand = new BatchCommand()
            {
                Command1 = (byte)CommandType.CONTROL_SYSTEM_REG_COMMAND,
                Command2 = (byte)Command2.READ_FPGA_SPECIAL,
                Addr = 0x0001
            };
            commandList.Add(readCpuStatusCommand);

            BatchCommand nodataCommand = base.CreateWriteValueBatchCommand(Command2.NODATA, 0);
            commandList.Add(nodataCommand);
        }
    }
}
