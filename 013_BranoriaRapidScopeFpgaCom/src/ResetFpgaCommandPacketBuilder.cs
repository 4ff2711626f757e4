/*
 * Builds a reset packet with header command type 0 and a single batch command carrying RESET_FPGA
 * in Command1. The only argument, NumPurgeData, is passed through as the header user data.
 */
using Branoria.RapidScope.Plugin;

namespace Branoria.RapidScope.FpgaCom
{
    public class ResetFpgaCommandPacketBuilder : CommandPacketBuilderBase
    {
        public enum Parameter : int
        {
            NumPurgeData = 0,
            // 必ず一番最後にする
            Size
        }
        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            packet.CommandType = (CommandType)0x0000;
            packet.CodeType = 2;
            packet.NumCycle = 1;
            packet.LoopControl = 0;
            packet.ProgramUpdate = 1;
            // The purge count goes into user data as is, without the shift that the API-id
            // builders apply.
            packet.AdditionalUserData = args[(int)Parameter.NumPurgeData];

            BatchCommand[] batchCommands = new BatchCommand[1];
            batchCommands[0] = new BatchCommand()
            {
                Command1 = (byte)CommandType.RESET_FPGA,
                Command2 = 0x00,
                Addr = 0x0000,
                Data = 0x00000000
            };
            packet.BatchCommands = batchCommands;
        }
    }
}
