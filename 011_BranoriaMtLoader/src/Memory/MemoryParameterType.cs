/*
 * Lists the kinds of value a memory parameter can take.
 */
namespace Branoria.MtLoader.Memory
{
    internal enum MemoryParameterType
    {
        Integer,
        Hex,
        Boolean,
        Path,
        String,
        List
    }
}
