/*
 * A string-to-string dictionary that adds no behaviour of its own.
 */
using System.Collections.Generic;

namespace Branoria.sylatia
{
    /// <summary>
    /// デバッグメッセージ出力用 環境変数
    /// </summary>
    public class DebugEnvironment : Dictionary<string, string>
    {
        /// <summary>
        /// The implicit base call uses the default comparer, so keys are case-sensitive.
        /// </summary>
        public DebugEnvironment()
        {
        }
    }
}
