/*
 * Treats two DIEs as equal when their name, tag, file id and line match. As a result, DIEs at
 * different addresses or nesting levels collapse to one in sets or Distinct.
 */
using System.Collections.Generic;

namespace Branoria.sylatia
{
    internal class DebugInfoDieComparer : IEqualityComparer<DebugInfoDIE>
    {
        public bool Equals(DebugInfoDIE x, DebugInfoDIE y)
        {
            if(object.ReferenceEquals(x,y)) { return true; }
            if(x is null || y is null) { return false; }
            return x.Name == y.Name && x.Tag == y.Tag && x.FileId == y.FileId && x.Line == y.Line;
        }

        public int GetHashCode(DebugInfoDIE die)
        {
            if(die is null) { return 0; }

            int hashName = die.Name == null ? 0 : die.Name.GetHashCode();
            int hashTag = die.Tag.GetHashCode();
            int hashFileId = die.FileId.GetHashCode();
            int hashLine = die.Line.GetHashCode();

            // The XOR of the four field hashes agrees with Equals. A null DIE and a null Name both
            // hash as 0.
            return hashName ^ hashTag ^ hashFileId ^ hashLine;
        }
    }
}
