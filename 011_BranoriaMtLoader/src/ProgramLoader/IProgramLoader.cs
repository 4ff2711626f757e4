/*
 * Defines loading a file path into a list of ProgramData entries.
 */
using System.Collections.Generic;

namespace Branoria.MtLoader.ProgramLoader
{
    interface IProgramLoader
    {
        List<ProgramData> Load(string path);
    }
}
