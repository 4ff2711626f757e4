/*
 * Builds a wait packet of type CONTROL_SYSTEM_REG_AND_WAIT_COMMAND: one batch command with
 * Command1 0x12 carries the wait cycle count, followed by a NODATA write from the base class.
 */
using Branoria.RapidScope.Plugin;


namespace Branoria.RapidScope.FpgaCom
{
    public class WaitCommandPacketBuilder : CommandPacketBuilderBase
    {
        public enum Parameter : int
        {
            WaitCycle = 0,
            // 必ず一番最後にする
            Size
        }

        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            packet.CommandType = CommandType.CONTROL_SYSTEM_REG_AND_WAIT_COMMAND;
            packet.CodeType = 2;
            packet.NumCycle = 1;
            packet.LoopControl = 1;
            packet.ProgramUpdate = 1;

            // Data gets WaitCycle cast to 16 bits, so in the default unchecked context only the
            // low 16 bits are kept; for example 0x12345 becomes 0x2345.
            var ctrlreg112Command = new BatchCommand()
            {
                Command1 = (byte)0x12,
                Command2 = 0x00,
                Addr = 0x0000,
                Data = (ushort)args[(int)Parameter.WaitCycle]
            };

            var nodataCommand = base.CreateWriteValueBatchCommand(Command2.NODATA, 0);

            packet.BatchCommands = new BatchCommand[2] { ctrlreg112Command, nodataCommand };
        }
    }
}
