/*
 * Grades an address's need into three levels, 0 through 2, from none up to both low and high.
 */
namespace Branoria.RapidScope.FpgaCom
{
    /// <summary>
    /// 0x100超(VG)が必要なアドレスかどうかの判定フラグ値
    /// </summary>
    public enum AcadrNeed
    {
        NotNeeded = 0,
        LowOnly = 1,
        LowAndHigh = 2,
    }

}
