using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Options;

namespace Branoria.sylatia.Commands.Mi
{
    /// <summary>
    /// Disassemble command(-data-dissassemble) class.
    /// </summary>
    public class DataDisassembleCommand : DebugCommand
    {
        /// <summary>
        /// Regex object for data-disassemble command.
        /// <list type="ordered">
        /// <item>[0]: The overall match including '^'.</item>
        /// <item>[1]: Address.</item>
        /// </list>
        /// </summary>
        private static Regex CommandRegex = new Regex(@"-data-disassemble\s+(.+)");

        /// <summary>
        /// Regex object for address.
        /// <list type="ordered">
        /// <item>[1]: "$pc" if PC is specified.</item>
        /// <item>[2]: "+" or "-" for PC relative address.</item>
        /// <item>[3]: Address or offset.</item>
        /// </list>
        /// </summary>
        private static Regex AddressRegex = new Regex(@"(\$pc)?\s*([+-])?\s*(.*)");

        /// <summary>
        /// Number of display format to show disassembled codes.
        /// </summary>
        private int _mode = -1;

        /// <summary>
        /// OptionSet inatance to check arguments.
        /// </summary>
        private Mono.Options.OptionSet _optSet;

        /// <summary>
        /// Start address.
        /// </summary>
        private string _startAddressStr;

        /// <summary>
        /// End address.
        /// </summary>
        private string _endAddressStr;

        /// <summary>
        /// Constructor for data-disassemble class.
        /// </summary>
        public DataDisassembleCommand()
        {
            // The -s and -e handlers write into instance fields. Those fields are not reset
            // between calls, so values from an earlier command can carry over.
            _optSet = new Mono.Options.OptionSet() {
                { "s=", "Start address", v => _startAddressStr = v },
                { "e=", "End address", v => _endAddressStr = v }
            };
        }

        /// <summary>
        /// Get Regex object for that class.
        /// </summary>
        /// <returns>Regex object.</returns>
        protected override Regex GetRegex()
        {
            return CommandRegex;
        }

        /// <summary>
        /// Do <code>-data-disassemble</code> command.
        /// </summary>
        /// <param name="context">DebugContext object.</param>
        /// <param name="tokenNum">The token number.</param>
        /// <param name="command">The command string.</param>
        public override void Execute(DebugContext context, int tokenNum, string command, CommandResponseQueue commandResponseQueue)
        {
            // SplitArgs lets a quoted address expression with spaces, such as "$pc + 8", stay a
            // single argument.
            string[] argv = SplitArgs(BackReference[1]);
            try
            {
                // Parse returns the arguments that are not options. The last of them is taken as
                // the mode, so "-- 0" still yields 0.
                List<string> restArgs = _optSet.Parse(argv);
                // With no remaining argument, Last throws. Text that is not a number makes Convert
                // throw. Both reach the usage error below.
                _mode = Convert.ToInt32(restArgs.Last());

                // Check arguments compatibility.
                if (!String.IsNullOrEmpty(_startAddressStr) && !String.IsNullOrEmpty(_endAddressStr) && 0 <= _mode)
                {
                    // Mode should be one of 0 and 2.
                    if (_mode != 0 && _mode != 2)
                    {
                        // Only modes 0 and 2 are accepted; the check passes 0 <= mode first, so a
                        // negative mode gets the usage error.
                        AddErrorResponse(tokenNum, commandResponseQueue, "-data-disassemble: Mode argument must be 0 or 2.");
                        return;
                    }

                    // Parse addresses.
                    uint startAddress = ParseAddress(_startAddressStr);
                    // ParseAddress throws FormatException on bad input, and the catch turns that
                    // into the usage error.
                    uint endAddress = ParseAddress(_endAddressStr);

                    // Add response.
                    string responseStr = context.GetDisassemblyString(startAddress, endAddress, _mode);
                    // The response text comes from the context ready to use, built from the mode
                    // and the two addresses.
                    AddDoneResponse(tokenNum, commandResponseQueue, responseStr);
                }
                else // Invalid argument combination.
                {
                    // A missing -s or -e, or a negative mode, all land here.
                    AddErrorResponse(tokenNum, commandResponseQueue, "-data-disassemble: Usage: ( [-s startaddr -e endaddr]) [--] mode.");
                }
            }
            catch (Exception)
            {
                // Any exception is reported as the same usage error, whether it came from option
                // parsing, number conversion or the context.
                AddErrorResponse(tokenNum, commandResponseQueue, "-data-disassemble: Usage: ( [-s startaddr -e endaddr]) [--] mode.");
            }
        }

