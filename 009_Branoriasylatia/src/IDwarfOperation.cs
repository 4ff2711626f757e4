namespace Branoria.sylatia
{
    /// <summary>
    /// Interface for Dwarf operation classes.
    /// </summary>
    public interface IDwarfOperation
    {
        /// <summary>
        /// Tell the class object is interested in given Dwarf operation.
        /// </summary>
        /// <param name="operationStr">ame of operation.</param>
        /// <returns></returns>
        bool IsOperationMatch(string operationStr);

        /// <summary>
        /// Parse operands of operarion.
        /// This method is expected to call once at the beginning of analysis.
        /// <param name="operationStr">Operation string to parse.</param>
        /// </summary>
        void ParseOperation(string operationStr);

        /// <summary>
        /// Do operation given.
        /// </summary>
        /// <param name="stack"><code>DwarfOperationStack</code> object.</param>
        /// <param name="var"><code>Variable</code> instance to operate.</param>
        /// <param name="varDie"><code>DIE</code> instance the variable is defined at.</param>
        void DoOperate(DwarfOperationStack stack, Variable var, DebugInfoDIE varDie);

        /// <summary>
        /// Tell the operation generates a memory address.
        /// If this returns <code>false</code>, the operation must be last of dwarf expressions liine.
        /// </summary>
        /// <returns>true if the operation generate a memory address, flase otherwise.</returns>
        bool IsAddressOperation();

        /// <summary>
        /// Create new instance for each operation in a DWARF expression.
        /// </summary>
        /// <returns>New instance.</returns>
        IDwarfOperation CreateNew();

        /// <summary>
        /// Get size of refered register by the operation.
        /// </summary>
        /// <returns>Size of targe register if exists. 0 otherwise.</returns>
        int GetTargetRegisterSize();

        /// <summary>
        /// Get number of refered register by the operation.
        /// </summary>
        /// <returns>Number of targe register if exists. <code>NONE</code> otherwise.</returns>
        RegisterNum GetTargetRegisterNum();

        /// <summary>
        /// Get number of refered register by the operation.
        /// </summary>
        /// <returns>Number of targe register if exists. <code>NONE</code> otherwise.</returns>
        ExRegisterNum GetTargetExRegisterNum();
    }
}
