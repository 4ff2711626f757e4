/*
 * Hold a decoded interrupt response; the wire length is 19 bytes for V1 (2+1+8+8) and 18 for V2.
 */
namespace Branoria.RapidScope.FpgaCom
{
    public struct InterruptResponseData
    {
        public ushort ResponseId;
        public byte ErrorFlag;
        public ulong Data;
        public ulong Data2;

        public static readonly int Size = 19;
    }

    public struct InterruptResponseDataV2
    {
        public ushort ResponseId;
        public ulong Data;

        public static readonly int RequireedSize = 18;
    }
}
