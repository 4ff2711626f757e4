/*
 * Holds a call stack as a list whose last element is the innermost frame, numbered level 0. It
 * renders chosen ranges of levels as comma-separated frame text. Each formatting method walks the
 * levels upward, turns each level into a list index by counting back from the end, and asks each
 * CallFrame for its own text. CurrentFrameNumber picks which level GetCurrentFrame returns.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Branoria.sylatia
{
    public class CallFrames : List<CallFrame>
    {
        public CallFrames()
        {
            // Starts at level 0, the innermost frame.
            this.CurrentFrameNumber = 0;
        }

        public string GetInformation(int startLevel, int endLevel)
        {
            StringBuilder info = new StringBuilder();

            // The loop stops at Count, so an endLevel deeper than the stack ends at the outermost
            // frame.
            for ( int index = startLevel ; index <= endLevel && index < this.Count ; index++ ) {
                // Turns a level into a list index: with 4 frames, level 0 reads element 3 and
                // level 3 reads element 0.
                CallFrame frame = this[this.Count - index - 1];
                info.Append(frame.GetCallFrameInformation(index));
                info.Append(",");
            }

            // Trims only when something was appended, so an empty range gives an empty string.
            if ( 0 < info.Length ) {
                info.Remove(info.Length - 1, 1);
            }

            return info.ToString();
        }

        public string GetThreadInformation()
        {
            StringBuilder info = new StringBuilder();

            for ( int index = 0 ; index < this.Count ; index++ ) {
                CallFrame frame = this[this.Count - index - 1];
                string args = frame.GetArgInformation(false);
                info.AppendFormat("frame={{level=\"{0}\",addr=\"0x{1:x8}\",func=\"{2}\",{3},file=\"{4}\",fullname=\"{5}\",line=\"{6}\"}},",
                    index, frame.Addr, frame.Func, args, frame.File, frame.FullName, frame.Line);
            }

            if ( 0 < this.Count ) {
                info.Remove(info.Length - 1, 1);
            }

            return info.ToString();
        }

        public string GetArgInformation(bool showValues, int lowFrame, int highFrame)
        {
            StringBuilder info = new StringBuilder("stack-args=[");

            for ( int index = lowFrame ; index <= highFrame && index < this.Count ; index++ ) {
                CallFrame frame = this[this.Count - index - 1];
                string args = frame.GetArgInformation(showValues);

                info.AppendFormat("frame={{level=\"{0}\",{1}}},", index, args);
            }

            info.Remove(info.Length - 1, 1);
            info.Append("]");
            return info.ToString();
        }

        /// <summary>
        /// 現フレーム番号
        /// 一番上が0
        /// 呼び出し元に戻ると1
        /// </summary>
        public int CurrentFrameNumber { get; set; }

        /// <summary>
        /// 現フレームを返す
        /// </summary>
        public CallFrame GetCurrentFrame()
        {
            // Uses the same level-to-index mapping. CurrentFrameNumber must be below Count, or the
            // list indexer throws.
            return this[this.Count - this.CurrentFrameNumber - 1];
        }
    }
}
