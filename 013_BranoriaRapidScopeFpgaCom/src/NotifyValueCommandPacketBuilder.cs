/*
 * Builds a notify-value packet of type CONTROL_SYSTEM_REG_AND_NOTIFY_VALUE_COMMAND. SetField
 * copies the Address argument into user data and puts the Data argument into one batch command
 * with Command1 0x10 and Command2 NOTIFY_VALUE.
 */
using Branoria.RapidScope.Plugin;


namespace Branoria.RapidScope.FpgaCom
{
    public class NotifyValueCommandPacketBuilder : CommandPacketBuilderBase
    {
        public enum Parameter : int
        {
            Sender = 0,
            Receivers,            
            Address,
            Data,
            // 必ず一番最後にする
            Size
        }

        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            packet.Sender = (Node)args[(int)Parameter.Sender];
            packet.Receivers = (Node)args[(int)Parameter.Receivers];
            packet.CommandType = CommandType.CONTROL_SYSTEM_REG_AND_NOTIFY_VALUE_COMMAND;
            packet.CodeType = 2;
            packet.NumCycle = 1;
            packet.LoopControl = 1;
            packet.ProgramUpdate = 1;
            // The address travels only in the header user data; the batch command's own Addr stays
            // 0.
            packet.AdditionalUserData = args[(int)Parameter.Address];

            BatchCommand[] batchCommands = new BatchCommand[1];
            batchCommands[0] = new BatchCommand()
            {
                Command1 = (byte)0x10,
                Command2 = (byte)Command2.NOTIFY_VALUE,
                Addr = 0x0000,
                Data = args[(int)Parameter.Data]
            };
            packet.BatchCommands = batchCommands;
        }
    }
}
