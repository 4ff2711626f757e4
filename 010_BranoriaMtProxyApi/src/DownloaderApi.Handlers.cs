/*
 * Implements the downloader API's single-call handlers in two families, one per debug interface
 * type. The RapidScope family emulates a sequencer inside the proxy. WriteSequence and WriteBuffer
 * fill static byte lists, and StartSequence expands the sequence bytes into command packets,
 * batches them and registers them with the interface controller. Read results arrive through
 * interrupt callbacks into a static read buffer, which ReadBuffer then drains. Because that state
 * is static on a shared base, every RapidScope handler instance sees the same lists and address,
 * so calls must come in that order. The USB debug family forwards each call to UsbDebugInterface
 * and throws on any status other than NO_ERROR.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Branoria.RapidScope.Plugin;
using Branoria.MtProxy.Common;

namespace Branoria.MtProxy.Api {
    public partial class DownloaderApi {

        #region For RapidScope I/F
        /// <summary>
        /// Answers Open locally with Data set to 1 and never touches the device; the response goes
        /// back to the sender with the API id in the upper 16 bits of ParameterId.
        /// </summary>
        private class OpenHandlerForRapidScopeIf : MtProxySingleApiHandlerForRapidScopeIfBase {
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args) {
                var sender = args.ReadNode();
                var targetInterface = args.ReadUInt();
                args.ReadFinished();

                var result = new SingleResultQueue();
                result.Add(new ResponseData() {
                    Sender = Node.DownloaderApi,
                    Receivers = sender,
                    ParameterId = GetApiId() << 16,
                    ApiToken = apiToken,
                    Data = 1
                });


                return result;
            }

            public override uint GetApiId() {
                return (uint)DownloaderApiId.Open;
            }
        }

        /// <summary>
        /// Shared base for the RapidScope handlers that take part in the emulated sequencer; it
        /// holds the packet directors and the static state passed between WriteControlCommand,
        /// WriteSequence, WriteBuffer, StartSequence and ReadBuffer.
        /// </summary>
        private abstract class EepromDownloaderHandlerForRapidScopeBase : MtProxySingleApiHandlerForRapidScopeIfBase {
            /// <summary>
            /// Debug-interface register selectors, passed as dbgCommand and also stored in the high
            /// nibble of each sequence command byte.
            /// </summary>
            protected enum DebugIfCommand {
                ID = 0x0,
                Status = 0x1,
                AddressLow = 0x2,
                AddressHigh = 0x3,
                DebugRegister = 0x4,
                CpuRegister = 0x5,
                TargetMemory = 0x6,
                Control = 0x1
            }

            /// <summary>
            /// Sequence operations, read from the low nibble of a command byte; StartSequence
            /// expects one operand byte after Write, two (data then mask) after Polling and Loop,
            /// and none after the others.
            /// </summary>
            [Flags]
            protected enum CommandSequence {
                End = (byte)0x0,

                Read = (byte)0x1,
                Write = (byte)0x2,
                Polling = (byte)0x3,

                BufferTo = (byte)0x4,
                ToBuffer = (byte)0x5,
                Loop = (byte)0x6
            }

            /// <summary>
            /// Each handler instance builds its own directors, while the lists and address below
            /// are static and so shared by every derived handler.
            /// </summary>
            public EepromDownloaderHandlerForRapidScopeBase() {
                _writeControlCommandDirector = new CommandPacketDirector(new WriteControlPacketBuilder());
                _readControlCommandDirector = new CommandPacketDirector(new ReadControlPacketBuilder());
            }


            /// <summary>
            /// Last address written through AddressLow/AddressHigh, with its low and high bytes
            /// updated separately; Polling packets built in StartSequence carry this value.
            /// </summary>
            protected static UInt16 _acadr = 0;

            /// <summary>
            /// Sequence bytes collected by WriteSequence and consumed, then cleared, by
            /// StartSequence.
            /// </summary>
            protected static List<byte> _sequenceData = new List<byte>();
            /// <summary>
            /// Filled by WriteBuffer; each BufferTo step in StartSequence takes one byte from its
            /// front.
            /// </summary>
            protected static List<byte> _writeBuffer = new List<byte>();
            /// <summary>
            /// Bytes unpacked from read interrupt responses during StartSequence and removed from
            /// the front by ReadBuffer; StartSequence does not clear it.
            /// </summary>
            protected static List<byte> _readBuffer = new List<byte>();

            protected readonly CommandPacketDirector _writeControlCommandDirector;
            protected readonly CommandPacketDirector _readControlCommandDirector;
        }

        private class WriteControlCommandHandlerForRapidScopeIf : EepromDownloaderHandlerForRapidScopeBase {
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args) {
                var sender = args.ReadNode();
                var receiver = args.ReadNode();
                var dbgCommand = args.ReadUInt();
                var data = args.ReadUInt();
                args.ReadFinished();

                // Mirrors address writes into _acadr before forwarding, so a later sequence
                // Polling step uses the same address. Example: with _acadr 0x12AB, AddressHigh
                // with data 0x34 keeps the low byte and gives 0x34AB; only the low 8 bits of data
                // are used.
                if (dbgCommand == (uint)DebugIfCommand.AddressLow) {
                    _acadr &= 0xff00;
                    _acadr |= (UInt16)(data & 0xff);
                } else if (dbgCommand == (uint)DebugIfCommand.AddressHigh) {
                    _acadr &= 0x00ff;
                    _acadr |= (UInt16)((data & 0xff) << 8);
                }

                // Every command, address or not, is still sent to the device, and the returned
                // queue comes from the interface controller.
                var cp = _writeControlCommandDirector.Construct(new uint[] { (uint)sender, (uint)receiver, dbgCommand, data });
                return interfaceController.RegisterCommandAndGetResultQueue(ref cp);
            }

            public override uint GetApiId() {
                return (uint)DownloaderApiId.WriteControlCommand;
            }
        }

        private class ReadControlCommandHandlerForRapidScopeIf : EepromDownloaderHandlerForRapidScopeBase {
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args) {
                var sender = args.ReadNode();
                var receiver = args.ReadNode();
                var dbgCommand = args.ReadUInt();
                args.ReadFinished();

                // No local state is involved: the read is registered as a packet and its result
                // arrives through the controller's queue.
                var cp = _readControlCommandDirector.Construct(new uint[] { (uint)sender, (uint)receiver, dbgCommand });
                return interfaceController.RegisterCommandAndGetResultQueue(ref cp);
            }

            public override uint GetApiId() {
                return (uint)DownloaderApiId.ReadControlCommand;
            }
        }

        /// <summary>
        /// Unlike the handlers above, reads sender and receiver as plain uints and stamps apiToken
        /// on the packet before registering it.
        /// </summary>
        private class GetReadMemoryTimeoutHandler : MtProxySingleApiHandlerForRapidScopeIfBase {
            public GetReadMemoryTimeoutHandler() {
                _getReadMemoryTimeoutCommandDirector = new CommandPacketDirector(new GetPollingTimeoutCommandPacketBuilder());
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args) {
                var sender = args.ReadUInt();
                var receiver = args.ReadUInt();
                args.ReadFinished();

                var command = _getReadMemoryTimeoutCommandDirector.Construct(new uint[] { sender, receiver });
                command.ApiToken = apiToken;

                return interfaceController.RegisterCommandAndGetResultQueue(ref command);
            }

            public override uint GetApiId() {
                return (uint)DownloaderApiId.GetReadMemoryTimeout;
            }

            protected readonly CommandPacketDirector _getReadMemoryTimeoutCommandDirector;
        }

        /// <summary>
        /// Same shape as GetReadMemoryTimeoutHandler, with one extra value argument passed to the
        /// set builder.
        /// </summary>
        private class SetReadMemoryTimeoutHandler : MtProxySingleApiHandlerForRapidScopeIfBase {
            public SetReadMemoryTimeoutHandler() {
                _setReadMemoryTimeoutCommandDirector = new CommandPacketDirector(new SetPollingTimeoutCommandPacketBuilder());
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args) {
                var sender = args.ReadUInt();
                var receiver = args.ReadUInt();
                var value = args.ReadUInt();
                args.ReadFinished();

                var command = _setReadMemoryTimeoutCommandDirector.Construct(new uint[] { sender, receiver, value });
                command.ApiToken = apiToken;

                return interfaceController.RegisterCommandAndGetResultQueue(ref command);
            }

            public override uint GetApiId() {
                return (uint)DownloaderApiId.SetReadMemoryTimeout;
            }

            protected readonly CommandPacketDirector _setReadMemoryTimeoutCommandDirector;
        }


        /// <summary>
        /// Writes count bytes into the shared sequence list at offset, replacing everything that
        /// was at or after offset.
        /// </summary>
        private class WriteSequenceHandlerForRapidScopeIf : EepromDownloaderHandlerForRapidScopeBase {
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args) {
                var sender = args.ReadNode();
                var receiver = args.ReadNode();
                var offset = args.ReadUInt();
                var count = args.ReadUInt();
                var data = args.ReadBytes((int)count);
                args.ReadFinished();

                // The list is indexed with int, so offsets beyond int.MaxValue are rejected before
                // the casts below.
                if (offset > int.MaxValue) {
                    throw new InvalidApiParameterException($"invalid sequence offset: {offset}");
                }

                // Pads with zero bytes up to offset or truncates back to it, so the new data
                // always starts exactly at offset. Example: with 10 bytes held, offset 4 and 3 new
                // bytes leave 7 bytes; with 2 held, offset 5 adds 3 zeros first, giving 8.
                if (_sequenceData.Count < offset) {
                    var padding = offset - _sequenceData.Count;
                    for (int i = 0; i < padding; i++) {
                        _sequenceData.Add(default(byte));
                    }
                } else if (_sequenceData.Count > offset) {
                    _sequenceData.RemoveRange((int)offset, (int)(_sequenceData.Count - offset));
                }

                _sequenceData.AddRange(data);


                var result = new SingleResultQueue();
                // Acknowledges to the receiver node; only the low 16 bits of offset fit beside the
                // API id in ParameterId, so offset 0x12345 is reported as 0x2345.
                result.Add(new ResponseData() {
                    Sender = Node.DownloaderApi,
                    Receivers = receiver,
                    ParameterId = (uint)(GetApiId() << 16 | (offset & 0x0000ffff)),
                    ApiToken = apiToken
                });


                return result;
            }

            public override uint GetApiId() {
                return (uint)DownloaderApiId.WriteSequence;
            }
        }

        /// <summary>
        /// Same offset rules as WriteSequenceHandlerForRapidScopeIf, but applied to the list that
        /// BufferTo steps draw from.
        /// </summary>
        private class WriteBufferHandlerForRapidScopeIf : EepromDownloaderHandlerForRapidScopeBase {
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args) {
                var sender = args.ReadNode();
                var receiver = args.ReadNode();
                var offset = args.ReadUInt();
                var count = args.ReadUInt();
                var data = args.ReadBytes((int) count);
                args.ReadFinished();

                if (offset > int.MaxValue) {
                    throw new InvalidApiParameterException($"invalid buffer offset: {offset}");
                }

                if (_writeBuffer.Count < offset) {
                    var padding = offset - _writeBuffer.Count;
                    for (int i = 0; i < padding; i++) {
                        _writeBuffer.Add(default(byte));
                    }
                } else if (_writeBuffer.Count > offset) {
                    _writeBuffer.RemoveRange((int)offset, (int)(_writeBuffer.Count - offset));
                }

                _writeBuffer.AddRange(data);


                var result = new SingleResultQueue();
                result.Add(new ResponseData() {
                    Sender = Node.DownloaderApi,
                    Receivers = receiver,
                    ParameterId = (uint)(GetApiId() << 16 | (offset&0x0000ffff)),
                    ApiToken = apiToken
                });


                return result;
            }

            public override uint GetApiId() {
                return (uint)DownloaderApiId.WriteBuffer;
            }
        }

        /// <summary>
        /// Turns the stored sequence bytes into device command packets, repeated NumberofSequences
        /// times, batches them and registers each batch; the finished response is added only when
        /// the last batch's callback runs.
        /// </summary>
        private class StartSequenceHandlerForRapidScopeIf : EepromDownloaderHandlerForRapidScopeBase {
            /// <summary>
            /// Builds one packet when invoked; building is deferred so that address updates and
            /// buffer consumption happen in execution order.
            /// </summary>
            private delegate CommandPacket SequenceDelegate();

            public StartSequenceHandlerForRapidScopeIf() {
                // These no-dummy builders replace the base class's write director here, but the
                // base's read director is still used for ToBuffer.
                _writeControlCommandPacketDirector = new CommandPacketDirector(new WriteControlNoDummyPacketBuilder());
                _pollingCommandPacketDirector = new CommandPacketDirector(new InterruptPollingNoDummyCommandPacketBuilder());
                _writeDummyDataCommandPacketDirector = new CommandPacketDirector(new Branoria.RapidScope.FpgaCom.WriteDummyDataPacketBuilder());
            }

            CommandPacketDirector _writeControlCommandPacketDirector;
            CommandPacketDirector _pollingCommandPacketDirector;
            CommandPacketDirector _writeDummyDataCommandPacketDirector;


            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args) {
                var sender = args.ReadNode();
                var receivers = args.ReadNode();
                var NumberofSequences = args.ReadUInt();
                args.ReadFinished();

                // Each entry pairs a read flag, true only for ToBuffer, with a deferred packet
                // builder.
                var seqCommands = new List<Tuple<bool, SequenceDelegate>>();

                var result = new SingleResultQueue();
                var sequenceFinishedResponse = new ResponseData() {
                    Sender = Node.DownloaderApi,
                    Receivers = receivers,
                    ParameterId = (uint)DownloaderApiId.StartSequence << 16,
                    ApiToken = apiToken
                };

                // With nothing to run, answers at once with the finished response and leaves the
                // buffers untouched.
                if (NumberofSequences == 0 || _sequenceData.Count == 0) {
                    result.Add(sequenceFinishedResponse);
                    return result;
                }


                var length = _sequenceData.Count;
                // The whole byte list is parsed once per repetition, so 3 repetitions of a
                // sequence that yields 4 steps give 12 entries.
                for (int i = 0; i < NumberofSequences; i++) {
                    // The inner while consumes bytes to the end of the list, so this body runs
                    // once per pass, with loop state reset each time.
                    for (int j = 0; j < length;) {
                        List<Tuple<bool, SequenceDelegate>> repeatCommands = null;
                        int repeatIndex = 0;
                        int repeatTimes = 0;

                        while (j < _sequenceData.Count) {
                            var commandByte = _sequenceData[j];
                            // The low nibble selects the operation and the high nibble the debug
                            // register; for example, byte 0x62 is Write to TargetMemory followed
                            // by one data byte.
                            var seqCommand = (CommandSequence)(commandByte & 0x0f);
                            var debugIfCommand = (DebugIfCommand)((commandByte >> 4) & 0x0f);
                            // These locals, like debugIfCommand, are declared per step, so each
                            // closure below captures its own copies.
                            byte data = 0x00;
                            byte mask = 0x00;
                            j++;

                            // Operand bytes follow the command byte; a list that ends in the
                            // middle of an operand makes the list indexer throw.
                            if (seqCommand == CommandSequence.Write) {
                                data = _sequenceData[j];
                                j++;
                            } else if (seqCommand == CommandSequence.Polling || seqCommand == CommandSequence.Loop) {
                                data = _sequenceData[j];
                                j++;
                                mask = _sequenceData[j];
                                j++;
                            }



                            Tuple<bool, SequenceDelegate> tupleForSeqCmds;
                            // BufferTo writes the next byte from the front of _writeBuffer to the
                            // register; the byte is taken when the packet is built, not during
                            // parsing.
                            if (seqCommand == CommandSequence.BufferTo) {
                                tupleForSeqCmds = new Tuple<bool, SequenceDelegate>(false, () => {
                                    var bufferData = _writeBuffer.First();
                                    _writeBuffer.RemoveAt(0);
                                    return _writeControlCommandPacketDirector.Construct(new uint[] { (uint)sender, (uint)receivers, (uint)debugIfCommand, bufferData });
                                });
                            } else if (seqCommand == CommandSequence.End) {
                                if (j == _sequenceData.Count) {
                                    break;
                                } else {
                                    throw new InvalidApiParameterException("unexpected sequence end");
                                }
                            } else if (seqCommand == CommandSequence.Loop) {
                                repeatTimes = data;
                                repeatIndex = mask;
                                repeatCommands = new List<Tuple<bool, SequenceDelegate>>();

                                continue;
                            } else if (seqCommand == CommandSequence.Polling) {
                                tupleForSeqCmds = new Tuple<bool, SequenceDelegate>(false, () => {
                                    return _pollingCommandPacketDirector.Construct(new uint[] { (uint)sender, (uint)receivers, _acadr, data, mask });
                                });
                            } else if (seqCommand == CommandSequence.ToBuffer) {
                                tupleForSeqCmds = new Tuple<bool, SequenceDelegate>(true, () => {
                                    return _readControlCommandDirector.Construct(new uint[] { (uint)sender, (uint)receivers, (uint)debugIfCommand });
                                });
                            } else if (seqCommand == CommandSequence.Write) {
                                tupleForSeqCmds = new Tuple<bool, SequenceDelegate>(false, () => {
                                    if (debugIfCommand == DebugIfCommand.AddressLow) {
                                        _acadr &= 0xff00;
                                        _acadr |= (ushort)(data & 0xff);
                                    } else if (debugIfCommand == DebugIfCommand.AddressHigh) {
                                        _acadr &= 0x00ff;
                                        _acadr |= (ushort)((data & 0xff) << 8);
                                    }
                                    return _writeControlCommandPacketDirector.Construct(new uint[] { (uint)sender, (uint)receivers, (uint)debugIfCommand, data });
                                });
                            } else {
                                // Values not handled above, Read (1) among them, and 7 to 15 are
                                // rejected.
                                throw new InvalidApiParameterException($"undefined CommandSequece: {(int)seqCommand}");
                            }

                            // Outside a loop, steps go straight to the list. Inside one, they
                            // collect until the loop's step count is reached, are then copied
                            // repeatTimes times, and the loop state resets.
                            if (repeatCommands == null) {
                                seqCommands.Add(tupleForSeqCmds);
                            } else {
                                repeatCommands.Add(tupleForSeqCmds);
                                if (repeatIndex == repeatCommands.Count) {
                                    for (int k = 0; k < repeatTimes; k++) {
                                        seqCommands.AddRange(repeatCommands);
                                    }
                                    repeatIndex = 0;
                                    repeatTimes = 0;
                                    repeatCommands = null;
                                }
                            }
                        }

                        // A loop still open when the bytes run out is expanded with whatever steps
                        // it gathered.
                        if (repeatCommands != null) {
                            for (int k = 0; k < repeatTimes; k++) {
                                seqCommands.AddRange(repeatCommands);
                            }
                        }
                    }
                }

                // Create commandPackets
                int maxReadCommandCount = 16;
                // A batch stops after 16 read steps, or once a write step pushes the summed
                // batch-command count above 900.
                int maxReads_Y = 900;
                // i jumps to the last merged step, so each entry is built once and lands in
                // exactly one batch. Example: 20 ToBuffer steps give one batch of 16 and one of 4.
                for (int i = 0; i < seqCommands.Count; i++) {
                    int readCommandCount = 0;

                    int eachCommandCountSum = 0;
                    var commandPacket = seqCommands[i].Item2();
                    eachCommandCountSum += commandPacket.BatchCommands.Count();

                    if (seqCommands[i].Item1)
                        readCommandCount++;

                    for (int j = i + 1; j < seqCommands.Count; j++) {
                        var isRead = seqCommands[j].Item1;

                        var cp = seqCommands[j].Item2();
                        eachCommandCountSum += cp.BatchCommands.Count();

                        commandPacket = commandPacket.Merge(ref cp);
                        i = j;

                        if (isRead) {
                            readCommandCount++;
                            // Any read in the batch turns the whole merged packet into an
                            // interrupt-response packet.
                            commandPacket.CommandType = CommandType.BatchCommand_Interrupt_Response;
                            if (readCommandCount == maxReadCommandCount) break;
                        } else if (maxReads_Y < eachCommandCountSum) {
                            break;
                        }

                    }

                    if (commandPacket.CommandType == CommandType.BatchCommand_Interrupt_Response) {
                        // Unpacks one byte per read step: step k takes bits 8k to 8k+7 of Data
                        // when k is under 8, and the matching bits of Data2 after that. readCount
                        // is per batch, so at most 16 bytes are taken.
                        commandPacket.InterruptResponseCallback += (ref ResponseData response) => {
                            for (int k = 0; k < 8 && k < readCommandCount; k++) {
                                _readBuffer.Add((byte)(response.Data >> k * 8));
                            }
                            for (int k = 8; k < 16 && k < readCommandCount; k++) {
                                _readBuffer.Add((byte)(response.Data2 >> (k - 8) * 8));
                            }
                        };
                    } else {
                        // Batches without a read get a dummy-data write merged onto them.
                        var cpForDummy = _writeDummyDataCommandPacketDirector.Construct(new uint[] { 0x80, 0x80 });
                        commandPacket = commandPacket.Merge(ref cpForDummy);
                    }
                    // Only the batch holding the final step signals completion, by adding the
                    // finished response to the returned queue from its callback.
                    if (i == seqCommands.Count - 1) {
                        commandPacket.InterruptResponseCallback += (ref ResponseData response) => {
                            result.Add(sequenceFinishedResponse);
                        };
                    } 
                    interfaceController.RegisterCommand(ref commandPacket);
                }

                // The sequence and write buffers are cleared once everything is registered;
                // _readBuffer is kept for ReadBuffer.
                _sequenceData.Clear();
                _writeBuffer.Clear();
                return result;
            }

            public override uint GetApiId() {
                return (uint)DownloaderApiId.StartSequence;
            }
        }

        /// <summary>
        /// Drains the oldest count bytes of _readBuffer into responses of 16 bytes each; offset is
        /// only echoed in ParameterId and is not used as an index.
        /// </summary>
        private class ReadBufferHandlerForRapidScopeIf : EepromDownloaderHandlerForRapidScopeBase {
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args) {
                var sender = args.ReadNode();
                var receiver = args.ReadNode();
                var offset = args.ReadUInt();
                var count = args.ReadUInt();
                args.ReadFinished();

                // Asking for more bytes than are buffered fails without consuming anything.
                if (count > _readBuffer.Count) {
                    throw new InvalidApiParameterException($"read count exceeds buffered data: {count}");
                }

                // Ceiling of count/16: 20 bytes give 2 responses, the second with 4 bytes in Data
                // and Data2 left at 0.
                var quotient = (count + 15) / 16;
                var result = new SingleResultQueue((int)quotient);
                for (int i = 0; i < quotient; i++) {
                    var response = default(ResponseData);
                    response.Sender = Node.DownloaderApi;
                    response.Receivers = receiver;
                    response.ParameterId = (uint)(GetApiId() << 16 | (offset & 0x0000ffff));
                    response.ApiToken = apiToken;

                    var itr = i * 16;
                    // Byte itr+j goes to bits 8j of Data for j from 0 to 7, and for j from 8 to 15
                    // to bits 8(j-8) of Data2, the same layout the StartSequence callback unpacks.
                    for (int j = 0; j < 8 && j + itr < count; j++) {
                        ulong readValue = (ulong)_readBuffer[j + itr] << j * 8;
                        response.Data |= readValue;
                    }
                    for (int j = 8; j < 16 && j + itr < count; j++) {
                        ulong readValue = (ulong)_readBuffer[j + itr] << (j - 8) * 8;
                        response.Data2 |= readValue;
                    }
                    result.Add(response);
                }

                // Bytes are removed only after all responses are built.
                _readBuffer.RemoveRange(0, (int)count);

                return result;
            }

            public override uint GetApiId() {
                return (uint)DownloaderApiId.ReadBuffer;
            }
        }
        #endregion


        #region For USB Debug I/F
        /// <summary>
        /// Reports 1 in Data if UsbDebugInterface.Open succeeds and 0 otherwise, instead of
        /// throwing.
        /// </summary>
        private class OpenHandlerForUsbDebugIf : MtProxySingleApiHandlerForUsbDebugIfBase {
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args) {
                var sender = args.ReadNode();
                var targetInterface = args.ReadUInt();
                args.ReadFinished();

                var result = new SingleResultQueue();
                result.Add(new ResponseData() {
                    Sender = Node.DownloaderApi,
                    Receivers = sender,
                    ParameterId = GetApiId() << 16,
                    ApiToken = apiToken,
                    Data = (ulong)(UsbDebugInterface.Open() ? 1 : 0)
                });


                return result;
            }

            public override uint GetApiId() {
                return (uint)DownloaderApiId.Open;
            }
        }

        private class WriteControlCommandHandlerForUsbDebugIf : MtProxySingleApiHandlerForUsbDebugIfBase {
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args) {
                var sender = args.ReadNode();
                var receiver = args.ReadNode();
                var dbgCommand = args.ReadUInt();
                var data = args.ReadUInt();
                args.ReadFinished();

                // Any status other than NO_ERROR aborts with DebugIfError before a response is
                // built.
                if (UsbDebugInterface.HostWrite(dbgCommand, data) != (int)UsbDebugErrorCode.NO_ERROR) {
                    throw new MtProxyApiException("UsbDebugHostWrite failed.", ErrorCode.DebugIfError);
                }


                var result = new SingleResultQueue();
                result.Add(new ResponseData() {
                    Sender = Node.DownloaderApi,
                    Receivers = sender,
                    ParameterId = GetApiId() << 16,
                    ApiToken = apiToken
                });

                return result;
            }

            public override uint GetApiId() {
                return (uint)DownloaderApiId.WriteControlCommand;
            }
        }

        private class WriteSequenceHandlerForUsbDebugIf : MtProxySingleApiHandlerForUsbDebugIfBase {
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args) {
                var sender = args.ReadNode();
                var receiver = args.ReadNode();
                var offset = args.ReadUInt();
                var count = args.ReadUInt();
                var data = args.ReadBytes((int) count);
                args.ReadFinished();

                // Sends the bytes in chunks of at most 53, advancing the device offset by each
                // chunk. Example: 120 bytes at offset 0 go as 53 at 0, 53 at 53 and 14 at 106.
                for (uint i = 0; i < count; ) {
                    uint readCount = (count - i < 53) ? (count - i) : 53;
                    if (UsbDebugInterface.WriteSequence(data, offset + i, 0x00, readCount) != (int)UsbDebugErrorCode.NO_ERROR) {
                        throw new MtProxyApiException("UsbDebugWriteSequence failed.", ErrorCode.DebugIfError);
                    };
                    // data is re-sliced so that the next chunk again starts at index 0.
                    data = data.Skip((int)readCount).ToArray();
                    i += readCount;
                }

                var result = new SingleResultQueue();
                result.Add(new ResponseData() {
                    Sender = Node.DownloaderApi,
                    Receivers = sender,
                    ParameterId = GetApiId() << 16,
                    ApiToken = apiToken
                });


                return result;
            }

            public override uint GetApiId() {
                return (uint)DownloaderApiId.WriteSequence;
            }
        }

        private class WriteBufferHandlerForUsbDebugIf : MtProxySingleApiHandlerForUsbDebugIfBase {
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args) {
                var sender = args.ReadNode();
                var receiver = args.ReadNode();
                var offset = args.ReadUInt();
                var count = args.ReadUInt();
                var data = args.ReadBytes((int)count);
                args.ReadFinished();

                // Uses the same chunking as the USB WriteSequence handler, sent through
                // WriteBuffer.
                for (uint i = 0; i < count;) {
                    uint breakCount = (count - i < 53) ? (count - i) : 53;
                    if (UsbDebugInterface.WriteBuffer(data, offset + i, 0x00, breakCount) != (int)UsbDebugErrorCode.NO_ERROR) {
                        throw new MtProxyApiException("UsbDebugWriteBuffer failed.", ErrorCode.DebugIfError);
                    };
                    data = data.Skip((int)breakCount).ToArray();
                    i += breakCount;
                }

                var result = new SingleResultQueue();
                result.Add(new ResponseData() {
                    Sender = Node.DownloaderApi,
                    Receivers = sender,
                    ParameterId = GetApiId() << 16,
                    ApiToken = apiToken
                });

                return result;
            }

            public override uint GetApiId() {
                return (uint)DownloaderApiId.WriteBuffer;
            }
        }

        private class StartSequenceHandlerForUsbDebugIf : MtProxySingleApiHandlerForUsbDebugIfBase {
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args) {
                var sender = args.ReadNode();
                var receiver = args.ReadNode();
                var NumberofSequences = args.ReadUInt();
                args.ReadFinished();

                // The device runs the sequence itself, and the response is built once the call
                // returns.
                if (UsbDebugInterface.StartSequence(NumberofSequences) != (int)UsbDebugErrorCode.NO_ERROR) {
                    throw new MtProxyApiException("UsbDebugStartSequence failed.", ErrorCode.DebugIfError);
                }


                var result = new SingleResultQueue();
                result.Add(new ResponseData() {
                    Sender = Node.DownloaderApi,
                    Receivers = sender,
                    ParameterId = GetApiId() << 16,
                    ApiToken = apiToken
                });


                return result;
            }

            public override uint GetApiId() {
                return (uint)DownloaderApiId.StartSequence;
            }
        }

        private class ReadBufferHandlerForUsbDebugIf : MtProxySingleApiHandlerForUsbDebugIfBase {
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args) {
                var sender = args.ReadNode();
                var receiver = args.ReadNode();
                var offset = args.ReadUInt();
                var count = args.ReadUInt();
                args.ReadFinished();

                // A single 64-byte array is reused for every chunk.
                var data = new byte[64];

                var result = new SingleResultQueue((int)((count + 15UL) / 16));
                // Reads up to 64 bytes per call and splits each chunk into 16-byte responses, so
                // 100 bytes go as chunks of 64 and 36, giving 4 and then 3 responses.
                for (uint i = 0; i < count;) {
                    var readCount = (count - i < 64) ? (count - i) : 64;

                    var status = UsbDebugInterface.ReadBuffer(data, offset + i, readCount);
                    if (status != (int)UsbDebugErrorCode.NO_ERROR) {
                        throw new MtProxyApiException("UsbDebugReadBuffer failed.", ErrorCode.DebugIfError);
                    }

                    // Ceiling of readCount/16; readCount is at least 1 here because the loop only
                    // runs while bytes remain.
                    var quotient = ((readCount - 1) / 16) + 1;
                    for (int j = 0; j < quotient; j++) {
                        var response = default(ResponseData);
                        response.Sender = Node.DownloaderApi;
                        response.Receivers = receiver;
                        response.ParameterId = (uint)(GetApiId() << 16 | (offset & 0x0000ffff));
                        response.ApiToken = apiToken;

                        var itr = j * 16;
                        for (int k = 0; k < 8 && k + itr < count; k++) {
                            ulong readValue = (ulong)data[k + itr] << k * 8;
                            response.Data |= readValue;
                        }
                        for (int k = 8; k < 16 && k + itr < count; k++) {
                            ulong readValue = (ulong)data[k + itr] << (k - 8) * 8;
                            response.Data2 |= readValue;
                        }
                        result.Add(response);
                    }
                    i += readCount;
                }

                return result;
            }

            public override uint GetApiId() {
                return (uint)DownloaderApiId.ReadBuffer;
            }
        }
        #endregion
    }
}
