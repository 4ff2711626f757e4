/*
 * Builds a register-read packet that asks for one version value. SetField sets a
 * CONTROL_SYSTEM_REG_READ_COMMAND header with fixed user data 0x60000, then splits the VersionType
 * argument into the address and command bits of a single READ_FPGA batch command.
 */
using Branoria.RapidScope.Plugin;

namespace Branoria.RapidScope.FpgaCom
{
    public class GetInterfaceVersionCommandPacketBuilder : CommandPacketBuilderBase
    {
        public enum Parameter : int
        {
            Sender = 0,
            Receivers,
            VersionType,
            // 必ず一番最後にする
            Size
        }

        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            packet.Sender = (Node)args[(int)Parameter.Sender];
            packet.Receivers = (Node)args[(int)Parameter.Receivers];
            packet.CommandType = CommandType.CONTROL_SYSTEM_REG_READ_COMMAND;
            packet.CodeType = 2;
            packet.NumCycle = 1;
            packet.LoopControl = 1;
            packet.ProgramUpdate = 1;
            packet.AdditionalUserData = 0x60000;

            BatchCommand[] batchCommands = new BatchCommand[1];

            // VersionType packs two values: bits 8 and up become Addr, and the low byte is OR-ed
            // into Command2 together with the VERSION flag. For example, 0x0203 gives Addr 0x02
            // and command bits 0x03.
            var address = (ushort)(args[(int)Parameter.VersionType]>>8);
            var command = (byte)(args[(int)Parameter.VersionType] & 0xff);
            batchCommands[0] = new BatchCommand()
            {
                Command1 = (byte)CommandType.READ_FPGA,
                Command2 = (byte)(command | ((uint)Command2.VERSION)),
                Addr = address,
                Data = 0,
            };
            packet.BatchCommands = batchCommands;
        }
    }
}
