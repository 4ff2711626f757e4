/*
 * Builds a two-command packet that writes a division ratio: the ratio goes into Data of a fixed
 * batch command, and a NODATA write from the base class follows.
 */
using Branoria.RapidScope.Plugin;

namespace Branoria.RapidScope.FpgaCom
{
    public class SetDivisionRatioCommandPacketBuilder : CommandPacketBuilderBase
    {
        public enum Parameter : int
        {
            Sender = 0,
            DivisionRatio,
            Mode,
            // 必ず一番最後にする
            Size
        }

        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            packet.Sender = (Node)args[(int)Parameter.Sender];
            // Mode 0 selects header type 0x103. Any other value, for example 1, selects 0x3906,
            // the type the Mt write builders use.
            if (args[(int)Parameter.Mode] == 0)
            {
                packet.CommandType = (CommandType)0x0000103;
            }
            else
            {
                packet.CommandType = (CommandType)0x00003906;
            }
            packet.CodeType = 2;
            packet.NumCycle = 1;
            packet.LoopControl = 0;
            packet.ProgramUpdate = 1;

            BatchCommand[] batchCommands = new BatchCommand[2];
            batchCommands[0] = new BatchCommand()
            {
                Command1 = (byte)0x00000030,
                Command2 = (byte)0x00000020,
                Addr = 0x0000,
                Data = args[(int)Parameter.DivisionRatio]
            };

            // The second slot is always the NODATA write, so the array is sized exactly 2.
            batchCommands[1] = base.CreateWriteValueBatchCommand(Command2.NODATA, 0);

            packet.BatchCommands = batchCommands;
        }
    }
}
