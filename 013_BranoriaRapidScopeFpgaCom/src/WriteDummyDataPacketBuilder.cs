/*
 * Builds a packet of type 0x3906 from a sender and receivers that carries only the NODATA write
 * value from the base class. This is the same trailing command that the Mt write builders append
 * after their data.
 */
using Branoria.RapidScope.Plugin;
using System.Collections.Generic;
using System.Linq;


namespace Branoria.RapidScope.FpgaCom
{
    public class WriteDummyDataPacketBuilder : CommandPacketBuilderBase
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
            packet.CommandType = (CommandType)0x3906;
            packet.CodeType = 2;
            packet.NumCycle = 1;
            packet.LoopControl = 1;
            packet.ProgramUpdate = 1;

            List<BatchCommand> commandList = new List<BatchCommand>();
            // The list holds exactly this one command before it is converted to the array.
            BatchCommand nodataCommand = base.CreateWriteValueBatchCommand(Command2.NODATA, 0);
            commandList.Add(nodataCommand);
            packet.BatchCommands = commandList.ToArray();
        }
    }
}
