/*
 * Builds a header-only packet with command type 0x0201 and code type 1, taking no arguments.
 */
using Branoria.RapidScope.Plugin;


namespace Branoria.RapidScope.FpgaCom
{
    public class ResetFpgaMainLoopCommandPacketBuilder : CommandPacketBuilderBase
    {
        public enum Parameter : int
        {
            // 必ず一番最後にする
            Size = 0,
        }

        protected override void SetField(ref CommandPacket packet, params uint[] args)
        {
            packet.CommandType = (CommandType)0x0201;
            packet.CodeType = 1;
            packet.NumCycle = 1;
            packet.LoopControl = 1;
            packet.ProgramUpdate = 1;
            // An empty array rather than null, so BatchCommands is set even though it holds no
            // commands.
            packet.BatchCommands = new BatchCommand[0];
        }
    }
}
