/*
 * A loader fills one struct, or an array of numStructs structs, from a byte list, taking any extra
 * uint arguments.
 */
using System.Collections.Generic;

namespace Branoria.RapidScope.FpgaCom
{
    /// <typeparam name="T">構造体クラス名</typeparam>
    public interface IStructLoader<T>
    {
        void Load(List<byte> data, ref T st, params uint[] args);
        void Load(List<byte> data, ref T[] st, uint numStructs, params uint[] args);
    }
}
