/*
 * Base class for every debugger command and the helpers that format GDB/MI result records into a
 * CommandResponseQueue. A command is chosen by IsCommandMatch against its regex, which also stores
 * the captured groups. Execute must then queue its lines and post a status, since the interpreter
 * blocks until a status arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Branoria.sylatia {
    public class DebugCommandNotFoundException : ApplicationException {
        public DebugCommandNotFoundException(string message) : base(message) {
        }
    }

    public abstract class DebugCommand : IDebugCommand {
        protected static readonly string Done = "^done";
        protected static readonly string Error = "^error";

        /// <summary>
        /// Filled by IsCommandMatch with every group of the last match, index 0 being the whole
        /// match, and set to null on a miss. Execute reads it, so it depends on IsCommandMatch
        /// having just run on this same instance.
        /// </summary>
        public string[] BackReference;

        protected abstract Regex GetRegex();

        public abstract void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue);

        public bool IsCommandMatch(string command) {
            var match = GetRegex().Match(command);

            if (match.Success) {
                BackReference = (from Group g in match.Groups select g.Value).ToArray();
                return true;
            }
            else {
                BackReference = null;

                return false;
            }
        }

        protected void AddCommandResponse(int tokenNum, bool commandSuccess, CommandResponseQueue commandResponseQueue, string message) {
            if (commandSuccess) {
                AddDoneResponse(tokenNum, commandResponseQueue, message);
            }
            else {
                AddErrorResponse(tokenNum, commandResponseQueue, message);
            }
        }

        /// <summary>
        /// A non-negative token is prefixed to the record: token 7 gives "7^done", token -1 gives
        /// "^done". Every helper here except AddRunningResponse posts Done, which ends the
        /// interpreter's wait for this command.
        /// </summary>
        public void AddDoneResponse(int tokenNum, CommandResponseQueue commandResponseQueue) {
            if (0 <= tokenNum) {
                commandResponseQueue.Add($"{tokenNum}{Done}");
            } else {
                commandResponseQueue.Add(Done);
            }
            commandResponseQueue.UpdateResponseStatus(CommandResponseQueue.ResponseStatus.Done);
        }

        public void AddDoneResponse(int tokenNum, CommandResponseQueue commandResponseQueue, string message) {
            if (0 <= tokenNum) {
                commandResponseQueue.Add($"{tokenNum}{Done},{message}");
            } else {
                commandResponseQueue.Add($"{Done},{message}");
            }
            commandResponseQueue.UpdateResponseStatus(CommandResponseQueue.ResponseStatus.Done);
        }

        /// <summary>
        /// The message is placed inside quotes as given, so callers must escape any quotes
        /// themselves.
        /// </summary>
        public void AddErrorResponse(int tokenNum, CommandResponseQueue commandResponseQueue, string message) {
            if (0 <= tokenNum) {
                commandResponseQueue.Add($"{tokenNum}{Error},msg=\"{message}\"");
            } else {
                commandResponseQueue.Add($"{Error},msg=\"{message}\"");
            }
            commandResponseQueue.UpdateResponseStatus(CommandResponseQueue.ResponseStatus.Done);
        }

        /// <summary>
        /// Posts Continue rather than Done, so the interpreter keeps a background reader on this
        /// queue until a later Done, typically via ResponseCallback.
        /// </summary>
        protected void AddRunningResponse(int tokenNum, CommandResponseQueue commandResponseQueue) {
            if (0 <= tokenNum) {
                commandResponseQueue.Add($"{tokenNum}^running");
            } else {
                commandResponseQueue.Add($"^running");
            }

            commandResponseQueue.Add($"*running,thread-id=\"all\"");
            commandResponseQueue.UpdateResponseStatus(CommandResponseQueue.ResponseStatus.Continue);
        }

        /// <summary>
        /// Queues the lines before posting Done, keeping the order WaitResponse needs to return
        /// them all in one batch.
        /// </summary>
        protected void ResponseCallback(CommandResponseQueue commandResponseQueue, List<string> responseList) {
            foreach (var response in responseList) {
                commandResponseQueue.Add(response);
            }

            commandResponseQueue.UpdateResponseStatus(CommandResponseQueue.ResponseStatus.Done);
        }
    }
}
