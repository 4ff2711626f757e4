namespace Branoria.sylatia
{
    /// <summary>
    /// Interface for command instances to process input from ports.
    /// </summary>
    public interface IDebugCommand
    {
        /// <summary>
        /// Tell whether a command instance interpretes given command line input.
        /// This method shall NOT refer to <code>BackReference</code>.
        /// </summary>
        /// <param name="command">A command line input.</param>
        /// <returns><code>true</code> if the instance interpretes given command line, <code>false</code> otherwise.</returns>
        bool IsCommandMatch(string command);

        /// <summary>
        /// Analyze and execute given command line input.
        /// </summary>
        /// <param name="context">Debug context.</param>
        /// <param name="tokenNum">Token number to be inserted into command responses.</param>
        /// <param name="command">A command line input.</param>
        void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue);

        /// <summary>
        /// Add <code>done</code> response.
        /// </summary>
        /// <param name="tokenNum">Token number to be inserted.</param>
        void AddDoneResponse(int tokenNum, CommandResponseQueue commandResponseQueue);

        /// <summary>
        /// Add <code>error</code> response.
        /// </summary>
        /// <param name="tokenNum">Token number to be inserted.</param>
        /// <param name="message">Error message to response.</param>
        void AddErrorResponse(int tokenNum, CommandResponseQueue commandResponseQueue, string message);
    }
}
