/*
 * Byte write order, picked from a register description's leading [WH] or [WL] tag, else
 * FieldByteOnly.
 */
namespace Branoria.PeripheralsItem
{
    public enum WriteOrder
    {
        HigherByte,
        LowerByte,
		FieldByteOnly
    }
}
