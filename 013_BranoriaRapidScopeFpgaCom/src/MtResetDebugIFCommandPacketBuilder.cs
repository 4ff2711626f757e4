/*
 * Builds a packet from a sender alone, with command type 4 and LoopControl 0; no receivers or user
 * data are set here. It carries one fixed batch command with zero address and data.
 */
using Branoria.RapidScope.Plugin;


namespace Branoria.RapidScope.FpgaCom
{
    public class MtResetDebugIFCommandPacketBuilder : CommandPacketBuilderBase
    {
        public enum Parameter : int
        {
            Sender = 0,
            // 必ず一番最後にする
            Size
        }

        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            packet.Sender = (Node)args[(int)Parameter.Sender];
            packet.CommandType = (CommandType)0x00000004;
            packet.CodeType = 2;
            packet.NumCycle = 1;
            // LoopControl is 0 here, whereas the Mt read and write builders in this set use 1.
            packet.LoopControl = 0;
            packet.ProgramUpdate = 1;

            BatchCommand[] batchCommands = new BatchCommand[1];
            batchCommands[0] = new BatchCommand()
            {
                Command1 = (byte)0x00000030,
                Command2 = (byte)0x00000030,
                Addr = 0x0000,
                Data = 0x00000000
            };
            packet.BatchCommands = batchCommands;
        }
    }
}
