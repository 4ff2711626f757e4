/*
 * Lists DWARF debugging-entry kinds by tag name without the DW_TAG_ prefix; values are implicit
 * and consecutive from zero, so they follow declaration order rather than the DWARF tag codes.
 */
namespace Branoria.sylatia
{
    /// <summary>
    /// DIEのdw_tagとdw_atの定義。
    /// </summary>
    public enum DIETag
    {
        compile_unit,
        base_type,
        structure_type,
        union_type,
        enumeration_type,
        subrange_type,
        const_type,
        typedef,
        member,
        enumerator,
        variable,
        subprogram,
        formal_parameter,
        volatile_type,
        array_type,
        pointer_type,
        lexical_block,
        subroutine_type,
        inlined_subroutine,
        unspecified_parameters,
        unspecified_type,
        /// <summary>
        /// The GNU extension tags come last.
        /// </summary>
        GNU_call_site,
        GNU_call_site_parameter
    }
}