        /// <summary>
        /// Split given arguments.
        /// </summary>
        /// <param name="args">Arguments string.</param>
        /// <returns>Array of arguments.</returns>
        protected string[] SplitArgs(string args)
        {
            // This splits on single spaces outside double quotes and drops the quote characters.
            // Example: a "b c" gives ["a", "b c"].
            List<string> splitArgs = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool isQuoted = false;
            foreach (char c in args)
            {
                // Quote characters only toggle the quoted state and are never copied into an
                // argument.
                if (c == '"')
                {
                    isQuoted = !isQuoted;
                }
                else
                {
                    // Each unquoted space ends an argument, so two spaces in a row produce an
                    // empty string between them.
                    if (c == ' ' && !isQuoted) // space and not quoted
                    {
                        splitArgs.Add(sb.ToString());
                        sb.Clear();
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
            }
            // The last piece is always added, so an empty input returns one empty string instead
            // of an empty array.
            splitArgs.Add(sb.ToString());
            return splitArgs.ToArray();
        }

        /// <summary>
        /// Convert address expression to address.
        /// </summary>
        /// <param name="address">Address expression.</param>
        /// <returns>The address.</returns>
        protected uint ParseAddress(string address)
        {
            // Every group in the pattern is optional, so the match cannot fail. The final throw is
            // only a fallback.
            Match m = AddressRegex.Match(address);
            if (m.Success)
            {
                string pcStr = m.Groups[1].Value;
                string plusMinus = m.Groups[2].Value;
                string addrStr = m.Groups[3].Value;

                uint addr = 0;
                // All three parts are needed for a relative address. Example: with PC 0x100, "$pc
                // + 0x10" gives 0x110.
                if (!String.IsNullOrEmpty(pcStr) && !String.IsNullOrEmpty(plusMinus) && !String.IsNullOrEmpty(addrStr)) // $pc +/- offset
                {
                    addr += MtsimWrapper.MtsimGetPc();
                    // Only a lowercase "0x" prefix is read as hex; anything else is parsed as
                    // decimal.
                    uint offset = addrStr.StartsWith("0x") ? Util.HexToUInt32(addrStr) : Convert.ToUInt32(addrStr);
                    if (plusMinus == "+")
                    {
                        addr += offset;
                    }
                    else if (plusMinus == "-")
                    {
                        // The arithmetic is uint, so subtracting more than PC wraps around instead
                        // of failing. For example, PC 4 minus 8 gives 0xFFFFFFFC.
                        addr -= offset;
                    }
                    else
                    {
                        throw new FormatException();
                    }
                }
                else if (!String.IsNullOrEmpty(pcStr)) // $pc only
                {
                    // A plain "$pc" takes the current PC. If only one of sign or offset appears,
                    // it is ignored here.
                    addr = MtsimWrapper.MtsimGetPc();
                }
                else if (!String.IsNullOrEmpty(addrStr)) // address only
                {
                    // An absolute address takes the same prefix rule: lowercase "0x" is hex,
                    // otherwise decimal.
                    addr = addrStr.StartsWith("0x") ? Util.HexToUInt32(addrStr) : Convert.ToUInt32(addrStr);
                }
                else // Ilegal address format.
                {
                    // A sign with an offset but no "$pc" also lands here, so "+8" is rejected.
                    throw new FormatException();
                }

                return addr;
            }
            
            throw new FormatException();
        }
    }
}
