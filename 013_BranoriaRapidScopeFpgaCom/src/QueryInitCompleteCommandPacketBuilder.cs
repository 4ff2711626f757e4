/*
 * Builds a packet of type RESEND_NOTIFICATION that takes no arguments. Its one batch command has
 * the same value in Command1, and the header has zero code type, cycle count and program update.
 */
using Branoria.RapidScope.Plugin;


namespace Branoria.RapidScope.FpgaCom
{
    public class QueryInitCompleteCommandPacketBuilder : CommandPacketBuilderBase
    {
        public enum Parameter : int
        {
            // 必ず一番最後にする
            Size = 0,
        }

        /// <summary>
        /// SetField reads nothing from args, which is why Parameter holds only Size with value 0.
        /// Sender, Receivers and user data are left unset here.
        /// </summary>
        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            packet.CommandType = CommandType.RESEND_NOTIFICATION;
            packet.CodeType = 0;
            packet.NumCycle = 0;
            packet.LoopControl = 1;
            packet.ProgramUpdate = 0;

            BatchCommand[] batchCommands = new BatchCommand[1];
            batchCommands[0] = new BatchCommand()
            {
                Command1 = (byte)CommandType.RESEND_NOTIFICATION,
                Command2 = 0x00,
                Addr = 0x0000,
                Data = 0x00000000
            };
            packet.BatchCommands = batchCommands;
        }
    }
}
