/*
 * Runs one debugging session against a simulator or target reached through MtsimWrapper, and turns
 * run, step, breakpoint, variable, memory, disassembly and register requests into GDB/MI-style
 * reply strings. The execution commands run on thread-pool tasks. Each task waits for
 * ThreadStopped, clears it, drives the target, rebuilds CallFrames from the new PC and passes its
 * stop record to the callback before setting ThreadStopped again. _prevPc, _prevOpcode and
 * _prevInterruptFunctionCallFlag carry the last stop point from one command to the next.
 * Breakpoint element indices mirror the wrapper's breakpoint slots, so a deletion renumbers the
 * indices above it. Variables created on request are cached by name, and later expressions reach
 * them through dotted paths.
 */
using Mono.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Branoria.sylatia
{
    public class DebugContext
    {
        /// <summary>
        /// Width in bytes of each row of the byte table that MtsimDisasmmble fills. The text in a
        /// row ends at its first zero byte or at this width.
        /// </summary>
        private static readonly int DISASM_LINE_LENGTH = 32;
        /// <summary>
        /// In mode 2 the first five bytes of a row are copied as the opcode field, and the
        /// instruction text starts one byte later, at index 6.
        /// </summary>
        private static readonly int DISASM_OPCODE_LENGTH = 5;

        /// <summary>
        /// The first 15 names of DisplayRegister, in declaration order, make up the register list
        /// shown to the IDE. A register number in a request is a position in this array.
        /// </summary>
        private static string[] _displayRegisterNames = Enum.GetNames(typeof(DisplayRegister))
                                                            .Take(15)
                                                            .ToArray();
        /// <summary>
        /// The same names wrapped in double quotes, ready to be joined into the register-names
        /// reply.
        /// </summary>
        private static string[] _displayRegisterQuotedNames = _displayRegisterNames.Select(regName => $"\"{regName}\"")
                                                                                   .ToArray();

        /// <summary>
        /// Parses the names back into enum values, so GetRegisterValues can map a requested
        /// register number to its DisplayRegister by index.
        /// </summary>
        private static DisplayRegister[] _displayRegisters = _displayRegisterNames.Select(name => (DisplayRegister)Enum.Parse(typeof(DisplayRegister), name))
                                                                            .ToArray();

        /// <summary>
        /// Keyed by variable name: a generated "varN" or a caller-supplied name, not the source
        /// expression. FindVariable resolves the first token of a dotted path against these keys.
        /// </summary>
        public Dictionary<string, Variable> Variables { get; private set; }

        /// <summary>
        /// Each element's Index is the wrapper slot that holds the breakpoint. Opcode is the
        /// instruction the breakpoint covers, used to show real code wherever memory holds the
        /// software-breakpoint opcode.
        /// </summary>
        public List<Breakpoint> Breakpoints { get; private set; }

        /// <summary>
        /// Rebuilt by ResetCallFrames after each stop, ordered outermost caller first.
        /// </summary>
        public CallFrames CallFrames { get; private set; }

        public DebugEnvironment Environment { get; private set; }

        public DebugInfo DebugInfo { get; set; }


        public bool LoadedFlag { get; private set; }

        /// <summary>
        /// Read by the breakpoint creators: before the program has started, a breakpoint in slot 1
        /// is accepted even when memory does not show the breakpoint opcode. Init clears it.
        /// </summary>
        public bool StartedFlag { get; set; }

        /// <summary>
        /// Ends the connection watchdog loop. It is set on program exit, on a detected reset and on
        /// a debug-server connection error.
        /// </summary>
        public bool ExitedFlag { get; private set; }

        /// <summary>
        /// Handshake between command tasks. Each execution command spins until this is true, clears
        /// it while it runs, and the stop handlers set it back after sending a stop record. It
        /// starts true, so the first command runs at once.
        /// </summary>
        public bool ThreadStopped { get; set; }

        /// <summary>
        /// Set by CancellExecution. GetCallFrameString then rebuilds the frames once at the nearest
        /// breakable address and clears it. Creating a breakpoint from a set of lines also clears
        /// it.
        /// </summary>
        public bool Interrupted { get; private set; }

        /// <summary>
        /// When set, the next ContinueAsync does not run the target. It reports end-stepping-range
        /// at the current frame and clears the flag.
        /// </summary>
        public bool InvalidateNextContinue { get; set; }


        /// <summary>
        /// Source of breakpoint numbers. It only counts up, so a number is never reused after a
        /// deletion. The multi-line CreateBreakpoint takes a number even when it ends up returning
        /// null.
        /// </summary>
        private int _breakpointCount;

        /// <summary>
        /// Counter behind generated names "var1", "var2" and so on. Only CreateVariable wraps it
        /// back to 0.
        /// </summary>
        private uint _variableCount;

        /// <summary>
        /// Starts at uint.MaxValue so the first Continue cannot match the current PC. It therefore
        /// runs the target at once instead of single-stepping first.
        /// </summary>
        private uint _prevPc = uint.MaxValue;

        /// <summary>
        /// Opcode at _prevPc, with a software-breakpoint opcode replaced by the saved original.
        /// StepIn checks it to tell whether the instruction just executed was a call.
        /// </summary>
        private uint _prevOpcode = Constants.InvalidOpcode;

        /// <summary>
        /// Whether the last stop was in a function whose name matches InterruptFunctionRegex.
        /// Stepping compares it with the new PC's function to detect entering or leaving such a
        /// function.
        /// </summary>
        private bool _prevInterruptFunctionCallFlag;

        /// <summary>
        /// Cached by GetStackCheckGuard once the guard symbol resolves. While it stays null, every
        /// check tries to create it again.
        /// </summary>
        private Variable _stackCheckGuard;


        public InterpreterType InterpreterType { get; set; }

        public bool ShowRegisters { get; set; }

        public int IdePid { get; set; }

        public uint DebugPort { get; set; }

        public uint DebugClock { get; set; }

        public string MemoryWindowSettingPath { get; set; }

        public bool ShowMemoryWindow { get; set; }

        public string PeripheralWindowSettingPath { get; set; }

        public bool ShowPeripheralWindow { get; set; }

        public string Tty { get; set; }

        public MtsimSetting MtsimSetting { get; set; }

        /// <summary>
        /// Null until ResetExecCancellationSource or GetNewExecCancellationToken runs.
        /// </summary>
        public CancellationTokenSource ExecCancellationSource { get; private set; }


        /// <summary>
        /// Cleared when the watchdog cannot connect or when a wrapper call returns a connection
        /// error. After that ExitInferior keeps the stored ExitCode instead of reading ER14.
        /// </summary>
        public bool IsDebugServerConnected { get; private set; }

        /// <summary>
        /// Starting frame pointer for the backward stack walk in ResetCallFramesReverse after a
        /// reset.
        /// </summary>
        public uint SpInitialValue { get; set; }

        /// <summary>
        /// Set when a breakpoint could not be planted in memory. In that mode GoThroughPrologue
        /// only single-steps, and StepOver and StepOut do not run to return addresses.
        /// </summary>
        public bool RomMode { get; set; }

        /// <summary>
        /// Starts as Constants.InvalidExitCode and takes the value of ER14 when the program exits
        /// while the server is connected.
        /// </summary>
        public int ExitCode { get; private set; }

        /// <summary>
        /// Starts with empty collections and ThreadStopped set to true, so the first execution
        /// command does not wait. DisplayFormat is assigned through the Variable type, so it
        /// applies to every Variable, not only to this session's.
        /// </summary>
        public DebugContext(DebugInfo debugInfo, DisplayFormat format)
        {
            Environment = new DebugEnvironment();
            Variables = new Dictionary<string, Variable>();
            Breakpoints = new List<Breakpoint>();
            DebugInfo = debugInfo;
            CallFrames = new CallFrames();
            LoadedFlag = false;
            StartedFlag = false;
            ExitedFlag = false;
            ThreadStopped = true;
            Variable.DisplayFormat = format;
            IsDebugServerConnected = true;
            ExitCode = Constants.InvalidExitCode;
        }

        /// <summary>
        /// Marks the program as loaded but not started and replaces CallFrames with an empty set.
        /// Breakpoints, Variables and the _prev* stop state are kept. RunAsync calls this right
        /// after resetting the target.
        /// </summary>
        public void Init(DebugInfo debugInfo)
        {
            LoadedFlag = true;
            StartedFlag = false;
            ExitedFlag = false;
            DebugInfo = debugInfo;
            CallFrames = new CallFrames();
        }

        /// <summary>
        /// Outside plain Mtsim mode, starts a background loop that opens and closes a TCP
        /// connection to the proxy every CheckConnectivityInterval until ExitedFlag is set. The
        /// first SocketException marks the server as disconnected, feeds "quit" to
        /// CommandInterpreter as a command line and ends the loop. MtsimSetting must be set before
        /// this is called.
        /// </summary>
        public void StartCheckingConnection()
        {
            if (MtsimSetting.Mode != MtsimMode.Mtsim)
            {
                Task.Run(() =>
                {
                    while (!ExitedFlag)
                    {
                        TcpClient tcpClient = null;

                        try
                        {
                            // The connection is only a probe. The finally block disposes it at
                            // once, whether the loop goes on or not.
                            tcpClient = new TcpClient(MtsimSetting.MtProxyAddress, (int)MtsimSetting.MtProxyPort);
                        }
                        catch (SocketException)
                        {
                            IsDebugServerConnected = false;
                            CommandInterpreter.AddCommandLine("quit");
                            break;
                        }
                        finally
                        {
                            if (tcpClient != null)
                            {
                                tcpClient.Dispose();
                            }
                        }

                        Thread.Sleep(Constants.CheckConnectivityInterval);
                    }
                });
            }
        }

        /// <summary>
        /// Tests whether the byte at ResetAddress can be written: it reads the byte, writes the
        /// byte plus one, then reads it again. An unchanged read returns true. Otherwise the
        /// original is written back and the result is false. Example: read 0x12, write 0x13, read
        /// back 0x12, so true. The byte cast wraps 0xFF + 1 to 0x00.
        /// </summary>
        public bool CheckRomMode()
        {
            var ret = false;

            var addrByte = new byte[1];
            var addrByteInc = new byte[1];
            MtsimWrapper.MtsimGetMemoryValue(Constants.ResetAddress, 1, addrByte);
            MtsimWrapper.MtsimSetMemoryValue(Constants.ResetAddress, (byte)(addrByte[0] + 1));
            MtsimWrapper.MtsimGetMemoryValue(Constants.ResetAddress, 1, addrByteInc);
            if (addrByte[0] == addrByteInc[0])
            {
                ret = true;
            }
            else
            {
                // The restore is needed only on this branch, because only here did the write
                // change memory.
                MtsimWrapper.MtsimSetMemoryValue(Constants.ResetAddress, addrByte[0]);
                ret = false;
            }

            return ret;
        }
        /// <summary>
        /// Only forwards the clock outside Mtsim mode. In Mtsim mode the call does nothing.
        /// </summary>
        public void SetDebugClock(uint clock)
        {
            if (MtsimSetting.Mode != MtsimMode.Mtsim)
            {
                MtsimWrapper.MtsimSetDebugIfClock(clock);
            }
        }

        public void ResetExecCancellationSource()
        {
            ExecCancellationSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Replaces the source on every call, so a token handed out earlier is no longer reached by
        /// CancelExecution.
        /// </summary>
        public CancellationToken GetNewExecCancellationToken()
        {
            ResetExecCancellationSource();
            return ExecCancellationSource.Token;
        }

        /// <summary>
        /// Needs ResetExecCancellationSource or GetNewExecCancellationToken to have run first,
        /// since the source starts out null.
        /// </summary>
        public void CancelExecution()
        {
            ExecCancellationSource.Cancel();
        }

        /// <summary>
        /// Builds one breakpoint with an element for each breakable address the line maps to,
        /// labelled "file:line". It returns null when the line has no such address or none could be
        /// planted. forceFlag is not read.
        /// </summary>
        public Breakpoint AddBreakByFileLine(string fileName, uint lineNum, bool forceFlag)
        {
            IEnumerable<DebugLineElement> lines = DebugInfo.FileLineToBreakableDebugLines(fileName, lineNum);
            if (lines != null && 0 < lines.Count())
            {
                return CreateBreakpoint(lines, $"{fileName}:{lineNum}");
            }
            return null;
        }

        /// <summary>
        /// The entry-point function is located by the low PC of its first location range. Any other
        /// function uses the lowest address among its debug line keys. The breakpoint then goes on
        /// the first debug line at that address.
        /// </summary>
        public Breakpoint AddBreakByFunction(string funcName, bool forceFlag)
        {
            uint address;
            if (funcName == Constants.EntoryPointFuncName)
            {
                address = DebugInfo.GetEntoryPointFuncInfoDie().Location.LocationRangeList.First().LowPc;
            }
            else
            {
                address = DebugInfo.GetDebugLineElements(funcName)
                                   .Keys
                                   .OrderBy(k => k)
                                   .First();
            }

            var lines = DebugInfo.PcToDeubgLines(address);
            return CreateBreakpoint(lines.First(), funcName);
        }

        public Breakpoint CreateNativeBreakpoint(uint address)
        {
            // Read before MtsimAddBreakpoint, so the saved opcode is the real instruction and not
            // the breakpoint opcode that may be written there afterwards.
            var opcode = GetOpcode(address);

            var bpIndex = MtsimWrapper.MtsimAddBreakpoint(address);

            // A negative slot means the wrapper refused the breakpoint, so nothing is recorded.
            if (bpIndex < 0)
            {
                return null;
            }
            // Outside Mtsim mode, a nonzero slot whose address still does not read as the
            // software-breakpoint opcode did not take in memory. Before start, slot 1 is
            // tolerated. Otherwise RomMode is set and the slot freed. Example: after start, slot 2
            // reads back the original opcode, so slot 2 is deleted and null returned.
            if (bpIndex != 0 && MtsimSetting.Mode != MtsimMode.Mtsim
                && MtsimWrapper.MtsimGetOpcode(address) != Constants.SoftwareBreakpointOpcode)
            {
                if (StartedFlag || ((!StartedFlag) && (1 < bpIndex)))
                {
                    RomMode = true;
                    MtsimWrapper.MtsimDeleteBreakpoint(bpIndex);
                    return null;
                }
            }

            // Type "breakpoint" and Disp "keep" appear in the breakpoint-modified record that
            // BreakExecution sends.
            var bp = new Breakpoint();
            _breakpointCount++;
            bp.Number = _breakpointCount;
            bp.Type = "breakpoint";
            bp.Disp = "keep";
            bp.Enabled = true;
            bp.OriginalLocation = "";

            var bpElement = new BreakpointElement();
            bpElement.Address = address;
            bpElement.Func = "";
            bpElement.File = "";
            bpElement.Fullname = "";
            bpElement.Line = 0;
            bpElement.ThreadGroups = Constants.DefaultThreadGroup;
            bpElement.Index = bpIndex;
            bpElement.Opcode = opcode;
            bpElement.Enabled = true;

            bp.Elements.Add(bpElement);

            Breakpoints.Add(bp);

            return bp;
        }

        /// <summary>
        /// Returns the opcode at the address, unless it is the software-breakpoint opcode. Then it
        /// returns the Opcode saved by the first breakpoint element at that address. First throws
        /// InvalidOperationException if no element records the address.
        /// </summary>
        protected uint GetOpcode(uint address)
        {
            var opcode = (uint)MtsimWrapper.MtsimGetOpcode(address);
            if(Constants.SoftwareBreakpointOpcode == opcode)
            {
                opcode = Breakpoints.SelectMany(b => b.Elements)
                                    .Where(cb => cb.Address == address)
                                    .First()
                                    .Opcode;
            }
            return opcode;
        }

        /// <summary>
        /// Plants one debug line's address with the same refuse and RomMode rules as
        /// CreateNativeBreakpoint, but fills the function, file, full path and line from that debug
        /// line.
        /// </summary>
        public Breakpoint CreateBreakpoint(DebugLineElement line, string originalLocation)
        {
            var address = line.Address;

            var opcode = GetOpcode(address);
            var bpIndex = MtsimWrapper.MtsimAddBreakpoint(address);

            if (bpIndex < 0)
            {
                return null;
            }
            if (bpIndex != 0 && MtsimSetting.Mode != MtsimMode.Mtsim
                && MtsimWrapper.MtsimGetOpcode(address) != Constants.SoftwareBreakpointOpcode)
            {
                if (StartedFlag || ((!StartedFlag) && (1 < bpIndex)))
                {
                    RomMode = true;
                    MtsimWrapper.MtsimDeleteBreakpoint(bpIndex);
                    return null;
                }
            }

            var bp = new Breakpoint();
            _breakpointCount++;
            bp.Number = _breakpointCount;
            bp.Type = "breakpoint";
            bp.Disp = "keep";
            bp.Enabled = true;
            bp.OriginalLocation = originalLocation;

            var bpElement = new BreakpointElement();
            bpElement.Address = address;
            bpElement.Func = line.FuncName;
            bpElement.File = line.RelativePath;
            bpElement.Fullname = line.AbsolutePath;
            bpElement.Line = Convert.ToInt32(line.Line);
            bpElement.ThreadGroups = Constants.DefaultThreadGroup;
            bpElement.Index = bpIndex;
            bpElement.Opcode = opcode;
            bpElement.Enabled = true;

            bp.Elements.Add(bpElement);

            Breakpoints.Add(bp);

            return bp;
        }

        /// <summary>
        /// Takes a number first, then plants each line's address. Addresses that are refused or do
        /// not take are skipped. The breakpoint is registered if at least one element was planted;
        /// otherwise the result is null and the number is spent.
        /// </summary>
        public Breakpoint CreateBreakpoint(IEnumerable<DebugLineElement> lines, string originalLocation)
        {
            var bp = new Breakpoint();
            _breakpointCount++;
            bp.Number = _breakpointCount;
            bp.Type = "breakpoint";
            bp.Disp = "keep";
            bp.Enabled = true;
            bp.OriginalLocation = originalLocation;
            // Clearing this stops a later GetCallFrameString from rebuilding frames at the nearest
            // breakable address.
            if(Interrupted)
            {
                Interrupted = false;
            }

            foreach (var line in lines)
            {
                var address = line.Address;

                var opcode = GetOpcode(address);
                var bpIndex = MtsimWrapper.MtsimAddBreakpoint(address);

                if (bpIndex < 0)
                {
                    continue;
                }
                if (bpIndex != 0 && MtsimSetting.Mode != MtsimMode.Mtsim
                    && MtsimWrapper.MtsimGetOpcode(address) != Constants.SoftwareBreakpointOpcode)
                {
                    if (StartedFlag || ((!StartedFlag) && (1 < bpIndex)))
                    {
                        RomMode = true;
                        MtsimWrapper.MtsimDeleteBreakpoint(bpIndex);
                        continue;
                    }
                }

                var bpElement = new BreakpointElement();
                bpElement.Address = address;
                bpElement.Func = line.FuncName;
                bpElement.File = line.RelativePath;
                bpElement.Fullname = line.AbsolutePath;
                bpElement.Enabled = true;
                bpElement.Line = Convert.ToInt32(line.Line);
                bpElement.ThreadGroups = Constants.DefaultThreadGroup;
                bpElement.Index = bpIndex;
                bpElement.Opcode = opcode;

                bp.Elements.Add(bpElement);
            }

            if (bp.Elements.Count != 0)
            {
                Breakpoints.Add(bp);
                return bp;
            }

            return null;
        }

        /// <summary>
        /// Removes the breakpoint with this number and frees its slots from the highest index down.
        /// After each free, the indices of all remaining elements above the freed slot drop by one,
        /// matching the wrapper's renumbering. Example: this breakpoint holds slots 2 and 4, and
        /// another holds 3 and 5. Freeing 4 turns 5 into 4, and freeing 2 then turns 3 into 2 and 4
        /// into 3.
        /// </summary>
        public bool DeleteBreakpoint(int number)
        {
            var bp = Breakpoints.Where(b => b.Number == number).SingleOrDefault();
            if (bp == null)
            {
                return false;
            }

            Breakpoints.Remove(bp);

            // Descending order matters: freeing a lower slot first would shift the wrapper's
            // higher slots while this loop still holds their old indices.
            foreach (var delBpElement in bp.Elements.OrderByDescending(e => e.Index))
            {
                MtsimWrapper.MtsimDeleteBreakpoint(delBpElement.Index);

                // The breakpoint is already out of Breakpoints, so only the other breakpoints'
                // elements are renumbered.
                foreach (var e in Breakpoints.SelectMany(e => e.Elements).Where(e => delBpElement.Index < e.Index))
                {
                    e.Index--;
                }
            }

            return true;
        }

        /// <summary>
        /// Resets the target through the wrapper, reinitialises the session state through Init,
        /// then runs exactly as ContinueAsync does. Breakpoints stay planted.
        /// </summary>
        public Task<Breakpoint> RunAsync(int tokenNum, CommandResponseCallback callback, CommandResponseQueue responseQueue, CancellationToken interruptToken)
        {
            MtsimWrapper.MtsimReset();
            Init(DebugInfo);

            return ContinueAsync(tokenNum, callback, responseQueue, interruptToken);
        }

        /// <summary>
        /// Runs Continue on a thread-pool task once any previous command has stopped. The task's
        /// result is the breakpoint that was hit, or null.
        /// </summary>
        public Task<Breakpoint> ContinueAsync(int tokenNum, CommandResponseCallback callback, CommandResponseQueue responseQueue, CancellationToken interruptToken)
        {
            return Task.Run(() =>
            {
                Breakpoint reachBp;

                // Reports a stop at the current frame without touching the target, and sets
                // ThreadStopped itself because it skipped the wait.
                if (InvalidateNextContinue)
                {
                    InvalidateNextContinue = false;
                    var response = new List<string>()
                    {
                        $"*stopped,reason=\"end-stepping-range\",{GetCurrentFrameInformation()}",
                        $"(gdb)",
                    };

                    callback(responseQueue, response);
                    ThreadStopped = true;
                    return null;
                }
                else
                {
                    // Polls every millisecond until the previous command's stop handler has set
                    // ThreadStopped.
                    while (!ThreadStopped)
                    {
                        Thread.Sleep(1);
                    }
                }

                // Cleared before the target runs, so any command that arrives meanwhile waits.
                ThreadStopped = false;

                reachBp = Continue(tokenNum, callback, responseQueue, interruptToken);
                return reachBp;
            });
        }

        /// <summary>
        /// Sends breakpoint-modified and breakpoint-hit records for the element whose Index equals
        /// HitIndex. Each pair of backslashes in the breakpoint text becomes four. If no element
        /// matches, nothing is sent and ThreadStopped is left as it was.
        /// </summary>
        protected void BreakExecution(Breakpoint bp, CommandResponseCallback callback, CommandResponseQueue responseQueue)
        {
            foreach (var bpElement in bp.Elements)
            {
                if (bpElement.Index == bp.HitIndex)
                {
                    var response = new List<string>()
                    {
                        $"=breakpoint-modified,bkpt={bp.ToString().Replace(@"\\", @"\\\\")}",
                        $"*stopped,reason=\"breakpoint-hit\",disp=\"keep\",bkptno=\"{bp.Number}\",frame={{addr=\"0x{bpElement.Address:x8}\",func=\"{bpElement.Func}\",args=[],file=\"{bpElement.File}\",fullname=\"{bpElement.Fullname}\",line=\"{bpElement.Line}\"}},thread-id=\"{Constants.DefaultThreadId}\",stopped-threads=\"all\"",
                        "(gdb)",
                    };

                    callback(responseQueue, response);
                    ThreadStopped = true;
                }
            }
        }

        /// <summary>
        /// Reports an interrupt stop with an empty frame; the token prefix is left out when
        /// tokenNum is -1. It then records the current PC and opcode, so the next Continue
        /// single-steps off this spot before running.
        /// </summary>
        protected void CancellExecution(int tokenNum, CommandResponseCallback callback, CommandResponseQueue responseQueue)
        {
            Interrupted = true;
            var response = new List<string>()
            {
                $"{(tokenNum == -1 ? "" : tokenNum.ToString())}*stopped,reason=\"signal-received\",signal-name=\"SIGTRAP\",signal-meaning=\"Interrupt\",frame={{}},thread-id=\"1\",stopped-threads=\"all\"",
                "(gdb)",
            };

            callback(responseQueue, response);
            ThreadStopped = true;
            _prevPc = MtsimWrapper.MtsimGetPc();
            _prevOpcode = GetOpcode(_prevPc);
        }

        /// <summary>
        /// Sends the exited record. While the server is connected the code comes from ER14;
        /// otherwise the last stored ExitCode is used, which is InvalidExitCode unless an exit was
        /// read before.
        /// </summary>
        protected void ExitInferior(CommandResponseCallback callback, CommandResponseQueue responseQueue)
        {
            var response = new List<string>();
            if (IsDebugServerConnected)
            {
                ExitCode = (int)MtsimWrapper.MtsimGetExRegister(ExRegisterNum.ER14);
            }
            response.Add($"*stopped,reason=\"exited\",exit-code=\"{ExitCode}\"");
            response.Add($"(gdb)");

            callback(responseQueue, response);
            ThreadStopped = true;
        }

        /// <summary>
        /// Reads the current frame, so CallFrames must already be rebuilt for the new PC when this
        /// is called.
        /// </summary>
        protected void FinishExecution(CommandResponseCallback callback, CommandResponseQueue responseQueue)
        {
            var response = new List<string>()
            {
                $"*stopped,reason=\"end-stepping-range\",{GetCurrentFrameInformation()}",
                "(gdb)",
            };

            callback(responseQueue, response);
            ThreadStopped = true;
        }

        /// <summary>
        /// Runs the target to its next stop and classifies it as reset, exit, breakpoint hit or
        /// interrupt, sending the matching record. It returns the breakpoint that was hit, or null.
        /// If none of the four cases applies, nothing is sent.
        /// </summary>
        protected Breakpoint Continue(int tokenNum, CommandResponseCallback callback, CommandResponseQueue responseQueue, CancellationToken interruptToken)
        {
            uint pc;
            int bpIndex = Constants.InvalidBpIndex;
            Breakpoint hitBreakpoint = null;

            int countLoop = 0;
            // While the PC still equals the last stop point, for instance sitting on a breakpoint,
            // the target is single-stepped first. The loop ends when the PC moves or after the
            // seventh step, since countLoop is compared before it is incremented.
            while (_prevPc == (pc = MtsimWrapper.MtsimGetPc()))
            {
                // The last step's return value decides the next stage: anything other than
                // InvalidBpIndex is treated as the slot that stopped the target, and no continue
                // follows.
                bpIndex = MtsimWrapper.MtsimStepi(1);
                // A connection failure ends the session: the server is marked disconnected,
                // ExitedFlag is set, and an error plus an exited record with code -1 are sent.
                if ((Constants.MtsimWrapperUninitializedError == bpIndex) || (Constants.MtsimWrapperServerConnectionError == bpIndex))
                {
                    IsDebugServerConnected = false;
                    ExitedFlag = true;
                    callback(responseQueue, new List<string>
                    {
                        "^error,msg=\"Couldn't connect to debug server. Continue command failed. Debugger terminated.\"",
                        "*stopped,reason=\"exited\",exit-code=\"-1\"",
                    });
                    return null;
                }
                if (5 < countLoop++)
                {
                    break;
                }
            }

            if (bpIndex == Constants.InvalidBpIndex)
            {
                // Runs until the wrapper returns; its result is the slot of the breakpoint that
                // stopped the target.
                bpIndex = MtsimWrapper.MtsimContinue();
                if ((Constants.MtsimWrapperUninitializedError == bpIndex) || (Constants.MtsimWrapperServerConnectionError == bpIndex))
                {
                    IsDebugServerConnected = false;
                    ExitedFlag = true;
                    callback(responseQueue, new List<string>
                    {
                        "^error,msg=\"Couldn't connect to debug server. Continue command failed. Debugger terminated.\"",
                        "*stopped,reason=\"exited\",exit-code=\"-1\"",
                    });
                    return null;
                }
                pc = MtsimWrapper.MtsimGetPc();
            }

            // The stop point is recorded before classification, so later steps and the prologue
            // skip start from here.
            _prevPc = pc;
            _prevOpcode = GetOpcode(pc);
            _prevInterruptFunctionCallFlag = IsInterruptFunction(pc);
            // This lookup sets HitIndex without counting a hit; the lookup after the prologue skip
            // is the one that increments Times.
            hitBreakpoint = GetHitBreakpoint(bpIndex, false);

            // A PC at the reset or init address means the CPU restarted. UnintendedResetDetected
            // reports it, and the session is treated as exited.
            if (IsResetOccurred(pc))
            {
                UnintendedResetDetected(responseQueue);
                ExitedFlag = true;
                hitBreakpoint = null;
            }
            else if (pc - Constants.ExitAddress <= 2)
            {
                ExitedFlag = true;
                hitBreakpoint = null;
            }

            if (ExitedFlag)
            {
                ExitInferior(callback, responseQueue);
            }
            else if (hitBreakpoint != null)
            {
                // Taken at the hit address, before GoThroughPrologue may move the PC forward.
                var funcInfoDie = DebugInfo.GetFuncInfoDie(pc);

                // Moves the target to the prologue end. If another breakpoint stops it first,
                // bpIndex becomes that breakpoint's slot, so the reported hit follows where the
                // target really is.
                pc = GoThroughPrologue(pc, ref bpIndex);
                if (pc == Constants.InvalidPc)
                {
                    callback(responseQueue, new List<string>
                    {
                        "^error,msg=\"Couldn't connect to debug server. Continue command failed.\"",
                    });
                    return null;
                }

                hitBreakpoint = GetHitBreakpoint(bpIndex, true);
                ResetCallFrames(pc, _prevOpcode, funcInfoDie);
                BreakExecution(hitBreakpoint, callback, responseQueue);
            }
            else if (interruptToken.IsCancellationRequested)
            {
                CancellExecution(tokenNum, callback, responseQueue);
            }

            return hitBreakpoint;
        }

        /// <summary>
        /// Gives the frame top for the next caller. An interrupt function's frame top is one past
        /// its return-address pointer, while GetReturnAddressPointer put that pointer one lower. So
        /// both kinds give frameTop + frameSize; for example top 0x8F00 and size 6 give 0x8F06.
        /// </summary>
        protected uint GetFrameTop(DebugInfoDIE funcInfoDie, uint returnAddressPtr)
        {
            uint frameTop = uint.MaxValue;
            if (Constants.InterruptFunctionRegex.IsMatch(funcInfoDie.Name))
            {
                frameTop = returnAddressPtr + 1;
            }
            else
            {
                frameTop = returnAddressPtr;
            }

            return frameTop;
        }

        /// <summary>
        /// Builds the call stack from the stop point outward. The frame top starts at the SP the
        /// wrapper reports. Each function's frame size locates its return-address pointer, and the
        /// address stored there is the caller's PC. An inlined function instead continues at the
        /// end of its enclosing range. The walk ends at an address with no function DIE, and the
        /// list is reversed so the outermost caller comes first.
        /// </summary>
        public void ResetCallFrames(uint pc, uint opcode, DebugInfoDIE funcInfoDie)
        {
            var callFrames = new List<CallFrame>();

            uint frameTop = MtsimWrapper.MtsimGetSp();

            if (MtsimSetting.Mode == MtsimMode.Mtsim)
            {
                // Only in Mtsim mode: SP is moved up by one when the given opcode is a call or
                // swi, and down by one when it is a ret. Other modes use SP as read.
                if ((MtsimWrapper.MtsimIsCall(opcode) != 0) || (MtsimWrapper.MtsimIsSwi(opcode) != 0))
                {
                    frameTop++;
                }
                else if (MtsimWrapper.MtsimIsRet(opcode) != 0)
                {
                    frameTop--;
                }
            }

            // A null DIE returns before Clear, so the previous frames stay in place.
            if (funcInfoDie == null)
            {
                return;
            }

            uint calleeFrameSize = GetFrameSize(funcInfoDie);
            var frame = CreateCallFrame(pc, funcInfoDie, true);
            callFrames.Add(frame);

            // Normal function example: frame top 0x8F00 and frame size 6 give a pointer of 0x8F06,
            // and the return address is read from the bytes ending there.
            uint returnAddressPtr = GetReturnAddressPointer(funcInfoDie, frameTop, calleeFrameSize);
            uint returnAddress = uint.MaxValue;
            if (returnAddressPtr != uint.MaxValue)
            {
                returnAddress = GetReturnAddress(returnAddressPtr);
                frameTop = GetFrameTop(funcInfoDie, returnAddressPtr);
            }
            else
            {
                // A null or inlined DIE yields uint.MaxValue from GetReturnAddressPointer. The
                // caller's address is then the end of the inline range, and frameTop stays
                // unchanged.
                returnAddress = GetInlineReturnAddress(funcInfoDie, pc);
            }

            var callerFuncInfoDie = DebugInfo.GetFuncInfoDie(returnAddress);
            while (callerFuncInfoDie != null)
            {
                calleeFrameSize = GetFrameSize(callerFuncInfoDie);
                var tmp = CreateCallFrame(returnAddress, callerFuncInfoDie, false);
                callFrames.Add(tmp);

                returnAddressPtr = GetReturnAddressPointer(callerFuncInfoDie, frameTop, calleeFrameSize);
                if (returnAddressPtr != uint.MaxValue)
                {
                    returnAddress = GetReturnAddress(returnAddressPtr);
                    frameTop = GetFrameTop(callerFuncInfoDie, returnAddressPtr);
                }
                else
                {
                    returnAddress = GetInlineReturnAddress(callerFuncInfoDie, returnAddress);
                }

                callerFuncInfoDie = DebugInfo.GetFuncInfoDie(returnAddress);
            }

            // The list is built innermost first; reversing it puts the outermost frame at index 0,
            // which GetFrameOffset and ShowBacktrace assume.
            callFrames.Reverse();
            // Clear and AddRange keep the same CallFrames instance, so references held elsewhere
            // still see the new frames.
            CallFrames.Clear();
            CallFrames.AddRange(callFrames);
        }

        /// <summary>
        /// A backtrace after a reset needs the stack-check guard symbol, since
        /// ResetCallFramesReverse checks each frame against its value.
        /// </summary>
        private bool IsShowBacktraceOnResetEnabled()
        {
            return (GetStackCheckGuard() != null);
        }

        private Variable GetStackCheckGuard()
        {
            if (_stackCheckGuard == null)
            {
                // The name "-" makes CreateVariable generate a "varN" name and register the guard
                // in Variables the first time it resolves.
                _stackCheckGuard = CreateVariable("-", "*", Constants.StackCheckGuardName);
            }

            return _stackCheckGuard;
        }

        /// <summary>
        /// Prints the frames innermost first as "#N" lines. Frame 0 shows the address range and
        /// source line range of its function, and the others show address and line. Each pair of
        /// backslashes in a path becomes one.
        /// </summary>
        private void ShowBacktrace(CommandResponseQueue responseQueue)
        {
            int frameNumber = 0;
            // Reverses CallFrames in place, so the collection stays innermost first after this
            // call until ResetCallFrames rebuilds it.
            CallFrames.Reverse();
            foreach (var frame in CallFrames)
            {
                if(frameNumber == 0)
                {
                    try
                    {
                        DebugInfoDIE funcInfoDie = DebugInfo.GetFuncInfoDie(frame.Addr);
                        var debugLines = DebugInfo.GetDebugLineElements(frame.Func)
                                                  .Select(element => element.Value)
                                                  .SelectMany(m => m)
                                                  .OrderBy(element => element.Line);
                        // Any failure here, such as a function with no lines or no range holding
                        // the address, falls to the catch and prints "??????" instead of
                        // addresses.
                        var debugLine = debugLines.First();
                        var lineLow = debugLine.Line;
                        var lineHigh = debugLines.Last().Line;
                        var locationRange = funcInfoDie.Location.LocationRangeList.Where(range => range.LowPc <= frame.Addr && frame.Addr < range.HighPc)
                                                                                  .FirstOrDefault();
                        var addrLow = locationRange.LowPc;
                        var addrHigh = locationRange.HighPc;

                        // HighPc is exclusive, so HighPc - 2 is printed as the upper address.
                        // Example: range 0x0100 to 0x0120 prints "0x0100-0x011e".
                        responseQueue.Add($"#{frameNumber++} 0x{addrLow:x4}-0x{addrHigh - 2:x4} in {frame.Func} at {frame.FullName.Replace(@"\\", @"\")}:{lineLow}-{lineHigh}");
                    }
                    catch(Exception)
                    {
                        responseQueue.Add($"#{frameNumber++} ?????? in {frame.Func} at {frame.FullName.Replace(@"\\", @"\")}");
                    }
                }
                else
                {
                    responseQueue.Add($"#{frameNumber++} 0x{frame.Addr:x4} in {frame.Func} at {frame.FullName.Replace(@"\\", @"\")}:{frame.Line}");
                }
            }

        }

        /// <summary>
        /// Rebuilds frames after a reset by walking saved frames down from SpInitialValue. A frame
        /// is accepted only when the return address read below its frame pointer decodes to a
        /// function's low PC and its canary slot equals the guard's current value. At the first
        /// frame that fails, ER2 and ER4 are set from the last accepted frame pointer and the
        /// frames are rebuilt from the last accepted PC. With no guard variable, CallFrames is just
        /// cleared.
        /// </summary>
        public void ResetCallFramesReverse(uint spInitialValue)
        {
            uint fpNow = uint.MaxValue;
            uint fpOld = SpInitialValue;
            uint pcNow = uint.MaxValue;
            uint pcOld = uint.MaxValue;
            byte[] pcStack = new byte[2];
            bool isCurrentFrameInterruptFunction = false;

            Variable guardVariable = GetStackCheckGuard();
            if(guardVariable == null)
            {
                CallFrames.Clear();
                return;
            }

            long curCanaryValue = guardVariable.GetValue();

            while (true)
            {
                // The saved return address sits OpcodeSize + 1 bytes below fpOld. The long
                // arithmetic lets a value below zero wrap into the uint range instead of throwing.
                uint addrPcOld = (uint)(((long)(ulong)fpOld - Constants.OpcodeSize) - 1);

                MtsimWrapper.MtsimGetMemoryValue((uint)addrPcOld, (int)Constants.PointerSize, pcStack);
                // When the loop stops, pcOld holds the PC of the last frame that passed both
                // checks, or uint.MaxValue if none did.
                pcOld = pcNow;
                pcNow = RestoreFuncAddressFromStack(pcStack);
                var funcName = DebugInfo.GetFuncName(pcNow, true);
                var frameInfo = DebugInfo.GetDebugFrame(pcNow, funcName);
                // If the value is not a function start, the slot three bytes lower is tried with
                // the interrupt-handler decoding, which subtracts 6 instead of 2. If that also
                // fails, the walk stops.
                if((frameInfo == null) || (frameInfo.LowPc != pcNow))
                {
                    addrPcOld -= 3;
                    MtsimWrapper.MtsimGetMemoryValue((uint)addrPcOld, (int)Constants.PointerSize, pcStack);

                    pcNow = RestoreFuncAddressFromStack(pcStack, true);
                    funcName = DebugInfo.GetFuncName(pcNow, true);
                    frameInfo = DebugInfo.GetDebugFrame(pcNow, funcName);
                    if((frameInfo == null) || (frameInfo.LowPc != pcNow))
                    {
                        break;
                    }

                    // interrupt handler
                    isCurrentFrameInterruptFunction = true;
                }

                // The canary sits one byte per saved register below the return-address slot, and
                // two bytes higher in an interrupt frame.
                var regOffsetSize = frameInfo.RegOffsetList.Count();
                var addrCanaryValue = (uint)((long)addrPcOld - regOffsetSize);
                if(isCurrentFrameInterruptFunction)
                {
                    addrCanaryValue += 2;
                }

                MtsimWrapper.MtsimGetMemoryValue(addrCanaryValue, (int)Constants.IntSize, pcStack);
                uint canaryValue = RestoreCanaryValueFromStack(pcStack);

                // A canary that differs from the guard's current value marks where the valid
                // frames end.
                if (curCanaryValue != canaryValue)
                {
                    break;
                }

                // Example: fpOld 0x9000 and frame size 8 give fpNow 0x8FF9 and a new fpOld of
                // 0x8FF8 for the next frame.
                fpNow = fpOld - frameInfo.GetFrameSize() + 1;
                fpOld = fpNow - 1;

                isCurrentFrameInterruptFunction = false;
            }

            {
                // Rebuilds from the last accepted frame; if pcOld has no function DIE, the frames
                // are left unchanged.
                var funcInfo = DebugInfo.GetFuncInfoDie(pcOld, true);
                if (funcInfo != null)
                {
                    uint fp = fpNow - 1;
                    // Both registers take the frame pointer cut to its low 16 bits.
                    MtsimWrapper.MtsimSetExRegister(ExRegisterNum.ER2, (ushort)fp);
                    MtsimWrapper.MtsimSetExRegister(ExRegisterNum.ER4, (ushort)fp);

                    ResetCallFrames(pcOld, Constants.InvalidOpcode, funcInfo);
                }
            }
        }

        /// <summary>
        /// Finds the inlined call whose range ends exactly at pc, which is the address
        /// GetInlineReturnAddress returns for a caller frame.
        /// </summary>
        protected DebugInfoDIE GetChildInlineFuncInfoDIE(DebugInfoDIE funcInfoDIE, uint pc)
        {
            return funcInfoDIE.DIES.Where(child => (child.Tag == DIETag.inlined_subroutine))
                                   .Where(child => child.Location.LocationRangeList.Any(range => range.HighPc == pc))
                                   .FirstOrDefault();
        }

        /// <summary>
        /// Fills a frame with the function, paths, line and arguments. The top frame, or a caller
        /// with no inline child ending at pc, takes its line from the debug line at pc, or the
        /// nearest one. A caller returning from an inlined call takes that call's CallLine. A null
        /// DIE or a PC with no lines at all gives an empty frame.
        /// </summary>
        protected CallFrame CreateCallFrame(uint pc, DebugInfoDIE funcInfoDIE, bool isTopFrame)
        {
            var frame = new CallFrame();

            if(funcInfoDIE == null)
            {
                return frame;
            }

            uint line;

            //inlined function info を取得
            var childInlineFuncInfoDIE = GetChildInlineFuncInfoDIE(funcInfoDIE, pc);

            if ((isTopFrame) || (childInlineFuncInfoDIE == null) || (childInlineFuncInfoDIE.Count == 0))
            {
                // An exact match is preferred; the nearest lines are only a fallback for PCs
                // between line entries.
                var lines = DebugInfo.PcToDeubgLines(pc);

                if ((lines == null) || (lines.Count() == 0))
                {
                    //近い関数情報をとってくる
                    lines = DebugInfo.FindNearestDebugLines(pc);
                    if ((lines == null) || (lines.Count() == 0))
                    {
                        return frame;
                    }
                }

                line = lines.First().Line;
            }
            else
            {
                line = childInlineFuncInfoDIE.CallLine;
            }

            frame.Addr = pc;
            frame.Func = funcInfoDIE.Name;
            frame.File = funcInfoDIE.RelativePath;
            frame.FullName = funcInfoDIE.AbsolutePath;
            frame.Line = line;
            frame.Args = CreateFuncArgs(pc, funcInfoDIE.Name, frame);
            return frame;
        }

        /// <summary>
        /// The pointer lies frameSize bytes above the frame top, one lower for interrupt functions.
        /// uint.MaxValue, for a null or inlined DIE, tells the callers to take the inline path.
        /// </summary>
        protected uint GetReturnAddressPointer(DebugInfoDIE calledFuncInfoDie, uint frameTop, uint frameSize)
        {
            if ((calledFuncInfoDie == null) || (calledFuncInfoDie.IsInlinedFunction))
            {
                return uint.MaxValue;
            }

            uint returnAddressPointer = frameTop + frameSize; 
            if (Constants.InterruptFunctionRegex.IsMatch(calledFuncInfoDie.Name))
            {
                returnAddressPointer--;
            }

            return returnAddressPointer;
        }

        /// <summary>
        /// Zero for a null or inlined DIE, which has no frame of its own. Otherwise it comes from
        /// the first DebugFrameTable entry with the same function name; First throws if there is
        /// none.
        /// </summary>
        protected uint GetFrameSize(DebugInfoDIE calledFuncInfoDie)
        {
            if ((calledFuncInfoDie == null) || (calledFuncInfoDie.IsInlinedFunction))
            {
                return 0;
            }
            return DebugInfo.DebugFrameTable.Where(frame => (frame.FuncName==calledFuncInfoDie.Name)).First().GetFrameSize();
        }

        /// <summary>
        /// Reads PointerSize bytes ending at the pointer, the first byte most significant. An odd
        /// value has its low bit cleared and 0x10000 added. Example with PointerSize 2: bytes 0x12
        /// and 0x35 give 0x1235, which is odd, so the result is 0x11234.
        /// </summary>
        protected uint GetReturnAddress(uint returnAddressPointer)
        {
            uint address = 0;
            int beginAddress = (int)Constants.PointerSize - 1;
            byte[] resultData = new byte[Constants.PointerSize];

            MtsimWrapper.MtsimGetMemoryValue(Convert.ToUInt16(returnAddressPointer - beginAddress), (int)Constants.PointerSize, resultData);
            for (int i = 0; i < Constants.PointerSize; i++)
            {
                uint value = resultData[i];
                address += (value << ((beginAddress - i) * 8));
            }

            if ((address & 1) == 1)
            {
                address = 0x10000 | (address & 0xfffe);
            }

            return address;
        }

        /// <summary>
        /// Starts from the end of the range of funcInfoDie that holds the address. While the
        /// function found there is also inlined, it moves to the end of that function's range. The
        /// result is the first address reached that lies in a non-inlined function.
        /// </summary>
        protected uint GetInlineReturnAddress(DebugInfoDIE funcInfoDie, uint address)
        {
            DebugInfoDIE parent = funcInfoDie;
            var highPc = parent.Location.GetCorrespondingLocationRange(address).HighPc;
            while ((parent = DebugInfo.GetFuncInfoDie(highPc, false)).IsInlinedFunction)
            {
                highPc = parent.Location.GetCorrespondingLocationRange(highPc).HighPc;
            }

            return highPc;
        }

        /// <summary>
        /// Waits for the previous command, steps once, then rebuilds frames at the new stop. It
        /// reports, in this order of priority, a breakpoint hit, an interrupt, an exit or a plain
        /// end of step.
        /// </summary>
        public Task StepInAsync(int tokenNum, StepMode stepMode, CommandResponseCallback callback, CommandResponseQueue responseQueue, CancellationToken interruptToken)
        {
            return Task.Run(() =>
            {
                while (!ThreadStopped)
                {
                    Thread.Sleep(1);
                }

                ThreadStopped = false;
                var bp = StepIn(stepMode, callback, responseQueue, interruptToken);

                var funcInfoDie = DebugInfo.GetFuncInfoDie(_prevPc);
                ResetCallFrames(_prevPc, _prevOpcode, funcInfoDie);

                if (bp != null)
                {
                    BreakExecution(bp, callback, responseQueue);
                }
                else if (interruptToken.IsCancellationRequested)
                {
                    CancellExecution(tokenNum, callback, responseQueue);
                }
                else if (ExitedFlag)
                {
                    ExitInferior(callback, responseQueue);
                }
                else
                {
                    FinishExecution(callback, responseQueue);
                }
            });
        }


        /// <summary>
        /// Executes single instructions until the PC lands on a breakable address, an interrupt is
        /// requested, or in instruction mode as soon as the PC moves. In line mode a call into code
        /// without debug info is run through to its return, and a call into debuggable code stops
        /// after the prologue. It returns the breakpoint, with its hit counted, for the last slot
        /// reported, or null.
        /// </summary>
        public Breakpoint StepIn(StepMode stepMode, CommandResponseCallback callback, CommandResponseQueue responseQueue, CancellationToken interruptToken)
        {
            uint pc = 0;
            uint opcode = 0;
            // Fetched once per call; the loop and the final stop test both look PCs up in it.
            var breakableAddresses = DebugInfo.GetAllBreakableAddress();
            int bpIndex = Constants.InvalidBpIndex;
            var isFromInterruptFunction = false;
            var hitFunctionEntryAddress = false;

            while (true)
            {
                // Executes one instruction and returns the new pc and the opcode there, with any
                // breakpoint slot as the result.
                bpIndex = MtsimWrapper.MtsimStepAndGetInfo(out pc, out opcode);
                if ((Constants.MtsimWrapperUninitializedError == bpIndex) || (Constants.MtsimWrapperServerConnectionError == bpIndex))
                {
                    IsDebugServerConnected = false;
                    ExitedFlag = true;
                    // The error is reported only when a callback was given.
                    if (callback != null)
                    {
                        callback(responseQueue, new List<string>
                        {
                            "^error,msg=\"Couldn't connect to debug server. Step command failed. Debugger terminated.\"",
                        });
                    }
                    return null;
                }

                //RESET呼び出し時の処理
                if (IsResetOccurred(pc))
                {
                    // A CPU reset ends stepping: it is reported through UnintendedResetDetected
                    // and the session is treated as exited.
                    UnintendedResetDetected(responseQueue);
                    ExitedFlag = true;
                    return null;
                }

                isFromInterruptFunction = IsInterruptFunction(pc);

                // to skip the Context saving instructions
                if (_prevPc != pc)
                {
                    // The flag changes only once the PC reaches a breakable address, so a crossing
                    // seen in the middle of context-saving code is checked again at each later
                    // step.
                    if (_prevInterruptFunctionCallFlag != isFromInterruptFunction)
                    {
                        if (breakableAddresses.ContainsKey(pc))
                        {
                            // 今回のＰＣが割込み関数の場合、現在のフレーム情報を更新する
                            // ブレーク行にフレーム情報を更新しないと割込み関数情報が作られない。
                            if (isFromInterruptFunction)
                            {
                                _prevInterruptFunctionCallFlag = true;
                                // In line mode, entering an interrupt function also runs past its
                                // prologue, so the step stops on the handler's first line of code.
                                if (stepMode == StepMode.Line)
                                {
                                    pc = GoThroughPrologue(pc, ref bpIndex);
                                    if (pc == Constants.InvalidPc)
                                    {
                                        IsDebugServerConnected = false;
                                        ExitedFlag = true;
                                        callback(responseQueue, new List<string>
                                        {
                                            "^error,msg=\"couldn't connect to debug server. Step command failed. Debugger teminated.\"",
                                        });
                                        return null;
                                    }
                                }
                            }

                            // Repeats true when entering, and records false when leaving an
                            // interrupt function.
                            _prevInterruptFunctionCallFlag = isFromInterruptFunction;
                        }
                    }

                    // Checks whether the instruction just executed, at _prevPc, was a call. A
                    // debuggable target is only flagged here, and the prologue is skipped after
                    // the loop. In line mode, a target without debug info is run to its return
                    // address with a temporary breakpoint, and the pc and opcode are read again.
                    if (MtsimWrapper.MtsimIsCall(_prevOpcode) != 0)
                    {
                        var callDestination = MtsimWrapper.MtsimGetCallDestination(_prevPc, _prevOpcode);
                        if (DebugInfo.IsDebuggableFuncAddress(callDestination))
                        {
                            hitFunctionEntryAddress = true;
                        }
                        else if (stepMode == StepMode.Line)
                        {
                            uint retAddr = MtsimWrapper.MtsimGetReturnAddress();
                            Breakpoint tmpRetAddrBp = CreateNativeBreakpoint(retAddr);
                            if (tmpRetAddrBp != null)
                            {
                                int tmpBpIndex = MtsimWrapper.MtsimContinue();
                                if ((Constants.MtsimWrapperUninitializedError == tmpBpIndex) || (Constants.MtsimWrapperServerConnectionError == tmpBpIndex))
                                {
                                    IsDebugServerConnected = false;
                                    ExitedFlag = true;
                                    callback(responseQueue, new List<string>
                                    {
                                        "^error,msg=\"couldn't connect to target board. Step command failed. Debugger terminated.\"",
                                    });
                                    return null;
                                }

                                // Stopping on the temporary breakpoint is not a user hit. Any
                                // other slot means a user breakpoint inside the called code
                                // stopped the run, and that slot is kept.
                                if (tmpBpIndex != tmpRetAddrBp.Elements.First().Index)
                                {
                                    bpIndex = tmpBpIndex;
                                }
                                DeleteBreakpoint(tmpRetAddrBp.Number);
                                pc = MtsimWrapper.MtsimGetPc();
                                opcode = (uint)MtsimWrapper.MtsimGetOpcode(pc);
                            }
                        }
                    }

                    // to detect Program termination.
                    if (Constants.ExitAddress == pc)
                    {
                        // Unlike Continue, which checks a three-byte window, a step ends the
                        // session only at ExitAddress exactly.
                        ExitedFlag = true;
                        return null;
                    }

                    // The stop point is updated only when the PC moved; an instruction that leaves
                    // the PC unchanged is stepped again.
                    _prevPc = pc;
                    _prevOpcode = opcode;

                    if (breakableAddresses.ContainsKey(pc) ||
                        interruptToken.IsCancellationRequested ||
                        (stepMode == StepMode.Instruction))
                    {
                        break;
                    }
                }
            }

            // Only a call into debuggable code sets this, so the step lands after that function's
            // prologue in line mode, or at its entry in instruction mode.
            if (hitFunctionEntryAddress)
            {
                if (stepMode == StepMode.Line)
                {
                    pc = GoThroughPrologue(pc, ref bpIndex);
                    if (pc == Constants.InvalidPc)
                    {
                        IsDebugServerConnected = false;
                        ExitedFlag = true;
                        callback(responseQueue, new List<string>
                        {
                            "^error,msg=\"couldn't connect to target board. Step command failed. Debugger terminated.\"",
                        });
                        return null;
                    }
                }
            }

            // The slot comes from the last step, continue or prologue skip; a negative value means
            // no breakpoint stopped the target.
            if (0 <= bpIndex)
            {
                return GetHitBreakpoint(bpIndex, true);
            }

            return null;
        }

        /// <summary>
        /// True when the PC is at the reset address or the init address.
        /// </summary>
        protected bool IsResetOccurred(uint pc)
        {
            return ((pc == Constants.ResetAddress) || (pc == Constants.InitAddress));
        }

        /// <summary>
        /// With the guard symbol available, sends an error line followed by backtrace lines from
        /// the stack walk and returns true. Otherwise it adds a hint about showBacktraceOnReset,
        /// but only when the queue is empty, and returns false.
        /// </summary>
        protected bool UnintendedResetDetected(CommandResponseQueue responseQueue)
        {
            if (IsShowBacktraceOnResetEnabled())
            {
                responseQueue.Add("^error,msg=\"CPU resetting detected. Dumping stack backtrace information.\"");
                ResetCallFramesReverse(SpInitialValue);
                ShowBacktrace(responseQueue);
                return true;
            }
            else
            {
                if (responseQueue.Count == 0)
                {
                    responseQueue.Add("^error,msg=\"CPU resetting detected. To display stack backtrace information on CPU resetting, enable the IDE setting `showBacktraceOnReset` and rebuild.\"");
                }

                return false;
            }
        }

        /// <summary>
        /// Decodes a stored return address with the first byte as the high byte, then subtracts 2,
        /// or 6 for an interrupt handler. A low byte of 0xFE takes 256 more. Examples: 0x12, 0x34
        /// gives 0x1232, and 0x12, 0xFE gives 0x12FC - 0x100 = 0x11FC.
        /// </summary>
        protected uint RestoreFuncAddressFromStack(byte[] stackData, bool isInterruptHandler = false)
        {
            byte second = stackData[0];
            byte first = stackData[1];
            uint value = (uint)second << 8 | first;

            if (isInterruptHandler)
            {
                value = value - 6;
            }
            else
            {
                value = value - 2;
            }

            if (first == 0xfe)
            {
                value -= 256;
            }

            return value;
        }

        /// <summary>
        /// Unlike return addresses, the canary is read with its first byte as the low byte.
        /// Example: 0x34, 0x12 gives 0x1234.
        /// </summary>
        protected uint RestoreCanaryValueFromStack(byte[] stackData)
        {
            byte offset = stackData[0];

            return (uint)(stackData[1] << (8 * 1) | offset);
        }

        /// <summary>
        /// Finds the first breakpoint with an element in this slot and records the slot in
        /// HitIndex, which BreakExecution uses to choose the reported element. Times is counted
        /// only when asked, so the same stop is not counted twice.
        /// </summary>
        protected Breakpoint GetHitBreakpoint(int bpIndex, bool incrementTimes)
        {
            var bp = Breakpoints.Where(b => b.Elements.Any(e => e.Index == bpIndex))
                                .FirstOrDefault();

            if (bp != null)
            {
                if (incrementTimes)
                {
                    bp.Times++;
                }

                bp.HitIndex = bpIndex;
            }

            return bp;
        }

        /// <summary>
        /// If pc lies before its function's prologue_end line, moves the target there. Outside
        /// RomMode and Mtsim mode, with more than two bytes to go, it first continues to a
        /// temporary breakpoint two bytes before the end and returns early if another breakpoint
        /// stopped the run. It then single-steps until the PC reaches the end. It returns InvalidPc
        /// on a connection error, and pc unchanged when there is no function, no prologue_end line,
        /// or pc is already past it.
        /// </summary>
        protected uint GoThroughPrologue(uint pc, ref int bpIndex)
        {
            var opcode = GetOpcode(pc);
            var funcName = DebugInfo.GetFuncName(pc);
            if (funcName != null)
            {
                var funcInfoDie = DebugInfo.GetFuncInfoDie(pc, funcName);
                // SingleOrDefault gives null when no prologue_end line lies in the function's
                // range, and throws if more than one does.
                var prologueEndLine = DebugInfo.GetDebugLineElements(funcName)
                                               .Select(pair => pair.Value)
                                               .SelectMany(lines => lines)
                                               .Where(line => funcInfoDie.Location.IsInRange(line.Address))
                                               .Where(line => (line.Flag & DebugLineFlag.prologue_end) != 0)
                                               .SingleOrDefault();
                int newBpIndex = Constants.InvalidBpIndex;

                if ((prologueEndLine != null) && (pc < prologueEndLine.Address))
                {
                    // Example: pc 0x0200 and prologue end 0x0208 put the temporary breakpoint at
                    // 0x0206, and the step loop covers the rest. At pc 0x0206 the test fails, so
                    // only stepping is used.
                    if (!RomMode && (MtsimSetting.Mode != MtsimMode.Mtsim) && (pc < prologueEndLine.Address - 2))
                    {
                        var prologueEndBp = CreateNativeBreakpoint(prologueEndLine.Address - 2);
                        if (prologueEndBp != null)
                        {
                            newBpIndex = MtsimWrapper.MtsimContinue();
                            if ((Constants.MtsimWrapperUninitializedError == newBpIndex) || (Constants.MtsimWrapperServerConnectionError == newBpIndex))
                            {
                                return Constants.InvalidPc;
                            }

                            DeleteBreakpoint(prologueEndBp.Number);
                            _prevPc = MtsimWrapper.MtsimGetPc();
                            _prevOpcode = (uint)MtsimWrapper.MtsimGetOpcode(_prevPc);

                            // Stopping anywhere other than the temporary breakpoint means another
                            // breakpoint stopped the run first; that stop is reported and the
                            // prologue skip ends.
                            if (_prevPc != prologueEndBp.Elements.First().Address)
                            {
                                bpIndex = newBpIndex;
                                return _prevPc;
                            }
                        }
                    }

                    // The do-while steps at least once, which also moves the target off
                    // prologue_end - 2 after the fast path.
                    do
                    {
                        newBpIndex = MtsimWrapper.MtsimStepAndGetInfo(out pc, out opcode);
                        if ((Constants.MtsimWrapperUninitializedError == newBpIndex) || (Constants.MtsimWrapperServerConnectionError == newBpIndex))
                        {
                            return Constants.InvalidPc;
                        }

                        var isFromInterruptFunction = IsInterruptFunction(pc);
                        // Entering an interrupt function at a breakable address stops the skip
                        // there and leaves the flag for StepIn to update.
                        if ((_prevInterruptFunctionCallFlag != isFromInterruptFunction) &&
                            DebugInfo.GetAllBreakableAddress().ContainsKey(pc))
                        {
                            // 今回のＰＣが割込み関数の場合、現在のフレーム情報を更新する
                            // ブレーク行にフレーム情報を更新しないと割込み関数情報が作られない。
                            if (isFromInterruptFunction)
                            {
                                break;
                            }

                            _prevInterruptFunctionCallFlag = isFromInterruptFunction;
                        }
                    }
                    while (pc < prologueEndLine.Address);

                    // The caller's slot is replaced only when the last step reported a breakpoint.
                    if (0 <= newBpIndex)
                    {
                        bpIndex = newBpIndex;
                    }

                    _prevPc = pc;
                    _prevOpcode = opcode;
                }
            }
            return pc;
        }

        /// <summary>
        /// False when the PC belongs to no known function.
        /// </summary>
        protected bool IsInterruptFunction(uint pc)
        {
            var funcName = DebugInfo.GetFuncName(pc);

            if (funcName == null)
            {
                return false;
            }

            return Constants.InterruptFunctionRegex.IsMatch(funcName);
        }

        /// <summary>
        /// Creates one Variable for each parameter DIE of the function at pc, bound to the frame
        /// being built.
        /// </summary>
        protected IEnumerable<Variable> CreateFuncArgs(uint pc, string funcName, CallFrame callFrame)
        {
            var args = new List<Variable>();
            var debugFrame = DebugInfo.GetDebugFrame(pc, funcName);
            var parameterDies = DebugInfo.GetParameterDies(pc, funcName);

            foreach (var die in parameterDies)
            {
                var variable = VariableCreater.CreateVariable(pc, die, die.Name, die.Name, callFrame, null, 0);
                args.Add(variable);
            }

            return args;
        }

        /// <summary>
        /// Only stores the number; CallFrames decides which frame the current frame then is.
        /// </summary>
        public void SelectStackFrame(int frameNumber)
        {
            CallFrames.CurrentFrameNumber = frameNumber;
        }

        /// <summary>
        /// Runs StepOver on a thread-pool task once the previous command has stopped.
        /// </summary>
        public Task<Breakpoint> StepOverAsync(int tokenNum, StepMode stepMode, CommandResponseCallback callback, CommandResponseQueue responseQueue, CancellationToken interruptToken)
        {
            return Task.Run(() =>
            {
                while (!ThreadStopped)
                {
                    Thread.Sleep(1);
                }

                ThreadStopped = false;
                return StepOver(tokenNum, stepMode, callback, responseQueue, interruptToken);
            });
        }

        /// <summary>
        /// Steps over calls by comparing ER2 against its value at the start. A step that lowers ER2
        /// is treated as being inside a call and, outside RomMode, is run to its return address.
        /// Stepping finishes when ER2 differs from the start value, the function is the same, or it
        /// is a function from the frames before the step. Stops at breakpoints, interrupts and
        /// exits are reported at once.
        /// </summary>
        public Breakpoint StepOver(int tokenNum, StepMode stepMode, CommandResponseCallback callback, CommandResponseQueue responseQueue, CancellationToken interruptToken)
        {
            Breakpoint hitBp = null;
            uint prevFuncSp = MtsimWrapper.MtsimGetExRegister(ExRegisterNum.ER2);

            var funcInfoDie = DebugInfo.GetFuncInfoDie(_prevPc);
            DebugInfoDIE prevFuncInfoDie = null;
            var prevFuncName = funcInfoDie.Name;
            // A deferred query: it reads CallFrames at each use, and the frames are not rebuilt
            // inside the loop until the loop stops, so it lists the frames from before the step.
            var parentFuncNames = CallFrames.Select(frame => frame.Func);

            while (true)
            {
                hitBp = StepIn(stepMode, callback, responseQueue, interruptToken);

                if (hitBp != null)
                {
                    prevFuncInfoDie = DebugInfo.GetFuncInfoDie(_prevPc);
                    ResetCallFrames(_prevPc, _prevOpcode, prevFuncInfoDie);
                    BreakExecution(hitBp, callback, responseQueue);
                    break;
                }
                else if (interruptToken.IsCancellationRequested)
                {
                    prevFuncInfoDie = DebugInfo.GetFuncInfoDie(_prevPc);
                    ResetCallFrames(_prevPc, _prevOpcode, prevFuncInfoDie);
                    CancellExecution(tokenNum, callback, responseQueue);
                    break;
                }
                else if (ExitedFlag)
                {
                    prevFuncInfoDie = DebugInfo.GetFuncInfoDie(_prevPc);
                    ResetCallFrames(_prevPc, _prevOpcode, prevFuncInfoDie);
                    ExitInferior(callback, responseQueue);
                    break;
                }

                // In line mode, a stop at a PC with no debug line elements is not a place to
                // report, so stepping goes on.
                if ((stepMode == StepMode.Line) && (DebugInfo.GetDebugLineElements(_prevPc) == null))
                {
                    continue;
                }

                var ip = MtsimWrapper.MtsimGetExRegister(ExRegisterNum.ER2);

                var currentFuncName = DebugInfo.GetFuncName(_prevPc);
                // A lower ER2 than at the start is read as being in a deeper call, which is
                // skipped.
                if (ip < prevFuncSp)
                {
                    if (RomMode)
                    {
                        continue;
                    }

                    int tmpBpIndex = Constants.InvalidBpIndex;
                    // False means the continue failed on the connection; stepping goes on and
                    // StepIn reports the failure.
                    if (false == SkipCurrentFunction(_prevPc, _prevOpcode, ip, ref tmpBpIndex))
                    {
                        continue;
                    }

                    // No other breakpoint stopped the skip, so stepping resumes from the return
                    // address.
                    if (Constants.InvalidBpIndex == tmpBpIndex)
                    {
                        continue;
                    }

                    hitBp = GetHitBreakpoint(tmpBpIndex, false);
                    prevFuncInfoDie = DebugInfo.GetFuncInfoDie(_prevPc);
                    ResetCallFrames(_prevPc, _prevOpcode, prevFuncInfoDie);
                    BreakExecution(hitBp, callback, responseQueue);
                    break;
                }
                else if( (ip != prevFuncSp) ||
                         (currentFuncName==prevFuncName) ||
                         (parentFuncNames.Any(parentFuncName =>( parentFuncName==currentFuncName ))) )
                {
                    prevFuncInfoDie = DebugInfo.GetFuncInfoDie(_prevPc);
                    ResetCallFrames(_prevPc, _prevOpcode, prevFuncInfoDie);
                    FinishExecution(callback, responseQueue);
                    break;
                }
            }

            return hitBp;
        }

        /// <summary>
        /// Finds the return address of the function at pc, using sp and the frame size the same way
        /// ResetCallFrames does. If that address lies beyond pc, it runs there with a temporary
        /// breakpoint and updates the stop point. A different stopping slot is passed back in
        /// bpIndex. It returns false only when the continue fails; a refused temporary breakpoint
        /// returns true with nothing done.
        /// </summary>
        private bool SkipCurrentFunction(uint pc, uint opcode, uint sp, ref int bpIndex)
        {
            var funcInfoDie = DebugInfo.GetFuncInfoDie(pc);
            uint frameTop = sp;

            uint frameSize = GetFrameSize(funcInfoDie);
            if (MtsimSetting.Mode== MtsimMode.Mtsim)
            {
                if ((MtsimWrapper.MtsimIsCall(opcode) != 0) || (MtsimWrapper.MtsimIsSwi(opcode) != 0))
                {
                    frameTop++;
                }
                else if (MtsimWrapper.MtsimIsRet(opcode) != 0)
                {
                    frameTop--;
                }
            }

            uint returnAddressPtr = GetReturnAddressPointer(funcInfoDie, frameTop, frameSize);
            if (returnAddressPtr == uint.MaxValue)
            {
                return true;
            }

            uint returnAddr = GetReturnAddress(returnAddressPtr);
            // A return address at or before pc is not run to, and the caller keeps stepping.
            if (returnAddr <= pc)
            {
                return true;
            }

            var tmp_bp = CreateNativeBreakpoint(returnAddr);
            if(tmp_bp != null)
            {
                int tmpBpIndex = MtsimWrapper.MtsimContinue();
                if((Constants.MtsimWrapperUninitializedError == tmpBpIndex) || (Constants.MtsimWrapperServerConnectionError == tmpBpIndex))
                {
                    return false;
                }

                if (tmpBpIndex != tmp_bp.Elements.First().Index)
                {
                    bpIndex = tmpBpIndex;
                }
                DeleteBreakpoint(tmp_bp.Number);
                _prevPc = MtsimWrapper.MtsimGetPc();
                _prevOpcode = (uint)MtsimWrapper.MtsimGetOpcode(_prevPc);
            }
            return true;
        }

        /// <summary>
        /// Runs StepOut on a thread-pool task once the previous command has stopped.
        /// </summary>
        public Task<Breakpoint> StepOutAsync(int tokenNum, CommandResponseCallback callback, CommandResponseQueue responseQueue, CancellationToken interruptToken)
        {
            return Task.Run(() =>
            {
                while (!ThreadStopped)
                {
                    Thread.Sleep(1);
                }
                ThreadStopped = false;

                return StepOut(tokenNum, callback, responseQueue, interruptToken);
            });
        }

        /// <summary>
        /// Line-steps until the current function is left, skipping deeper calls the same way
        /// StepOver does. It stops when ER2 differs from its starting value without having dropped
        /// below it, or when the PC is in another function that was in the frames before the step.
        /// Stops at breakpoints, interrupts and exits are reported at once.
        /// </summary>
        public Breakpoint StepOut(int tokenNum, CommandResponseCallback callback, CommandResponseQueue responseQueue, CancellationToken interruptToken)
        {
            Breakpoint hitBp = null;
            uint ip = MtsimWrapper.MtsimGetExRegister(ExRegisterNum.ER2);
            // The current frame, not the function at the PC, is the one being left, so a frame
            // chosen with SelectStackFrame sets the target.
            var prevFuncName = CallFrames.GetCurrentFrame().Func;
            var parentFuncNames = CallFrames.Select(frame => frame.Func);
            DebugInfoDIE funcInfoDie = null;
            while (true)
            {
                hitBp = StepIn(StepMode.Line, callback, responseQueue, interruptToken);
                if (hitBp != null)
                {
                    funcInfoDie = DebugInfo.GetFuncInfoDie(_prevPc);
                    ResetCallFrames(_prevPc, _prevOpcode, funcInfoDie);
                    BreakExecution(hitBp, callback, responseQueue);
                    return hitBp;
                }
                else if (interruptToken.IsCancellationRequested)
                {
                    funcInfoDie = DebugInfo.GetFuncInfoDie(_prevPc);
                    ResetCallFrames(_prevPc, _prevOpcode, funcInfoDie);
                    CancellExecution(tokenNum, callback, responseQueue);
                    return hitBp;
                }
                else if (ExitedFlag)
                {
                    funcInfoDie = DebugInfo.GetFuncInfoDie(_prevPc);
                    ResetCallFrames(_prevPc, _prevOpcode, funcInfoDie);
                    ExitInferior(callback, responseQueue);
                    return hitBp;
                }

                //関数呼び出しが判定された時の処理
                if (DebugInfo.GetDebugLineElements(_prevPc) != null)
                {
                    var currentIp = MtsimWrapper.MtsimGetExRegister(ExRegisterNum.ER2);

                    var currentFuncName = DebugInfo.GetFuncName(_prevPc);
                    if (currentIp < ip)
                    {
                        if (RomMode)
                        {
                            continue;
                        }

                        int tmpBpIndex = Constants.InvalidBpIndex;
                        if (false == SkipCurrentFunction(_prevPc, _prevOpcode, currentIp, ref tmpBpIndex))
                        {
                            continue;
                        }
                        if (Constants.InvalidBpIndex == tmpBpIndex)
                        {
                            continue;
                        }

                        hitBp = GetHitBreakpoint(tmpBpIndex, false);
                        funcInfoDie = DebugInfo.GetFuncInfoDie(_prevPc);
                        ResetCallFrames(_prevPc, _prevOpcode, funcInfoDie);
                        BreakExecution(hitBp, callback, responseQueue);
                        return hitBp;
                    }
                    else if(
                             (currentIp != ip) || 
                             ((currentFuncName!=prevFuncName) && (parentFuncNames.Any( parentFuncName => { return (parentFuncName==currentFuncName); } )))
                           )
                    {
                        break;
                    }
                }
            }

            funcInfoDie = DebugInfo.GetFuncInfoDie(_prevPc);
            ResetCallFrames(_prevPc, _prevOpcode, funcInfoDie);
            FinishExecution(callback, responseQueue);
            return hitBp;
        }

        /// <summary>
        /// Reads the current frame, so CallFrames must hold at least the frame for the stop point.
        /// </summary>
        public string GetCurrentFrameInformation()
        {
            var frame = CallFrames.GetCurrentFrame();
            return frame.GetFrameArgInformation();
        }

        /// <summary>
        /// After an interrupt the frames were not built at the stop, so they are rebuilt once at
        /// the nearest breakable address before the frame list is formatted.
        /// </summary>
        public string GetCallFrameString(int startLevel, int endLevel)
        {
            if(Interrupted)
            {
                uint bpAddr = FindNearestBreakableAddress();
                uint opcode = (uint)MtsimWrapper.MtsimGetOpcode(bpAddr);

                var funcInfoDie = DebugInfo.GetFuncInfoDie(bpAddr);
                ResetCallFrames(bpAddr, opcode, funcInfoDie);
                Interrupted = false;
            }

            return CallFrames.GetInformation(startLevel, endLevel);
        }

        /// <summary>
        /// Returns _prevPc when it is breakable, otherwise the lowest breakable address above it,
        /// or the highest one when none is above. Example: with 0x100, 0x110 and 0x120, a _prevPc
        /// of 0x112 gives 0x120, and 0x130 also gives 0x120.
        /// </summary>
        protected uint FindNearestBreakableAddress()
        {
            var addresses = DebugInfo.GetAllBreakableAddress()
                                     .Keys
                                     .OrderBy(addr => addr);
            if (addresses.Contains(_prevPc))
            {
                return _prevPc;
            }

            foreach (var address in addresses)
            {
                if (_prevPc < address)
                {
                    return address;
                }
            }

            return addresses.Last();
        }

        public string GetThreadFrameString()
        {
            return CallFrames.GetThreadInformation();
        }

        public string GetStackArgumentString(bool showValues, int lowFrame, int highFrame)
        {
            return CallFrames.GetArgInformation(showValues, lowFrame, highFrame);
        }

        /// <summary>
        /// Lists the current frame's variables: all globals as one combined entry, then the
        /// parameters and locals whose range is valid. Entries are separated by commas and wrapped
        /// in "variables=[...]".
        /// </summary>
        public string GetStackVariableString(bool showValues)
        {
            var currentFrame = CallFrames.GetCurrentFrame();
            var funcName = currentFrame.Func;
            var builder = new StringBuilder("variables=[");

            var params_ = DebugInfo.GetParameterDies(currentFrame.Addr, funcName);
            var locals = DebugInfo.GetLocalVariableDies(currentFrame.Addr, funcName);
            var statics = DebugInfo.GetGlobalVariableDies();

            int valueCount = 0;
            if (0 < statics.Count())
            {
                var globVar = VariableCreater.CreateGlobalVariable(currentFrame.Addr, Constants.GlobalVariableName, Constants.GlobalVariableName, currentFrame, null, statics);
                builder.Append(globVar.GetStackInformation(showValues));
                builder.Append(",");
                valueCount++;
            }

            foreach (var die in params_)
            {
                var param = VariableCreater.CreateVariable(currentFrame.Addr, die, die.Name, die.Name, currentFrame, null, 0);
                if (param.RangeType != RangeType.INVALID)
                {
                    builder.Append(param.GetStackInformation(showValues));
                    builder.Append(",");
                    valueCount++;
                }
            }

            foreach (var die in locals)
            {
                var local = VariableCreater.CreateVariable(currentFrame.Addr, die, die.Name, die.Name, currentFrame, null, 0);
                if (local.RangeType != RangeType.INVALID)
                {
                    builder.Append(local.GetStackInformation(showValues));
                    builder.Append(",");
                    valueCount++;
                }
            }

            // Drops the comma after the last entry; with no entries the list stays "[]".
            if (0 < valueCount)
            {
                builder.Remove(builder.Length - 1, 1);
            }

            builder.Append("]");

            return builder.ToString();
        }

        /// <summary>
        /// Resolves a variable from its expression. The name "-" generates a "varN" name. A path
        /// that already resolves through Variables is reused. A path whose parent is not cached
        /// creates the parent by recursion, then picks the child by position or by expression.
        /// Otherwise a new variable is built from the DIE at the current PC. The result is stored
        /// under the variable name, replacing any entry with that name.
        /// </summary>
        public Variable CreateVariable(string name, string frameAddress, string expression)
        {
            expression = NormalizeExpression(expression);

            // The DIE is resolved in the scope of the current frame's address whatever
            // frameAddress says; an unknown name returns null before any counter is used.
            var varDie = FindVarDie(expression);
            string varName;
            CallFrame frame = null;

            if (varDie == null)
            {
                return null;
            }

            if (name == "-")
            {
                _variableCount++;
                varName = $"var{_variableCount}";
                
                // unsigned 4byte
                if (uint.MaxValue == _variableCount)
                {
                    // After "var4294967295" the counter wraps, so the next generated name is
                    // "var1" again.
                    _variableCount = 0x0;
                }
            }
            else
            {
                varName = name;
            }

            if (frameAddress == "*")
            {
                frame = CallFrames.GetCurrentFrame();
            }

            // Only works when the expression's first token is a registered variable name, for
            // example "var2.a".
            var variable = FindVariable(expression);
            
            if(variable == null)
            {
                var parentVar = FindParentVariable(expression);
                if(HasParent(expression) && (parentVar == null))
                {
                    var lastName = GetLastName(expression);
                    var parentNameTokens = GetParentVariableNameTokens(expression);
                    // The parent is created with the same name argument: for "-" it takes the next
                    // generated number. Example: "-" with "s.a" names the child "var1" and
                    // registers the parent "s" as "var2".
                    parentVar = CreateVariable(name, frameAddress, string.Join(".", parentNameTokens));

                    if((parentVar.NumChild != 0) && (parentVar.Children == null))
                    {
                        parentVar.Children = parentVar.CreateChildren();
                    }

                    if(IsNumber(lastName))
                    {
                        // A numeric last token selects a child by position: "arr[2]" becomes
                        // "arr.2" and picks the third child.
                        variable = parentVar.Children.ElementAt(Convert.ToInt32(lastName));
                        variable.Name = varName;
                    }
                    else
                    {
                        variable = parentVar.Children.Where(c => c.Expression == lastName)
                                                     .FirstOrDefault();
                        variable.Name = varName;
                    }
                }
                else
                {
                    // With frameAddress other than "*", frame is null, and GetFrameOffset then
                    // adds up the sizes of all frames.
                    variable = VariableCreater.CreateVariable(MtsimWrapper.MtsimGetPc(), varDie, varName, expression, frame, parentVar, GetFrameOffset(frame));
                }
            }

            Variables[varName] = variable;
            return variable;
        }

        /// <summary>
        /// Adds up the frame sizes from the innermost frame outward, stopping at the given frame,
        /// which is compared with ==. Example: frames main, f, g with sizes 4, 6 and 8 give 8 for f
        /// and 0 for g.
        /// </summary>
        protected uint GetFrameOffset(CallFrame currentCallFrame)
        {
            uint offset = 0;
            foreach (var frame in Enumerable.Reverse(CallFrames))
            {
                if(frame == currentCallFrame)
                {
                    break;
                }

                var funcInfoDie = DebugInfo.GetFuncInfoDie(frame.Addr);
                offset += GetFrameSize(funcInfoDie);
            }

            return offset;
        }

        /// <summary>
        /// Turns C-style access into dotted paths: parentheses are dropped, "-&gt;" and "[" become
        /// "." and "]" is removed. Example: "(p)-&gt;a[3]" becomes "p.a.3".
        /// </summary>
        protected string NormalizeExpression(string expression)
        {
            return expression.Replace("(", "")
                             .Replace(")", "")
                             .Replace("->", ".")
                             .Replace("[", ".")
                             .Replace("]", "");
        }

        /// <summary>
        /// Handles expressions that start with RegisterVariableName, without normalising them,
        /// using the same caching and parent lookup as CreateVariable. An unknown child name
        /// returns null. Building a new top-level variable reads frame.Addr, so frameAddress must
        /// be "*" in that case.
        /// </summary>
        public Variable CreateRegisterVariable(string name, string frameAddress, string expression)
        {
            string varName;
            CallFrame frame = null;

            if(!expression.StartsWith(Constants.RegisterVariableName))
            {
                return null;
            }

            if (name == "-")
            {
                _variableCount++;
                varName = $"var{_variableCount}";
            }
            else
            {
                varName = name;
            }

            if (frameAddress == "*")
            {
                frame = CallFrames.GetCurrentFrame();
            }

            Variable variable = FindVariable(expression);
            if (variable == null)
            {
                var parentVar = FindParentVariable(expression);
                if (HasParent(expression) && (parentVar == null))
                {
                    var lastName = GetLastName(expression);
                    var parentNameTokens = GetParentVariableNameTokens(expression);
                    parentVar = CreateRegisterVariable(name, frameAddress, string.Join(".", parentNameTokens));
                    
                    if ((parentVar.NumChild != 0) && (parentVar.Children == null))
                    {
                        parentVar.Children = parentVar.CreateChildren();
                    }

                    variable = parentVar.Children.Where(child => child.Expression == lastName)
                                                 .FirstOrDefault();
                    if (variable == null)
                    {
                        return null;
                    }
                    variable.Name = varName;
                }
                else
                {
                    variable = VariableCreater.CreateRegisterVariable(frame.Addr, varName, expression, frame, null);
                }
            }

            Variables[varName] = variable;
            return variable;
        }

        /// <summary>
        /// Handles expressions that start with GlobalVariableName, following the same naming,
        /// caching and parent steps as CreateRegisterVariable. A new top-level variable receives
        /// all global variable DIEs and reads frame.Addr, so it needs frameAddress "*".
        /// </summary>
        public Variable CreateGlobalVariable(string name, string frameAddress, string expression)
        {
            string varName;
            CallFrame frame = null;

            var globalVariables = DebugInfo.GetGlobalVariableDies();
            if (false == expression.StartsWith(Constants.GlobalVariableName))
            {
                return null;
            }

            if (name == "-")
            {
                _variableCount++;
                varName = $"var{_variableCount}";
            }
            else
            {
                varName = name;
            }

            if (frameAddress == "*")
            {
                frame = CallFrames.GetCurrentFrame();
            }

            var variable = FindVariable(expression);
            if (variable == null)
            {
                var parentVar = FindParentVariable(expression);
                if (HasParent(expression) && (parentVar == null))
                {
                    var lastName = GetLastName(expression);
                    var parentNameTokens = GetParentVariableNameTokens(expression);
                    parentVar = CreateGlobalVariable(name, frameAddress, string.Join(".", parentNameTokens));

                    if ((parentVar.NumChild != 0) && (parentVar.Children == null))
                    {
                        parentVar.Children = parentVar.CreateChildren();
                    }

                    variable = parentVar.Children.Where(child => child.Expression == lastName)
                                                 .FirstOrDefault();
                    if(variable == null)
                    {
                        return null;
                    }
                    variable.Name = varName;
                }
                else
                {
                    variable = VariableCreater.CreateGlobalVariable(frame.Addr, varName, expression, frame, parentVar, globalVariables);
                }
            }

            Variables[varName] = variable;
            return variable;
        }

        /// <summary>
        /// Wraps an address-of expression. Every occurrence of AddressOperator is removed, the rest
        /// is resolved with CreateVariable, and the address variable is registered on top. With
        /// "-", the inner variable and the wrapper each take a generated number.
        /// </summary>
        public Variable CreateAddressVariable(string name, string frameAddress, string expression)
        {
            expression = NormalizeExpression(expression);
            string varName;
            CallFrame frame = null;

            if (false == expression.StartsWith(Constants.AddressOperator))
            {
                return null;
            }

            if (name == "-")
            {
                _variableCount++;
                varName = $"var{_variableCount}";
            }
            else
            {
                varName = name;
            }
            
            if (frameAddress == "*")
            {
                frame = CallFrames.GetCurrentFrame();
            }

            // The inner variable is registered under its own name. With a caller-supplied name
            // both use the same key, and the address variable then replaces the inner one.
            var variable = CreateVariable(name, frameAddress, expression.Replace(Constants.AddressOperator, ""));
            Variable addressVariable = null;
            if (variable != null)
            {
                addressVariable = VariableCreater.CreateAddressVariable(frame.Addr, varName, expression, frame, variable);
                Variables[varName] = addressVariable;
            }

            return addressVariable;
        }

        /// <summary>
        /// Like CreateAddressVariable, but for DereferenceOperator, and only when the inner
        /// variable is a PointerVariable. Otherwise the result is null, though the inner variable
        /// may already be registered.
        /// </summary>
        public Variable CreateDereferenceVariable(string name, string frameAddress, string expression)
        {
            expression = NormalizeExpression(expression);
            string varName;
            CallFrame frame = null;

            if (false == expression.StartsWith(Constants.DereferenceOperator))
            {
                return null;
            }

            if (name == "-")
            {
                _variableCount++;
                varName = $"var{_variableCount}";
            }
            else
            {
                varName = name;
            }
            
            if (frameAddress == "*")
            {
                frame = CallFrames.GetCurrentFrame();
            }

            var variable = CreateVariable(name, frameAddress, expression.Replace(Constants.DereferenceOperator, "")) as PointerVariable;
            Variable deferenceVariable = null;
            if (variable != null)
            {
                deferenceVariable = VariableCreater.CreateDereferenceVariable(frame.Addr, varName, expression, frame, variable);
                Variables[varName] = deferenceVariable;
            }

            return deferenceVariable;
        }

        protected bool HasParent(string name)
        {
            return name.Contains('.');
        }

        /// <summary>
        /// Resolves the first token as a variable visible at the current frame's address. For each
        /// later token that is not a number, it moves through type links, or searches child DIEs,
        /// until it reaches a DIE with that name. Numeric tokens are skipped because array indices
        /// do not change the DIE. A member that is not found gives null.
        /// </summary>
        protected DebugInfoDIE FindVarDie(string name)
        {
            var nameTokens = CreateNameTokens(name);
            var die = DebugInfo.GetVariableDie(CallFrames.GetCurrentFrame().Addr, nameTokens.ElementAt(0));

            for (int i = 1; i < nameTokens.Count(); i++)
            {
                if(IsNumber(nameTokens.ElementAt(i)))
                {
                    continue;
                }

                while ((die != null) && (nameTokens.ElementAt(i) != die.Name))
                {
                    if (die.TypeDIE != null)
                    {
                        die = die.TypeDIE;
                    }
                    else if (die.DIES != null)
                    {
                        die = die.DIES.FirstOrDefault(child => (child.Name == nameTokens.ElementAt(i)));
                    }
                }
            }

            return die;
        }

        /// <summary>
        /// Also true for an empty string, since All holds on an empty sequence.
        /// </summary>
        protected bool IsNumber(string str)
        {
            return str.All(s => ('0' <= s && s <= '9'));
        }

        protected Variable FindParentVariable(string name)
        {
            return FindVariable(GetParentVariableNameTokens(name));
        }

        protected string GetLastName(string name)
        {
            var nameTokens = CreateNameTokens(name);
            return nameTokens.Last();
        }

        /// <summary>
        /// All tokens but the last; for a single-token name the result is empty, so
        /// FindParentVariable returns null.
        /// </summary>
        protected IEnumerable<string> GetParentVariableNameTokens(string varName)
        {
            var nameTokens = CreateNameTokens(varName);
            return nameTokens.Take(nameTokens.Count() - 1);
        }

        protected IEnumerable<string> CreateNameTokens(string name)
        {
            return name.Split('.');
        }

        protected Variable FindVariable(string varName)
        {
            var nameTokens = CreateNameTokens(varName);
            return FindVariable(nameTokens);
        }

        /// <summary>
        /// The first token must be a key in Variables, and each later token must match a child's
        /// Expression. Children are created the first time they are walked through. Example:
        /// "var2.a.b" goes from var2 to its child "a" and then to that child's "b".
        /// </summary>
        protected Variable FindVariable(IEnumerable<string> nameTokens)
        {
            if(nameTokens.Count() == 0)
            {
                return null;
            }

            if (false == Variables.ContainsKey(nameTokens.ElementAt(0)))
            {
                return null;
            }

            var variable = Variables[nameTokens.ElementAt(0)];
            int i = 1;
            while ((variable != null) && (i < nameTokens.Count()))
            {
                if ((variable.NumChild != 0) && (variable.Children == null))
                {
                    variable.Children = variable.CreateChildren();
                }

                variable = variable.Children.Where(child => child.Expression == nameTokens.ElementAt(i)).FirstOrDefault();
                i++;
            }

            return variable;
        }

        /// <summary>
        /// Converts the text with the variable's own type conversion, writes it to the target and
        /// returns the converted value as text; an unknown expression gives null.
        /// </summary>
        public string AssignVariable(string expression, string value)
        {
            var variable = FindVariable(expression);
            if (variable == null)
            {
                return null;
            }

            var valueNum = variable.ConvertToMyType(value);
            variable.SetValue(valueNum);

            return valueNum.ToString();
        }

        /// <summary>
        /// Only removes the cache entry; the variable's children and any other names pointing to
        /// the same object are left untouched.
        /// </summary>
        public bool DeleteVariable(string varName)
        {
            if (Variables.ContainsKey(varName))
            {
                Variables.Remove(varName);
                return true;
            }

            return false;
        }

        public string EvaluateExpression(string expression)
        {
            var variable = FindVariable(expression);
            if (variable == null)
            {
                return null;
            }

            return variable.GetValueString();
        }

        //variable-children
        public string GetVariableChildrenString(string name, int from, int to)
        {
            var var = FindVariable(name);
            return var.GetChildrenInformation(from, to);
        }

        /// <summary>
        /// Disassembles (end - start) / OpcodeSize instructions into a byte table, one row each,
        /// and formats them as asm_insns entries. The offset field counts from startAddress. In
        /// mode 0 the whole row is the instruction text. In mode 2 the row is split into an opcode
        /// field and the instruction text. Example: start 0x1000 and end 0x1008 with OpcodeSize 2
        /// give four rows at offsets 0, 2, 4 and 6.
        /// </summary>
        public string GetDisassemblyString(uint startAddress, uint endAddress, int mode)
        {
            var opcodeNum = ((int)endAddress - (int)startAddress) / Constants.OpcodeSize;
            uint address = startAddress;
            // One byte a character, as the library writes them (Mono copies no char[,] back).
            var disasmData = new byte[opcodeNum, DISASM_LINE_LENGTH];
            var builder = new StringBuilder();
            var bufferAscii = new StringBuilder();
            var buffer = new StringBuilder();
            
            builder.Append("asm_insns=[");

            MtsimWrapper.MtsimDisasmmble(startAddress, endAddress, mode,
                                         disasmData, opcodeNum);
            for (int opcodeIndex = 0; opcodeIndex < opcodeNum; opcodeIndex++)
            {
                string funcName = DebugInfo.GetFuncName(address);
                if(string.IsNullOrEmpty(funcName))
                {
                    funcName = "unknown";
                }
                builder.Append($"{{address=\"0x{address:x4}\",func-name=\"{funcName}\",offset=\"{opcodeIndex*Constants.OpcodeSize}\",");
                if (mode == 0)
                {
                    for (int asciiIndex = 0; asciiIndex < DISASM_LINE_LENGTH; asciiIndex++)
                    {
                        if (disasmData[opcodeIndex, asciiIndex] == 0)
                        {
                            break;
                        }
                        buffer.Append((char)disasmData[opcodeIndex, asciiIndex]);
                    }
                    builder.Append($"inst=\"{buffer.ToString()}\"}},");
                    buffer.Clear();
                }
                else if (mode == 2)
                {
                    // The opcode field is copied in full, zero bytes included, and byte 5 between
                    // the two fields is skipped.
                    for (int opcodeAsciiIndex = 0; opcodeAsciiIndex < DISASM_OPCODE_LENGTH; opcodeAsciiIndex++)
                    {
                        bufferAscii.Append((char)disasmData[opcodeIndex, opcodeAsciiIndex]);
                    }
                    builder.Append($"opcodes=\"{bufferAscii.ToString()}\",");
                    bufferAscii.Clear();


                    for (int asciiIndex = DISASM_OPCODE_LENGTH + 1; asciiIndex < DISASM_LINE_LENGTH; asciiIndex++)
                    {
                        if (disasmData[opcodeIndex, asciiIndex] == 0)
                        {
                            break;
                        }
                        buffer.Append((char)disasmData[opcodeIndex, asciiIndex]);
                    }
                    builder.Append($"inst=\"{buffer.ToString()}\"}},");
                    buffer.Clear();
                }
                address += (uint)Constants.OpcodeSize;
            }
            // Drops the comma after the last entry; with no rows the list stays "[]".
            if(builder[builder.Length - 1] == ',' )
            {
                builder.Remove(builder.Length - 1, 1);
            }

            builder.Append("]");

            return builder.ToString();
        }

        /// <summary>
        /// Returns numCols lines, each holding numRows words of wordSize bytes, along with next and
        /// previous row and page addresses. Memory is read in chunks of up to 16 bytes, assembled
        /// into little-endian words and cached. Software-breakpoint opcodes are then replaced by
        /// the saved instructions. Example: wordSize 2, numRows 8, numCols 4 give 16-byte lines, a
        /// 64-byte page and next-row address + 16.
        /// </summary>
        public string GetMemoryDataString(string expression,string format, int wordSize,int numRows,int numCols)
        {
            var ret = new StringBuilder();
            var address = GetExpressionAddr(expression);

            var rowLength = wordSize * numRows;
            var pageLength = rowLength * numCols;
            // The long arithmetic lets addresses below zero wrap into the uint range: address
            // 0x0008 with a 16-byte line gives prev-row 0xFFFFFFF8.
            var prevRow = (uint)((long)(ulong)address - rowLength);
            var nextRow = (uint)((long)(ulong)address + rowLength);
            var prevPage = (uint)((long)(ulong)address - pageLength);
            var nextpage = (uint)((long)(ulong)address + pageLength);
            string formatValueStr = null;
            // "x" prints zero-padded hex two digits per byte, and "d" prints decimal.
            if(format.Equals("x"))
            {
                formatValueStr = $"\"0x{{0:x{wordSize * 2}}}\",";
            }
            else if(format.Equals("d"))
            {
                formatValueStr = "\"{0:D}\",";
            }

            ret.AppendFormat($"addr=\"0x{address:x4}\",nr-bytes=\"{pageLength}\",total-bytes=\"{pageLength}\",next-row=\"0x{nextRow:x4}\",prev-row=\"0x{prevRow:x4}\",next-page=\"0x{nextpage:x4}\",prev-page=\"0x{prevPage:x4}\",memory=[");

            //数が多いとメモリの取得に時間がかかるので 一度取得してキャッシュする
            var memory = new Dictionary<uint, long>();
            for (int col = 0; col < numCols; col++)
            {
                var addr = Convert.ToUInt32(address + col * rowLength);
                var limit = rowLength;
                while (0 < limit)
                {
                    // Each wrapper call reads at most 16 bytes; any failed read makes the whole
                    // result null.
                    int length = 16 < limit ? 16 : limit;
                    var addrVal = Convert.ToUInt32(addr);
                    byte[] resultData = new byte[length];
                    var ret2 = MtsimWrapper.MtsimGetMemoryValue(addr, length, resultData);
                    limit -= length;
                    addr = (uint)(addr + length);

                    if (Constants.MtsimFailed == ret2)
                    {
                        return null;
                    }

                    // Words are assembled low byte first: bytes 0x34 and 0x12 give 0x1234, cached
                    // under the word's start address.
                    for (int row = 0; row < length; row += wordSize)
                    {
                        long value = 0;

                        for (int resultIndex = 0; resultIndex < wordSize; resultIndex++)
                        {
                            value += (resultData[row + resultIndex] << (resultIndex * 8));
                        }
                        var hexAddr = Convert.ToUInt32((ulong)addrVal + (uint)row);
                        memory[hexAddr] = value;
                    }
                }
            }

            //use a bp
            foreach (var bp in Breakpoints.SelectMany(b => b.Elements))
            {
                // With wordSize 1 the two bytes at the breakpoint, taken low byte first, must form
                // the breakpoint opcode. With wordSize 2 only a word starting at the breakpoint
                // address is compared. Other word sizes are shown as read.
                if (memory.ContainsKey(bp.Address))
                {
                    if( (wordSize==1) && memory.ContainsKey( bp.Address+1 ) )
                    {
                        if( Convert.ToUInt16(memory[bp.Address+1]<<8 | memory[bp.Address])==Constants.SoftwareBreakpointOpcode)
                        {
                            var dupOp = bp.Opcode;
                            memory[bp.Address] = dupOp & 0xff;
                            memory[(bp.Address) + 1] = dupOp >> 8;
                        }
                    }
                    else if( (wordSize==2) && (memory[bp.Address]==Constants.SoftwareBreakpointOpcode) )
                    {
                        memory[bp.Address] = bp.Opcode;
                    }
                }
            }

            for (int col = 0; col < numCols; col++)
            {
                var rowAddr = Convert.ToUInt32(address + col * rowLength);
                ret.AppendFormat("{{addr=\"0x{0:x4}\",data=[", rowAddr);

                for (int row = 0; row < numRows; row++)
                {
                    var addr = Convert.ToUInt32(rowAddr + wordSize * row);
                    var val = memory[addr];
                    ret.AppendFormat(formatValueStr, val);
                }
                // Drops the comma after the last value of the line.
                if (0 < numCols)
                {
                    //for remove last comma as terminator
                    ret.Remove(ret.Length - 1, 1);
                }

                ret.Append("]},");
            }

            // Drops the comma after the last line entry.
            if (0 < numRows)
            {
                //for remove last comma as terminator
                ret.Remove(ret.Length - 1, 1);
            }

            ret.Append("]");

            return ret.ToString();
        }

        //memory read
        public string GetMemoryBytesString(int addr, int size)
        {
            var ret = new StringBuilder();
            var beginAddr = Convert.ToString(addr, 16);
            var endAddr = Convert.ToString(addr + size, 16);
            ret.Append($"memory=[{{begin=\"0x0000{beginAddr:x8}\",offset=\"0x00000000\",end=\"0x0000{endAddr:x8}\",contents=\"");


            //数が多いとメモリの取得に時間がかかるので 一度取得してキャッシュする
            var memory = new Dictionary<uint, byte>();
            var addrVal = (uint)(addr & 0xfffffffe);
            // The read starts at the even address below an odd one, so it takes that byte more.
            var limit = size + (addr & 1);
            // An odd size takes one more byte, so a breakpoint pair at the end of the range can
            // still be checked.
            if (size % 2 != 0)
            {
                limit++;
            }
            while (0 < limit)
            {
                int length = 16 < limit ? 16 : limit;
                byte[] resultData = new byte[length];
                var ret2 = MtsimWrapper.MtsimGetMemoryValue(addrVal, length, resultData);
                limit -= length;

                if (Constants.MtsimFailed == ret2)
                {
                    return null;
                }

                for (int row = 0; row < length; row++)
                {
                    memory[addrVal] = resultData[row];
                    addrVal++;
                }
            }
            //use a bp
            foreach (var bp in Breakpoints.SelectMany(b => b.Elements))
            {
                // Both bytes of the pair must be cached and, taken low byte first, form the
                // breakpoint opcode before the saved instruction is put back.
                if ( ( memory.ContainsKey(bp.Address) ) && (memory.ContainsKey(bp.Address+1)) && ( Convert.ToUInt16(memory[bp.Address + 1] << 8 | memory[bp.Address]) == Constants.SoftwareBreakpointOpcode ) )
                {
                    var dupOp = bp.Opcode;
                    memory[bp.Address] = (byte)(dupOp & 0xff);
                    memory[(bp.Address) + 1] = (byte)(dupOp >> 8); 
                }
            }

            for (int row = 0; row < size; row++)
            {
                var hexAddr = Convert.ToUInt32(addr + row);
                ret.AppendFormat("{0:x2}", memory[hexAddr]);
            }
            ret.Append("\"}]");

            return ret.ToString();
        }

        /// <summary>
        /// Writes the value one byte per call, low byte first, for wordSize bytes. Example: 0x1234
        /// with wordSize 2 at 0x200 writes 0x34 to 0x200 and 0x12 to 0x201.
        /// </summary>
        public void SetMemoryData(string addrStr, int wordSize, string valueStr)
        {
            var addr = GetExpressionAddr(addrStr);
            var value = GetExpressionValue(valueStr);

            for (int index = 0; index < wordSize; index++)
            {
                MtsimWrapper.MtsimSetMemoryValue(Convert.ToUInt32(addr + index), Convert.ToByte((value >> (8 * index)) & 0xff));
            }
            return;
        }


        /// <summary>
        /// Takes a number, not a symbol: hex after a "0x" prefix, decimal otherwise. Other text
        /// makes Convert throw FormatException.
        /// </summary>
        protected uint GetExpressionAddr(string expression)
        {
            if (expression.StartsWith("0x"))
            {
                return Convert.ToUInt32(expression, 16);
            }

            return Convert.ToUInt32(expression);
        }

        /// <summary>
        /// Parses a value with the same rules as GetExpressionAddr.
        /// </summary>
        protected uint GetExpressionValue(string expression)
        {
            if (expression.StartsWith("0x"))
            {
                return Convert.ToUInt32(expression, 16);
            }

            return Convert.ToUInt32(expression);
        }

        /// <summary>
        /// Polls every millisecond until no command is running, then reports the single thread as
        /// stopped, with its frame.
        /// </summary>
        public Task ShowThreadInfo(int tokenNum, CommandResponseCallback callback, CommandResponseQueue responseQueue)
        {
            return Task.Run(() =>
            {
                var response = new List<string>();

                while (true)
                {
                    if (ThreadStopped)
                    {
                        response.Add($"{(tokenNum == -1 ? "" : tokenNum.ToString())}^done,threads=[{{id=\"{Constants.DefaultThreadId}\",target-id=\"{Constants.ThreadName}\",{GetThreadFrameString()},state=\"stopped\"}}]");
                        response.Add("(gdb)");

                        callback(responseQueue, response);
                        break;
                    }

                    Thread.Sleep(1);
                }
            });
        }
        /// <summary>
        /// In Mtsim mode a "Count" name is added after the register names; GetRegisterValues adds
        /// the matching value.
        /// </summary>
        public string GetRegisterNames()
        {
            var names = new StringBuilder(string.Join(",", _displayRegisterQuotedNames));

            if (MtsimSetting.Mode == MtsimMode.Mtsim)
            {
                names.Append(",\"Count\"");
            }

            return names.ToString();
        }

        /// <summary>
        /// Formats the requested display registers, or all 15 when none are given, as numbered
        /// values.
        /// </summary>
        public string GetRegisterValues(string format, int[] regNumbers)
        {
            DisplayRegister[] registers = null;
            if ((regNumbers == null) || (regNumbers.Length == 0))
            {
                registers = _displayRegisters;
            }
            else
            {
                // Register numbers past the 15 display registers (0 to 14) are dropped. Numbering
                // in the reply restarts at 0 for the requested registers.
                registers = regNumbers.Where(regNumber => regNumber < _displayRegisters.Length)
                                      .Select(regNumber => _displayRegisters[regNumber])
                                      .ToArray();
            }

            var builder = new StringBuilder();
            uint pc = MtsimWrapper.MtsimGetPc();
            var frame = CallFrames.GetCurrentFrame();
            // Each register variable gets this "$reg" variable as its parent, bound to the current
            // PC and frame.
            var exRegisterVar = new RegisterVariable(pc, "$reg", "$reg", frame, null);

            int number = 0;
            foreach (var register in registers)
            {
                var val = new RegisterVariable(pc, register.ToString(), register.ToString(), frame, exRegisterVar);
                var value = val.GetValueString();
                builder.Append($"{{number=\"{number}\",value=\"{value}\"}},");
                number++;
            }

            // The count is numbered right after the listed registers, so 15 when all of them are
            // shown.
            if (MtsimSetting.Mode == MtsimMode.Mtsim)
            {
                builder.Append($"{{number=\"{number}\",value=\"{MtsimWrapper.MtsimGetCount()}\"}},");
            }

            // Drops the trailing comma; an empty result stays empty.
            if (0 < builder.Length)
            {
                builder.Remove(builder.Length - 1, 1);
            }

            return builder.ToString();
        }
    }
}
