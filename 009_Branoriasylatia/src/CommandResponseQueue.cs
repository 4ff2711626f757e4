/*
 * A bounded queue of response lines paired with a one-slot status queue, which commands fill and
 * the interpreter drains. Posting a status is the signal that a batch of lines is ready.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Branoria.sylatia {
    public class CommandResponseQueue : BlockingCollection<string> {
        public enum ResponseStatus {
            Done,
            Continue
        }

        private readonly BlockingCollection<ResponseStatus> _statusQueue;

        public CommandResponseQueue() : this(100) {
        }

        public CommandResponseQueue(int boundedCapacity) : base(boundedCapacity) {
            // Capacity 1: a second UpdateResponseStatus blocks until WaitResponse has taken the
            // first status.
            _statusQueue = new BlockingCollection<ResponseStatus>(1);
        }

        /// <summary>
        /// Blocks on the status, then drains only the lines present at that moment. Lines must
        /// therefore be added before their status is posted, or they slip into the next batch.
        /// </summary>
        public ResponseStatus WaitResponse(out List<string> responseList) {
            var status = _statusQueue.Take();
            responseList = new List<string>();

            while(0 < Count) {
                responseList.Add(Take());
            }

            return status;
        }

        public void UpdateResponseStatus(ResponseStatus status) {
            _statusQueue.Add(status);
        }
    }
}
