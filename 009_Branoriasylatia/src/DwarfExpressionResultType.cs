namespace Branoria.sylatia
{ 
    /// <summary>
    /// Result type of a DWARF expression.
    /// </summary>
    public enum DwarfExpressionResultType
    {
        /// <summary>
        /// The result holds a value itself.
        /// </summary>
        Value = 0,

        /// <summary>
        /// The result holds a memory address of the variable.
        /// </summary>
        Address,

        /// <summary>
        /// The result can not be evaluated due to optimization.
        /// </summary>
        OptimizedOut
    }
}
