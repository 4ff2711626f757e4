using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Branoria.sylatia
{
    /// <summary>
    /// Command response handler method.
    /// </summary>
    public delegate CommandResponseQueue CommandHandler(string command);

    /// <summary>
    /// Command response handler method.
    /// </summary>
    public delegate void CommandResponseCallback(CommandResponseQueue responseQueue, List<string> responseList);
}
