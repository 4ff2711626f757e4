/*
 * Describes one stack frame and formats it as GDB/MI text. The output is used for stop records
 * (frame plus thread fields), for stack listings (frame with level) and for argument lists.
 * Arguments whose RangeType is INVALID are left out of every argument list.
 */
using System.Collections.Generic;
using System.Text;

namespace Branoria.sylatia {
    public class CallFrame {
        public uint Addr;
        public string Func;
        public string File;
        public string FullName;
        public uint Line;
        public IEnumerable<Variable> Args;

        /*
         *  ref: https://sourceware.org/gdb/onlinedocs/gdb/GDB_002fMI-Stack-Manipulation.html#GDB_002fMI-Stack-Manipulation
         *       9.7. GDB/MI Stack Manipulation Commands
         *  e.g.
         *      -stack-list-arguments
         *      ^done,stack-args=[
         *      frame={level="1",args=[name="a",name="ap",name="b"]},
         *      frame={level="2",args=[name="a",name="ap"]},
         *      frame={level="3",args=[name="a",name="ap"]},
         *      frame={level="4",args=[name="a"]}
         *      ]
         */
        public string GetFrameArgInformation() {
            var sb = new StringBuilder();
            var argInformation = GetArgInformation(true);
            // Format item 0 is used twice: Addr 0x1A yields addr="0x0000001a" and
            // func="main@0x001a" when Func is "main". The argument list is embedded with values,
            // and the thread id is always the constant default thread.
            sb.AppendFormat("frame={{addr=\"0x{0:x8}\",func=\"{1}@0x{0:x4}\",{2},file=\"{3}\",fullname=\"{4}\",line=\"{5}\"}},thread-id=\"{6}\",stopped-threads=\"all\"",
                Addr, Func, argInformation, File, FullName, Line, Constants.DefaultThreadId);

            return sb.ToString();
        }

        public string GetCallFrameInformation(int level) {
            var sb = new StringBuilder();
            // Same frame shape as the stop record, but with a caller-supplied level and without
            // arguments or thread fields.
            sb.AppendFormat("frame={{level=\"{0}\",addr=\"0x{1:x8}\",func=\"{2}@0x{1:x4}\",file=\"{3}\",fullname=\"{4}\",line=\"{5}\"}}", level, Addr, Func, File, FullName, Line);

            return sb.ToString();
        }

        /*
         *      args=[{name="i",value="7"}]
         */
        public string GetArgInformation(bool showValues) {
            var sb = new StringBuilder("args=[");
            int realArgsCount = 0;

            if (Args != null) {
                foreach (var arg in Args) {
                    // Arguments with an INVALID range type are neither printed nor counted, so
                    // they cannot leave a dangling comma.
                    if (arg.RangeType != RangeType.INVALID) {
                        // With values each argument is a tuple {name=...,value=...}; without
                        // values it is a bare name="..." entry, matching the two list shapes shown
                        // above.
                        if (showValues) {
                            sb.AppendFormat("{{name=\"{0}\",value=\"{1}\"}},", arg.Name, arg.GetValueString());
                        }
                        else {
                            sb.AppendFormat("name=\"{0}\",", arg.Name);
                        }

                        realArgsCount++;
                    }
                }

                // The trailing comma is removed only if something was appended. Null Args or
                // all-invalid arguments therefore give "args=[]".
                if (0 < realArgsCount) {
                    sb.Remove(sb.Length - 1, 1);
                }
            }

            sb.Append("]");

            return sb.ToString();
        }
    }
}
