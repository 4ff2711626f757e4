/*
 * Holds one breakpoint and the locations it resolved to, and renders them as GDB/MI breakpoint
 * tuples. With exactly one element, ToString emits one tuple that merges breakpoint and location
 * fields. Otherwise it emits a header tuple with addr="<MULTIPLE>" followed by one tuple per
 * element.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Branoria.sylatia {
    public class BreakpointElement {
        public bool Enabled;
        public uint Address;
        public string Func;
        public string File;
        public string Fullname;
        public int Line;
        public string ThreadGroups;

        public int Index;
        public uint Opcode;
    }

    public class Breakpoint {
        public List<BreakpointElement> Elements = new List<BreakpointElement>();

        public int Number;
        public string Type;
        public string Disp;
        public bool Enabled;
        public string OriginalLocation;
        public int Times;
        /// <summary>
        /// Starts at -1; nothing in this file reads or changes it.
        /// </summary>
        public int HitIndex = -1;

        public override string ToString() {

            // Only a count of exactly one takes the merged form. An empty list goes to the else
            // branch and yields just the header tuple, because the trailing-comma removal still
            // strips the header's comma.
            if (Elements.Count == 1) {
                var element = Elements.First();

                var enable = Enabled ? "y" : "n";

                return $"{{" +
                       $"number=\"{Number}\"," +
                       $"type=\"{Type}\"," +
                       $"disp=\"{Disp}\"," +
                       $"enabled=\"{enable}\"," +
                       $"addr=\"0x{element.Address:x8}\"," +
                       $"func=\"{element.Func}\"," +
                       $"file=\"{element.File}\"," +
                       $"fullname=\"{element.Fullname}\"," +
                       $"line=\"{element.Line}\"," +
                       $"thread-groups=[\"{element.ThreadGroups}\"]," +
                       $"times=\"{Times}\"," +
                       $"original-location=\"{OriginalLocation}\"" +
                       $"}}";
            }
            else {
                var sb = new StringBuilder();
                var enable = Enabled ? "y" : "n";
                // Every tuple appended here and in the loop ends in a comma, so the single removal
                // after the loop leaves a well-formed comma-separated list.
                sb.AppendFormat("{{number=\"{0}\",type=\"{1}\",disp=\"{2}\",enabled=\"{3}\",addr=\"<MULTIPLE>\",times=\"{4}\",original-location=\"{5}\"}},", Number, Type, Disp, enable, Times,
                    OriginalLocation);

                for (int i = 0; i < Elements.Count; i++) {
                    var element = Elements[i];
                    // Each location reports its own Enabled flag, which is independent of the
                    // breakpoint-level flag used in the header.
                    enable = element.Enabled ? "y" : "n";
                    // Locations are numbered from 1 under the breakpoint number, so the elements
                    // of breakpoint 3 print as "3.1", "3.2" and so on.
                    sb.AppendFormat("{{number=\"{0}.{1}\",enabled=\"{2}\",addr=\"0x{3:x8}\",func=\"{4}\",file=\"{5}\",fullname=\"{6}\",line=\"{7}\",thread-groups=[\"{8}\"]}},", Number, i + 1, enable,
                        element.Address, element.Func, element.File, element.Fullname, element.Line, element.ThreadGroups);
                }

                // remove last comma
                sb.Remove(sb.Length - 1, 1);

                return sb.ToString();
            }
        }
    }
}
