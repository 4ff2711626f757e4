/*
 * Loads a whole file as raw bytes into a single ProgramData entry, created with 0 as its first
 * argument, and returns it in a one-element list.
 */
using System.Collections.Generic;
using System.IO;

namespace Branoria.MtLoader.ProgramLoader
{
    class RawBinaryLoader : IProgramLoader
    {
        public List<ProgramData> Load(string path)
        {
            List<ProgramData> programDatas = new List<ProgramData>();

            using (FileStream stream = File.OpenRead(path))
            {
                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                ProgramData data = new ProgramData(0, buffer);
                programDatas.Add(data);
            }
            return programDatas;
        }
    }
}
