/*
 * Answers any input beginning with "-gdb-set" and its arguments with a bare done response; the
 * captured arguments are not read, so no setting changes.
 */
using System.Text.RegularExpressions;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// ホゲホゲコマンドクラス。
    /// </summary>
    public class SkeltonCommand : DebugCommand
    {
        /// <summary>
        /// Group 1 takes everything after the command name and at least one whitespace character.
        /// </summary>
        private static Regex CommandRegex = new Regex(@"^-gdb-set\s+(.+)");
    
        /// <summary>
        /// 正規表現オブジェクトを返す
        /// このメソッドをOverrideしないで実装するとDefaultCommandとして設計される。
        /// </summary>
        /// <returns>最優先コマンドとして扱う正規表現オブジェクト</returns>
        protected override Regex GetRegex() {
            return CommandRegex;
        }
        
        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue) {
            AddDoneResponse(tokenNum, commandResponseQueue);
        }
    }
}
