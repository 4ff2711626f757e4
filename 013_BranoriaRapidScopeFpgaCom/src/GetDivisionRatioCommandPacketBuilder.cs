/*
 * Builds a single-command packet from a sender, receivers and an API id. SetField fills the header
 * with command type 0x3505 and code type 2, and attaches one fixed batch command whose address and
 * data are zero.
 */
using Branoria.RapidScope.Plugin;

namespace Branoria.RapidScope.FpgaCom
{
    public class GetDivisionRatioCommandPacketBuilder : CommandPacketBuilderBase
    {
        public enum Parameter : int
        {
            Sender = 0,
            Receivers,
            ApiId,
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
            // The API id occupies bits 16 and up of AdditionalUserData, and the low 16 bits stay
            // zero; for example an ApiId of 3 gives 0x00030000.
            packet.AdditionalUserData = args[(int)Parameter.ApiId] << 16;

            BatchCommand[] batchCommands = new BatchCommand[1];
            batchCommands[0] = new BatchCommand()
            {
                Command1 = (byte)0x00000030,
                Command2 = (byte)0x00000021,
                Addr = 0x0000,
                Data = 0x00000000
            };
            packet.BatchCommands = batchCommands;
        }
    }
}
