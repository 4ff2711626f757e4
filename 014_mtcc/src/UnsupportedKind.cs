/*
 * Lists kinds of unsupported C features, with None as the first and default value.
 */
namespace mtcc
{
    public enum UnsupportedKind
    {
        None,
        VariableLengthArray,
        LongLongType,
        FloatingPointType,
        FloatingPointOperation,
        UnsupportedEntryPoint,
        ComplexType
    };    
}
