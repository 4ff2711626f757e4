namespace Branoria.sylatia
{
    /// <summary>
    /// Structure to store pairs of a register and an offset.
    /// </summary>
    public struct DebugFrameRegisterOffset
    {
        /// <summary>
        /// Name of register.
        /// </summary>
        public string Register;

        /// <summary>
        /// Offset value.
        /// </summary>
        public int Offset;
    }
}
