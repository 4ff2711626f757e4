/*
 * Maps numbered proxy API calls onto debug-interface command packets for the FPGA board, with one
 * private nested handler class per API, each reporting its id from GetApiId. A single-API handler
 * reads its arguments from the IArgStream in a fixed order and calls ReadFinished. It then builds
 * one or more CommandPacket objects through CommandPacketDirector instances, merging them when
 * several steps belong to one call, and hands them to the IInterfaceController. It returns either
 * the controller's result queue or its own SingleResultQueue that interrupt callbacks fill later.
 * The load, restore, verify and dump handlers split byte data into 4-byte and 1-byte memory
 * accesses, and most end with a one-byte read of address 0 whose callback posts the final result.
 * Static state on the outer class keeps the last receiving-state arguments, the break mode and the
 * hardware-breakpoint settings across calls, so later clock, ratio, access-mode and resume calls
 * resend what an earlier call stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Branoria.MtProxy.Common;
using Branoria.MtProxy.Error;
using Branoria.RapidScope.FpgaCom;
using Branoria.RapidScope.Plugin;
using Branoria.RapidScope.UiComponents;
using Branoria.RapidScope.UiComponents.Monitoring;
using Branoria.RapidScope.UiComponents.Settings;
using Branoria.Util;

namespace Branoria.MtProxy.Api
{
    /// <summary>
    /// API handlers of RapidScopeIf-FtdiEthernet
    /// </summary>
    public class BuiltinApiHandlerForRapidScopeIf
    {
        /*
         * APIs that handles only the single command and returns single result
         */
        #region SingleApi handlers
        private class NotifyToOtherNodeHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            public override uint GetApiId()
            {
                return 3;
            }

            /// <summary>
            /// Sends nothing to the device. The two Node values and two uints are echoed straight
            /// back as one ResponseData in a fresh queue, which is already complete when returned.
            /// The response carries no ApiToken, unlike the callback-built responses further down.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                Node sender = args.ReadNode();
                Node receivers = args.ReadNode();
                uint parameterId = args.ReadUInt();
                uint data = args.ReadUInt();

                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // The queue is filled before it is returned, so the caller sees the result without
                // any device round trip.
                SingleResultQueue result = new SingleResultQueue();
                ResponseData resposeData = new ResponseData
                {
                    Sender = sender,
                    Receivers = receivers,
                    ParameterId = parameterId,
                    Data = data,
                };
                result.Add(resposeData);
                return result;
            }
        }

        /// <summary>
        /// Reads device parameters through either the MT debug interface or UART. The interface is
        /// chosen per call by the third argument, cast to DataInterface.
        /// </summary>
        private class ReadParameterHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            /// <summary>
            /// Directors are created once per handler instance and reused on every call; each one
            /// turns the uint array given to Construct into a packet.
            /// </summary>
            private readonly CommandPacketDirector _mtReadMemoryCommandDirector = new CommandPacketDirector(new MtInterruptReadMemoryCommandPacketBuilder());
            protected readonly CommandPacketDirector _uartReadCommandDirector = new CommandPacketDirector(new UartReadCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 5;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // The raw uint is cast without a range check; a value that matches neither Mt nor
                // Uart reaches the final null return.
                DataInterface dataInterface = (DataInterface)args.ReadUInt();
                uint address = args.ReadUInt();
                uint count = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // MT path: the packet is stamped with the caller's apiToken before registration,
                // and the controller's result queue for it is returned. The UART path below
                // registers its packet without setting ApiToken.
                if (dataInterface == DataInterface.Mt)
                {
                    // Packet layout is {sender, receivers, address, count}, the same four values
                    // for both interfaces.
                    CommandPacket command = _mtReadMemoryCommandDirector.Construct(new[] { sender, receivers, address, count });
                    command.ApiToken = apiToken;
                    return interfaceController.RegisterCommandAndGetResultQueue(command);
                }

                if (dataInterface == DataInterface.Uart)
                {
                    CommandPacket command = _uartReadCommandDirector.Construct(new[] { sender, receivers, address, count });
                    return interfaceController.RegisterCommandAndGetResultQueue(command);
                }

                // Any DataInterface other than Mt or Uart returns null and registers nothing. This
                // is the same null the file handlers below return for their error case.
                return null;
            }
        }

        /// <summary>
        /// Writes one parameter. Its argument order differs from ReadParameterHandler: the
        /// interface selector is read second, before receivers.
        /// </summary>
        private class WriteParameterHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            private readonly CommandPacketDirector _mtWriteMemoryCommandDirector = new CommandPacketDirector(new MtInterruptWriteMemoryCommandPacketBuilder());
            protected readonly CommandPacketDirector _uartWriteCommandDirector = new CommandPacketDirector(new UartWriteCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 4;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                // A client must send sender, interface, receivers, parameterId, data in exactly
                // this order, because each ReadUInt takes the next value from the stream.
                DataInterface dataInterface = (DataInterface)args.ReadUInt();
                uint receivers = args.ReadUInt();
                uint parameterId = args.ReadUInt();
                uint data = args.ReadUInt();

                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる

                args.ReadFinished();
                args.ReadFinished();

                // Both interfaces use the layout {sender, receivers, parameterId, data}; only the
                // MT packet is stamped with apiToken.
                if (dataInterface == DataInterface.Mt)
                {
                    CommandPacket command = _mtWriteMemoryCommandDirector.Construct(new[] { sender, receivers, parameterId, data });
                    command.ApiToken = apiToken;
                    return interfaceController.RegisterCommandAndGetResultQueue(command);
                }

                if (dataInterface == DataInterface.Uart)
                {
                    CommandPacket command = _uartWriteCommandDirector.Construct(new[] { sender, receivers, parameterId, data });
                    return interfaceController.RegisterCommandAndGetResultQueue(command);
                }

                return null;
            }
        }

        /// <summary>
        /// BPIF(MT-debug interface)の初期化
        /// </summary>
        private class ResetInterfaceHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            /// <summary>
            /// Handler for API 1; its only argument is sender.
            /// </summary>
            private readonly CommandPacketDirector _mtResetInterfaceCommandDirector = new CommandPacketDirector(
                new MtResetDebugIFCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 1;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // Clears the static breakpoint mirror that WriteHbpEnableHandler and
                // WriteHbpHandler fill. This happens before the reset packet is registered and
                // does not depend on the device's reply.
                HbpEnable = false;
                HbpAddress = 0;

                // The reset packet is built from sender alone and carries the apiToken so its
                // result queue belongs to this call.
                CommandPacket command = this._mtResetInterfaceCommandDirector.Construct(new[] { sender });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        /// <summary>
        /// API 6 reads the interface version. Sender and receivers arrive as Node values and are
        /// converted to uint for the packet, followed by the processor memory base address.
        /// </summary>
        private class GetInterfaceVersionHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            private readonly CommandPacketDirector _getInterfaceVersionCommandDirector = new CommandPacketDirector(new GetInterfaceVersionCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 6;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                Node sender = args.ReadNode();
                Node receivers = args.ReadNode();
                uint processorMemoryBaseAddress = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // Three-value layout {sender, receivers, base address}; the enum-typed nodes go
                // through Convert.ToUInt32 to fit the uint array.
                CommandPacket command = _getInterfaceVersionCommandDirector.Construct(new[]
                {
                    Convert.ToUInt32(sender),
                    Convert.ToUInt32(receivers),
                    processorMemoryBaseAddress,
                });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        /// <summary>
        /// Shared base for the debug-register handlers. It only holds the read and write directors
        /// and leaves GetApiId and HandleSingleApi to subclasses, so each subclass instance gets
        /// its own pair of directors.
        /// </summary>
        private abstract class DebugRegisterApiHandlerBase : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            protected readonly CommandPacketDirector _mtReadDebugRegisterCommandDirector = new CommandPacketDirector(new MtReadDebugRegisterCommandPacketBuilder());
            protected readonly CommandPacketDirector _mtWriteDebugRegisterCommandDirector = new CommandPacketDirector(new MtWriteDebugRegisterCommandPacketBuilder());
        }

        /// <summary>
        /// API 1000. The read handlers from here on pass {sender, receivers, register-or-0,
        /// GetApiId()}, so every read packet carries the id of the API that issued it.
        /// </summary>
        private class ReadIdHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            private readonly CommandPacketDirector _mtReadIdCommandDirector = new CommandPacketDirector(new MtReadIdCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 1000;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // The third slot is fixed at 0 because the ID read has no register selector; the
                // fourth is 1000.
                CommandPacket command = _mtReadIdCommandDirector.Construct(new[] { sender, receivers, 0x0000U, GetApiId() });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        private class ReadCpuStatusHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            private readonly CommandPacketDirector _mtReadStatusCommandDirector = new CommandPacketDirector(new MtReadStatusCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 1001;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // Same four-value read layout with 1001 in the last slot.
                CommandPacket command = _mtReadStatusCommandDirector.Construct(new[] { sender, receivers, 0x0000U, GetApiId() });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        /// <summary>
        /// API 1002. The control-write handlers and the ACADR write handlers share one three-value
        /// layout.
        /// </summary>
        private class WriteControlHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            private readonly CommandPacketDirector _mtWriteControlCommandDirector = new CommandPacketDirector(new MtWriteControlCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 1002;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // Write layout is {sender, 0, value}. The second argument, stored in receivers,
                // goes into the third slot as the value to write, and the middle slot is fixed at
                // 0.
                CommandPacket command = _mtWriteControlCommandDirector.Construct(new[] { sender, 0x0000U, receivers });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        private class ReadAcadrLowHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            private readonly CommandPacketDirector _mtReadAcadrLowDirector = new CommandPacketDirector(new MtReadAcadrLowCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 1003;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // Reads the ACADR low part with 1003 in the id slot; API 1004 below reads the high
                // part the same way.
                CommandPacket command = _mtReadAcadrLowDirector.Construct(new[] { sender, receivers, 0x0000U, GetApiId() });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        private class ReadAcadrHighHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            private readonly CommandPacketDirector _mtReadAcadrHighDirector = new CommandPacketDirector(new MtReadAcadrHighCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 1004;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                CommandPacket command = _mtReadAcadrHighDirector.Construct(new[] { sender, receivers, 0x0000U, GetApiId() });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        private class WriteAcadrLowHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            private readonly CommandPacketDirector _mtWriteAcadrLowDirector = new CommandPacketDirector(new MtWriteAcadrLowCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 1005;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // Same {sender, 0, value} write layout as API 1002, targeting the ACADR low part;
                // API 1006 targets the high part.
                CommandPacket command = _mtWriteAcadrLowDirector.Construct(new[] { sender, 0x0000U, receivers });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        private class WriteAcadrHighHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            private readonly CommandPacketDirector _mtWriteAcadrHighDirector = new CommandPacketDirector(new MtWriteAcadrHighCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 1006;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                CommandPacket command = _mtWriteAcadrHighDirector.Construct(new[] { sender, 0x0000U, receivers });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        /// <summary>
        /// API 1007 reads a caller-chosen debug register; the Hbp and setting handlers below fix
        /// the register to a MtDebugRegisterCommand member instead.
        /// </summary>
        private class ReadDebugRegisterHandler : DebugRegisterApiHandlerBase
        {
            public override uint GetApiId()
            {
                return 1007;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                uint register = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // Layout {sender, receivers, register, 1007}, the same shape as the other reads.
                CommandPacket command = _mtReadDebugRegisterCommandDirector.Construct(new[] { sender, receivers, register, GetApiId() });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        private class WriteDebugRegisterHandler : DebugRegisterApiHandlerBase
        {
            public override uint GetApiId()
            {
                return 1008;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                uint register = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // API 1008 write layout {sender, receivers, register}. Unlike the read form there
                // is no API id slot, and the second argument sits in the register position.
                CommandPacket command = _mtWriteDebugRegisterCommandDirector.Construct(new[] { sender, receivers, register });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        private class ReadHbpEnableHandler : DebugRegisterApiHandlerBase
        {
            public override uint GetApiId()
            {
                return 1009;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // Reads the fixed Hbp0Enable register; the enum member is converted with
                // Convert.ToUInt32 to fill the register slot.
                CommandPacket command = _mtReadDebugRegisterCommandDirector.Construct(new[] { sender, receivers, Convert.ToUInt32(MtDebugRegisterCommand.Hbp0Enable), GetApiId() });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        private class WriteHbpEnableHandler : DebugRegisterApiHandlerBase
        {
            public override uint GetApiId()
            {
                return 1010;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // The static flag mirrors what is written: any nonzero value, e.g. 1 or 0x80,
                // counts as enabled, and 0 as disabled. It is set before the packet is registered,
                // whatever the device later answers.
                HbpEnable = (receivers != 0);

                // The write layout puts the register (Hbp0Enable) in the second slot and the
                // caller's value in the third.
                CommandPacket command = _mtWriteDebugRegisterCommandDirector.Construct(new[] { sender, Convert.ToUInt32(MtDebugRegisterCommand.Hbp0Enable), receivers });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        private class ReadHbpHandler : DebugRegisterApiHandlerBase
        {
            public override uint GetApiId()
            {
                return 1011;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // The low and high address registers are read by two packets merged into one, so a
                // single apiToken and one result queue cover both reads.
                CommandPacket commandLow = _mtReadDebugRegisterCommandDirector.Construct(new[] { sender, receivers, Convert.ToUInt32(MtDebugRegisterCommand.Hbp0AddrLow), GetApiId() });
                CommandPacket commandHigh = _mtReadDebugRegisterCommandDirector.Construct(new[] { sender, receivers, Convert.ToUInt32(MtDebugRegisterCommand.Hbp0AddrHigh), GetApiId() });
                CommandPacket command = commandLow.Merge(commandHigh);
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        private class WriteHbpHandler : DebugRegisterApiHandlerBase
        {
            public override uint GetApiId()
            {
                return 1012;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // The full 32-bit value is kept in HbpAddress, even though only bits 0–15 reach
                // the device below.
                HbpAddress = receivers;

                // Splits the address into bytes. For example, 0x1234 writes 0x34 to Hbp0AddrLow
                // and 0x12 to Hbp0AddrHigh; bits above 15 are not sent.
                CommandPacket commandLow = _mtWriteDebugRegisterCommandDirector.Construct(new[] { sender, Convert.ToUInt32(MtDebugRegisterCommand.Hbp0AddrLow), receivers & 0xFFU });
                CommandPacket commandHigh = _mtWriteDebugRegisterCommandDirector.Construct(new[] { sender, Convert.ToUInt32(MtDebugRegisterCommand.Hbp0AddrHigh), (receivers >> 8) & 0xFFU });
                CommandPacket command = commandLow.Merge(commandHigh);
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }
        private class ReadCpuSettingHandler : DebugRegisterApiHandlerBase
        {
            public override uint GetApiId()
            {
                return 1013;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // API 1013 reads Setting0 and Setting1 as one merged packet, low register first.
                CommandPacket commandLow = _mtReadDebugRegisterCommandDirector.Construct(new[] { sender, receivers, Convert.ToUInt32(MtDebugRegisterCommand.Setting0), GetApiId() });
                CommandPacket commandHigh = _mtReadDebugRegisterCommandDirector.Construct(new[] { sender, receivers, Convert.ToUInt32(MtDebugRegisterCommand.Setting1), GetApiId() });
                CommandPacket command = commandLow.Merge(commandHigh);
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }
        private class ReadSpregInitialHandler : DebugRegisterApiHandlerBase
        {
            public override uint GetApiId()
            {
                return 1014;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // API 1014 reads SpregInitial0 and SpregInitial1 the same way, merged so both
                // answers share one apiToken.
                CommandPacket commandLow = _mtReadDebugRegisterCommandDirector.Construct(new[] { sender, receivers, Convert.ToUInt32(MtDebugRegisterCommand.SpregInitial0), GetApiId() });
                CommandPacket commandHigh = _mtReadDebugRegisterCommandDirector.Construct(new[] { sender, receivers, Convert.ToUInt32(MtDebugRegisterCommand.SpregInitial1), GetApiId() });
                CommandPacket command = commandLow.Merge(commandHigh);
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        /// <summary>
        /// API 1015 and base for APIs 1016 and 1017. Its director is protected so the subclasses
        /// reuse it rather than building their own.
        /// </summary>
        private class ReadCpuRegisterHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            protected readonly CommandPacketDirector _mtReadCpuRegisterCommandDirector = new CommandPacketDirector(new MtReadCpuRegisterCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 1015;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                uint register = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // Layout {sender, receivers, register, id}; subclasses put their own id (1016,
                // 1017) in the last slot because GetApiId is virtual.
                CommandPacket command = _mtReadCpuRegisterCommandDirector.Construct(new[] { sender, receivers, register, GetApiId() });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        private class ReadExCpuRegisterHandler : ReadCpuRegisterHandler
        {
            public override uint GetApiId()
            {
                return 1016;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                uint register = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                CommandPacket commandLow = _mtReadCpuRegisterCommandDirector.Construct(new[] { sender, receivers, register, GetApiId() });
                // Reads register and register + 1 in one merged packet; for example, register 6
                // reads 6 and 7.
                CommandPacket commandHigh = _mtReadCpuRegisterCommandDirector.Construct(new[] { sender, receivers, register + 1, GetApiId() });
                CommandPacket command = commandLow.Merge(commandHigh);
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        private class ReadCpuRegistersHandler : ReadCpuRegisterHandler
        {
            public override uint GetApiId()
            {
                return 1017;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // Starts with register 0 and merges registers 1 through 15, giving 16 reads in one
                // packet under one apiToken.
                CommandPacket command = _mtReadCpuRegisterCommandDirector.Construct(new[] { sender, receivers, 0U, GetApiId() });
                for (uint register = 1; register < 16; register++)
                {
                    CommandPacket next = _mtReadCpuRegisterCommandDirector.Construct(new[] { sender, receivers, register, GetApiId() });
                    command = command.Merge(next);
                }
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        private class WriteCpuRegisterHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            protected readonly CommandPacketDirector _mtWriteCpuRegisterCommandDirector = new CommandPacketDirector(new MtWriteCpuRegisterCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 1018;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                uint register = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // API 1018 layout {sender, receivers, register}. Here receivers lands in the
                // register slot and register in the value slot, the same layout
                // WriteExCpuRegisterHandler splits below.
                CommandPacket command = _mtWriteCpuRegisterCommandDirector.Construct(new[] { sender, receivers, register });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        private class WriteExCpuRegisterHandler : WriteCpuRegisterHandler
        {
            public override uint GetApiId()
            {
                return 1019;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                uint register = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // Writes a 16-bit value as two byte writes to consecutive slots. Receivers 4 and
                // register 0xABCD give {sender, 4, 0xCD} and {sender, 5, 0xAB}; bits above 15 are
                // dropped.
                CommandPacket commandLow = _mtWriteCpuRegisterCommandDirector.Construct(new[] { sender, receivers, register & 0xFFU });
                CommandPacket commandHigh = _mtWriteCpuRegisterCommandDirector.Construct(new[] { sender, receivers + 1, (register >> 8) & 0xFFU });
                CommandPacket command = commandLow.Merge(commandHigh);
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        private class ReadMemoryRawHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            private readonly CommandPacketDirector _mtReadMemoryRawDirector = new CommandPacketDirector(new MtReadMemoryRawCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 1021;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // API 1021 uses the standard four-value read layout with address slot 0.
                CommandPacket command = this._mtReadMemoryRawDirector.Construct(new[] { sender, receivers, 0x0000U, GetApiId() });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        private class WriteMemoryRawHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            private readonly CommandPacketDirector _mtWriteMemoryRawDirector = new CommandPacketDirector(new MtWriteMemoryRawCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 1022;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // API 1022 uses the {sender, 0, value} write layout, with the second argument as
                // the value.
                CommandPacket command = this._mtWriteMemoryRawDirector.Construct(new[] { sender, 0x0000U, receivers });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        private class ExecInstructionHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            private readonly CommandPacketDirector _mtWriteAcadrLowCommandDirector = new CommandPacketDirector(new MtWriteAcadrLowCommandPacketBuilder());
            private readonly CommandPacketDirector _mtWriteAcadrHighCommandDirector = new CommandPacketDirector(new MtWriteAcadrHighCommandPacketBuilder());
            private readonly CommandPacketDirector _mtWriteControlCommandDirector = new CommandPacketDirector(new MtWriteControlCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 1020;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // Splits the second argument into its low and high byte for the ACADR low and high
                // writes, followed by a control write of 0x0010. The three are merged in that
                // order so one packet carries them. Example: 0x0456 writes 0x56, then 0x04, then
                // the control value.
                CommandPacket commandLow = this._mtWriteAcadrLowCommandDirector.Construct(new[] { sender, 0x0000U, receivers & 0xFFU });
                CommandPacket commandHigh = this._mtWriteAcadrHighCommandDirector.Construct(new[] { sender, 0x0000U, ((receivers >> 8) & 0xFFU) });
                CommandPacket commandControl = this._mtWriteControlCommandDirector.Construct(new[] { sender, 0x0000U, 0x0010U });
                CommandPacket command = commandLow.Merge(commandHigh).Merge(commandControl);
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        /// <summary>
        /// API 1023 loads a whole file into program SRAM from address 0. Its helpers are protected
        /// and reused by APIs 1030 and 1034.
        /// </summary>
        private class LoadProgramSramHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            protected readonly CommandPacketDirector _mtReadMemoryCommandDirector = new CommandPacketDirector(new MtInterruptReadMemoryCommandPacketBuilder());
            /// <summary>
            /// This is the no-dummy write builder. Each batch sent by WriteValidProgramData is
            /// closed instead by one explicit dummy-data packet from the third director.
            /// </summary>
            protected readonly CommandPacketDirector _mtWriteMemoryCommandDirector = new CommandPacketDirector(new MtInterruptWriteMemoryNoDummyCommandPacketBuilder());
            protected readonly CommandPacketDirector _mtWriteDummyDataCommandPacketDirector = new CommandPacketDirector(new WriteDummyDataPacketBuilder());

            public override uint GetApiId()
            {
                return 1023;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // The string is used as a local file path opened with FileStream; a missing file
                // throws from the constructor rather than returning null.
                string fileName = args.ReadString();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // The queue is returned before any device response arrives and is filled later by
                // the final read's callback.
                SingleResultQueue result = new SingleResultQueue();

                using (FileStream programFileStrem = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    // An empty file returns null before any packet is registered.
                    if (programFileStrem.Length == 0)
                    {
                        // ファイルサイズが0のとき、エラー扱いにして終了する
                        return null;
                    }

                    // The file is read into one buffer sized from its length, and all trimming and
                    // chunking below work on this buffer.
                    byte[] programData = new byte[programFileStrem.Length];
                    programFileStrem.Read(programData, 0, (int)programFileStrem.Length);

                    // ロード対象ファイルの有効データサイズを求める
                    int validProgramSize = this.GetValidProgramDataSize((int)programFileStrem.Length, programData);

                    // ロード対象ファイルのロードを直結 SRAM コマンドで行う
                    this.WriteValidProgramData(interfaceController, sender, receivers, apiToken, 0, validProgramSize, programData);

                    // CPUへのコマンド発行が終わったので、リードバックして検証
                    CommandPacket loadCommand = this._mtReadMemoryCommandDirector.Construct(new[] { sender, receivers, 0U, 1U });
                    // Runs when the one-byte read of address 0 answers. Because that read is
                    // registered after every write batch, its response marks the end of the load.
                    // The posted entry has sender 256, Data 0, and the API id in the upper 16 bits
                    // of ParameterId (1023 << 16 = 0x03FF0000).
                    loadCommand.InterruptResponseCallback += (ref ResponseData responseData) =>
                    {
                        ResponseData resultData = new ResponseData
                        {
                            Sender = (Node)256,
                            Receivers = (Node)receivers,
                            ParameterId = (this.GetApiId() << 16),
                            ApiToken = apiToken,
                            Data = 0,
                        };
                        result.Add(resultData);
                    };
                    // Uses RegisterCommand, not RegisterCommandAndGetResultQueue: the handler's
                    // own queue, filled by the callback, is what the caller receives.
                    interfaceController.RegisterCommand(loadCommand);
                }
                return result;
            }

            /// <summary>
            /// Trims trailing 0xFF padding and returns how many leading bytes need writing. The
            /// count is rounded up to an even number but never exceeds programAreaSize; a size of 0
            /// returns 0.
            /// </summary>
            protected int GetValidProgramDataSize(int programAreaSize, byte[] programData)
            {
                if (programAreaSize == 0)
                {
                    return 0;
                }

                int validSize = programAreaSize;
                // データ本体は0xFFで畳み込まれているはず
                for (int i = (programAreaSize - 1); i > 0; i--)
                {
                    // Scanning from the end, the first non-0xFF byte at index i fixes the size at
                    // i + 1. With programAreaSize 10 and the last real byte at index 4, validSize
                    // is 5; i is even, so it becomes 6. A last real byte at index 7 gives 8,
                    // unchanged.
                    if (programData[i] != 0xFF)
                    {
                        // 有効な最終データ要素が見つかったので、validSizeはここで区切られているとする
                        validSize = (i + 1);
                        // 奇数部分があったら1つずらして偶数アドレスからの書き込みにする
                        if ((i & 1) == 0)
                        {
                            validSize++;
                        }
                        // Reached only when i is the last index and even, i.e. programAreaSize is
                        // odd. For example, size 9 with byte 8 set gives 10, which is clamped back
                        // to 9.
                        if (programAreaSize < validSize)
                        {
                            // もしsizeが超えていたらもとに戻す
                            validSize = programAreaSize;
                        }
                        break;
                    }
                }
                // If the loop finds no non-0xFF byte at indexes 1 and above, validSize keeps its
                // starting value, programAreaSize.
                return validSize;
            }

            /// <summary>
            /// Sends programData[0..validSize) as write packets addressed programAreaStartAddress +
            /// index, grouped into batches. Chunks that IsAllNop matches are left out. Each batch
            /// ends with a dummy-data packet and is registered on its own.
            /// </summary>
            protected void WriteValidProgramData(IInterfaceController interfaceController, uint sender, uint receivers, uint apiToken, int programAreaStartAddress, int validSize, byte[] programData)
            {
                CommandPacket loadCommand;
                // Limit on BatchCommands per registered packet. The check runs after each merge,
                // so a batch is sent as soon as its count first exceeds 900.
                int burstCommandMaxSize = 900;
                int i = 0;

                while (i < validSize)
                {
                    // The first packet of every batch is created unconditionally and moves i past
                    // its bytes, so the outer loop always makes progress, even when that chunk is
                    // all 0xFF.
                    loadCommand = CreateLoadCommandPacket(sender, programData, validSize, programAreaStartAddress, ref i);
                    for (int j = i; j < validSize; )
                    {
                        // j walks ahead of i over the remaining chunks; each call moves j by 4, or
                        // by 1 once fewer than 4 bytes remain.
                        CommandPacket addCommand = CreateLoadCommandPacket(sender, programData, validSize, programAreaStartAddress, ref j);
                        // A skipped chunk does not move i, so i only advances to the end of the
                        // last merged chunk. If the inner loop ends on skipped chunks, the next
                        // outer pass starts again at the first of them.
                        if (!IsAllNop(ref addCommand))
                        {
                            loadCommand = loadCommand.Merge(addCommand);
                            i = j;

                            if (burstCommandMaxSize < loadCommand.BatchCommands.Length)
                            {
                                // 一度に送信できるコマンド数を超えるようなら、一旦転送してしまう
                                break;
                            }
                        }
                    }
                    // The dummy-data packet built from sender and receivers closes each batch;
                    // this is the only use of receivers in this method.
                    CommandPacket noInterruptCommand = _mtWriteDummyDataCommandPacketDirector.Construct(new[] { sender, receivers });
                    loadCommand = loadCommand.Merge(noInterruptCommand);

                    // Each batch is registered separately, so a large file becomes several
                    // registrations in address order.
                    interfaceController.RegisterCommand(loadCommand);
                }
            }

            /// <summary>
            /// NOP命令のみのときだけtrue,それ以外はfalse
            /// </summary>
            protected bool IsAllNop(ref CommandPacket loadCommand)
            {
                // Looks only at the first BatchCommand. It returns true when that command is an
                // ACADR-low write paired with execute-CPU and its data is 0xFFFFFFFF, the value
                // BitConverter.ToUInt32 yields for four 0xFF bytes. Later batch commands in the
                // packet are not checked.
                BatchCommand command1 = loadCommand.BatchCommands[0];
                if (command1.Command1 == (uint)DebugMtIfCommand.MtWrite1WriteAcadrLow &&
                    command1.Command2 == (uint)DebugMtIfCommand.MtWrite2ExecuteCpu &&
                    command1.Data == 0xFFFFFFFF)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            /// <summary>
            /// Builds one write packet for the chunk at index and advances index by the chunk's
            /// size: 4 bytes while at least 4 remain, otherwise a single byte. With dataSize 10,
            /// the chunks are at 0 and 4 (4 bytes each), then at 8 and 9 (1 byte each).
            /// </summary>
            private CommandPacket CreateLoadCommandPacket(uint sender, byte[] programData, int dataSize, int baseAddress, ref int index)
            {
                CommandPacket command;
                if ((dataSize - index) < 4)
                {
                    command = _mtWriteMemoryCommandDirector.Construct(new[] { sender, (uint)(baseAddress + index), programData[index], 1U });
                    index += 1;
                }
                else
                {
                    // BitConverter uses the host byte order, which is little-endian on usual .NET
                    // hosts, so bytes 01 02 03 04 become 0x04030201.
                    uint data = BitConverter.ToUInt32(programData, index);
                    command = _mtWriteMemoryCommandDirector.Construct(new[] { sender, (uint)(baseAddress + index), data, 4U });
                    index += 4;
                }
                return command;
            }
        }

        /// <summary>
        /// API 1030 loads a file split into a main program area and an optional extended area, each
        /// written at its own device address.
        /// </summary>
        private class LoadProgramSram2Handler : LoadProgramSramHandler
        {
            public override uint GetApiId()
            {
                return 1030;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                uint programAreaStartAddress = args.ReadUInt();
                uint programAreaSize = args.ReadUInt();
                uint exStartAddress = args.ReadUInt();
                string fileName = args.ReadString();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                SingleResultQueue result = new SingleResultQueue();

                using (FileStream programFileStrem = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    if (programFileStrem.Length == 0)
                    {
                        // ファイルサイズが0のとき、エラー扱いにして終了する
                        return null;
                    }

                    // The main area length is programAreaSize minus programAreaStartAddress. For
                    // example, start 0 and size 0x8000 read 0x8000 bytes from the beginning of the
                    // file.
                    uint programLength = programAreaSize - programAreaStartAddress;
                    uint exProgramAreaSize = 0;
                    // The extended area is everything from file offset exStartAddress to the end.
                    // For example, exStartAddress 0x10000 with a 0x12000-byte file gives 0x2000
                    // bytes. An offset beyond the file length leaves the size at 0, and the area
                    // is skipped.
                    if (exStartAddress <= programFileStrem.Length)
                    {
                        // 拡張エリアがあるとき
                        exProgramAreaSize = (uint)(programFileStrem.Length - exStartAddress);
                    }
                    // Bytes are taken from file offset 0 but written to device addresses starting
                    // at programAreaStartAddress (see DoLoad).
                    byte[] programData = new byte[programLength];
                    programFileStrem.Read(programData, 0, (int)programLength);
                    byte[] exProgramData = new byte[exProgramAreaSize];
                    if (0 < exProgramAreaSize)
                    {
                        // 拡張エリアがあるとき
                        programFileStrem.Seek(exStartAddress, SeekOrigin.Begin);
                        // After the Seek, the read starts at exStartAddress, and that offset is
                        // also passed to DoLoad as the extended area's device address.
                        programFileStrem.Read(exProgramData, 0, (int)exProgramAreaSize);
                    }
                    this.DoLoad(interfaceController, result, apiToken,
                        sender, receivers, programLength, programAreaStartAddress, programData,
                        exProgramAreaSize, exStartAddress, exProgramData);
                }

                return result;
            }

            /// <summary>
            /// Shared load sequence for APIs 1030 and 1034. It trims and writes the main area, then
            /// the extended area if it has bytes, then registers the final one-byte read of address
            /// 0, whose callback posts the completion response into the caller's queue.
            /// </summary>
            protected void DoLoad(IInterfaceController interfaceController, SingleResultQueue result, uint apiToken,
                uint sender, uint receivers, uint programAreaSize, uint programAreaStartAddress, byte[] programData,
                uint exProgramAreaSize, uint exProgramAreaStartAddress, byte[] exProgramData)
            {
                // ロード対象ファイルの有効データサイズを求める
                int validProgramSize = this.GetValidProgramDataSize((int)programAreaSize, programData);
                // ロード対象ファイルのロードを直結 SRAM コマンドで行う
                this.WriteValidProgramData(interfaceController, sender, receivers, apiToken, (int)programAreaStartAddress, validProgramSize, programData);

                if (0 < exProgramAreaSize)
                {
                    // The extended area gets its own 0xFF trimming and is written starting at
                    // exProgramAreaStartAddress, independent of the main area.
                    int validExProgramSize = this.GetValidProgramDataSize((int)exProgramAreaSize, exProgramData);
                    this.WriteValidProgramData(interfaceController, sender, receivers, apiToken, (int)exProgramAreaStartAddress, validExProgramSize, exProgramData);
                }

                // CPUへのコマンド発行が終わったので、リードバックして検証
                CommandPacket loadCommand = this._mtReadMemoryCommandDirector.Construct(new[] { sender, receivers, 0U, 1U });
                // GetApiId is virtual, so the posted ParameterId is 1030 << 16 here and 1034 << 16
                // when LoadProgramSram3Handler calls this method.
                loadCommand.InterruptResponseCallback += (ref ResponseData responseData) =>
                {
                    ResponseData resultData = new ResponseData
                    {
                        Sender = (Node)256,
                        Receivers = (Node)receivers,
                        ParameterId = (this.GetApiId() << 16),
                        ApiToken = apiToken,
                        Data = 0,
                    };
                    result.Add(resultData);
                };
                interfaceController.RegisterCommand(loadCommand);
            }
        }

        /// <summary>
        /// API 1034 takes the file contents from the argument stream (length, then bytes) instead
        /// of a path, and treats programAreaSize 0 as the whole file.
        /// </summary>
        private class LoadProgramSram3Handler : LoadProgramSram2Handler
        {
            public override uint GetApiId()
            {
                return 1034;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                uint programAreaStartAddress = args.ReadUInt();
                uint programAreaSize = args.ReadUInt();
                uint exStartAddress = args.ReadUInt();
                uint fileLen = args.ReadUInt();
                // fileLen is read before the bytes and serves as the count for ReadBytes, so the
                // client must send the length immediately ahead of the payload.
                byte[] fileData = args.ReadBytes((int)fileLen);
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();
                SingleResultQueue result = new SingleResultQueue();

                // Checked after ReadFinished; an empty payload returns null without registering
                // anything.
                if (fileLen == 0)
                {
                    // ファイルサイズが0のとき、エラー扱いにして終了する
                    return null;
                }

                //プログラムエリア末尾。programAreaSizeが0の場合はファイル全体
                //ロード対象programAreaサイズを最大programAreaSizeに抑えるため、末尾を計算
                uint programAreaEnd = 0;
                if (programAreaSize == 0)
                {
                    programAreaEnd = fileLen;
                }
                else
                {
                    // Caps the main area at the payload length. Size 0x8000 and start 0 with a
                    // 0x6000-byte payload give 0x6000; a 0x9000-byte payload gives 0x8000.
                    programAreaEnd = Math.Min(programAreaSize - programAreaStartAddress, fileLen);
                }

                //拡張プログラム領域の末尾。なし又はプログラム領域のみの場合は0
                uint exProgramAreaEnd = 0;
                if (exStartAddress <= fileLen)
                {
                    // Same extended-area rule as API 1030. An exStartAddress equal to fileLen
                    // gives 0 bytes, and the area is skipped.
                    exProgramAreaEnd = fileLen - exStartAddress;
                }

                //ファイルデータから切り出し
                byte[] programData = new byte[programAreaEnd];
                // Copies the leading programAreaEnd bytes of the payload; the extended bytes are
                // copied separately from offset exStartAddress.
                Array.Copy(fileData, programData, programAreaEnd);

                byte[] exProgramData = new byte[exProgramAreaEnd];
                if (0 < exProgramAreaEnd)
                {
                    Array.Copy(fileData, exStartAddress, exProgramData, 0, exProgramAreaEnd);
                }
                // programAreaEnd is passed as the area size, so GetValidProgramDataSize trims only
                // within the copied bytes.
                this.DoLoad(interfaceController, result, apiToken,
                    sender, receivers, programAreaEnd, programAreaStartAddress, programData,
                    exProgramAreaEnd, exStartAddress, exProgramData);

                return result;
            }
        }

        /// <summary>
        /// API 1033 writes a file back into device memory from addressLow up to addressHigh. Unlike
        /// the program loaders, it does no 0xFF trimming or NOP skipping.
        /// </summary>
        private class RestoreMemoryHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            protected readonly CommandPacketDirector _mtReadMemoryCommandDirector = new CommandPacketDirector(new MtInterruptReadMemoryCommandPacketBuilder());
            protected readonly CommandPacketDirector _mtWriteMemoryCommandDirector = new CommandPacketDirector(new MtInterruptWriteMemoryNoDummyCommandPacketBuilder());
            protected readonly CommandPacketDirector _mtWriteDummyDataCommandPacketDirector = new CommandPacketDirector(new WriteDummyDataPacketBuilder());

            public override uint GetApiId()
            {
                return 1033;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                uint addressLow = args.ReadUInt();
                uint addressHigh = args.ReadUInt();
                string fileName = args.ReadString();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                SingleResultQueue result = new SingleResultQueue();

                using (FileStream fileStrem = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    if (fileStrem.Length == 0)
                    {
                        // ファイルサイズが0のとき、エラー扱いにして終了する
                        return null;
                    }
                    // Inclusive range size, capped at the file length. Low 0x1000 and high 0x10FF
                    // give 256 bytes; a 100-byte file gives 100.
                    int length = (int)Math.Min((addressHigh - addressLow + 1), fileStrem.Length);
                    byte[] data = new byte[length];
                    fileStrem.Read(data, 0, length);

                    // リストアファイルのロード
                    this.RestoreMemory(interfaceController, sender, receivers, apiToken, (int)addressLow, length, data);

                    // CPUへのコマンド発行が終わったので、リードバックして検証
                    CommandPacket command = this._mtReadMemoryCommandDirector.Construct(new[] { sender, receivers, 0U, 1U });
                    // The final read's callback posts the completion entry with ParameterId 1033
                    // << 16, or 1035 << 16 in RestoreMemory2Handler.
                    command.InterruptResponseCallback += (ref ResponseData responseData) =>
                    {
                        ResponseData resultData = new ResponseData
                        {
                            Sender = (Node)256,
                            Receivers = (Node)receivers,
                            ParameterId = (this.GetApiId() << 16),
                            ApiToken = apiToken,
                            Data = 0,
                        };
                        result.Add(resultData);
                    };
                    interfaceController.RegisterCommand(command);
                }
                return result;
            }

            /// <summary>
            /// Same batching as WriteValidProgramData, except that every chunk is merged, so each
            /// batch covers consecutive bytes. A batch is closed once its BatchCommands count
            /// exceeds 900, and each batch ends with a dummy-data packet before registration.
            /// </summary>
            protected void RestoreMemory(IInterfaceController interfaceController, uint sender, uint receivers, uint apiToken, int startAddress, int dataSize, byte[] data)
            {
                CommandPacket command;
                int burstCommandMaxSize = 900;
                int i = 0;

                while (i < dataSize)
                {
                    command = this.CreateRestoreMemoryCommandPacket(sender, data, dataSize, startAddress, ref i);
                    for (int j = i; j < dataSize;)
                    {
                        CommandPacket addCommand = this.CreateRestoreMemoryCommandPacket(sender, data, dataSize, startAddress, ref j);
                        command = command.Merge(addCommand);
                        // i follows j after every merge, so after a break the next outer pass
                        // resumes exactly where this batch stopped.
                        i = j;

                        if (burstCommandMaxSize < command.BatchCommands.Length)
                        {
                            // 一度に送信できるコマンド数を超えるようなら、一旦転送してしまう
                            break;
                        }
                    }
                    CommandPacket noInterruptCommand = this._mtWriteDummyDataCommandPacketDirector.Construct(new[] { sender, receivers });
                    command = command.Merge(noInterruptCommand);

                    interfaceController.RegisterCommand(command);
                }
            }

            /// <summary>
            /// Same 4-byte/1-byte chunking as CreateLoadCommandPacket, writing to startAddress +
            /// index. For example, startAddress 0x1000 with 6 bytes produces a 4-byte write at
            /// 0x1000 and 1-byte writes at 0x1004 and 0x1005.
            /// </summary>
            private CommandPacket CreateRestoreMemoryCommandPacket(uint sender, byte[] programData, int dataSize, int baseAddress, ref int index)
            {
                CommandPacket command;
                if ((dataSize - index) < 4)
                {
                    command = this._mtWriteMemoryCommandDirector.Construct(new[] { sender, (uint)(baseAddress + index), programData[index], 1U });
                    index += 1;
                }
                else
                {
                    uint data = BitConverter.ToUInt32(programData, index);
                    command = this._mtWriteMemoryCommandDirector.Construct(new[] { sender, (uint)(baseAddress + index), data, 4U });
                    index += 4;
                }
                return command;
            }
        }

        /// <summary>
        /// API 1035 is RestoreMemoryHandler with the data taken from the argument stream instead of
        /// a file path.
        /// </summary>
        private class RestoreMemory2Handler : RestoreMemoryHandler
        {
            public override uint GetApiId()
            {
                return 1035;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                uint addressLow = args.ReadUInt();
                uint addressHigh = args.ReadUInt();
                uint fileLen = args.ReadUInt();
                byte[] fileData = args.ReadBytes((int)fileLen);
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                SingleResultQueue result = new SingleResultQueue();

                // Tests the received array's length; an empty payload returns null before any
                // packet is built.
                if (fileData.Length == 0)
                {
                    // ファイルサイズが0のとき、エラー扱いにして終了する
                    return null;
                }

                // Same capped inclusive-range size as API 1033, applied to the received bytes.
                int length = (int)Math.Min((addressHigh - addressLow + 1), fileData.Length);
                byte[] data = new byte[length];
                Array.Copy(fileData, 0, data, 0, length);

                // リストアファイルのロード
                this.RestoreMemory(interfaceController, sender, receivers, apiToken, (int)addressLow, length, data);

                // CPUへのコマンド発行が終わったので、リードバックして検証
                CommandPacket command = this._mtReadMemoryCommandDirector.Construct(new[] { sender, receivers, 0U, 1U });
                command.InterruptResponseCallback += (ref ResponseData responseData) =>
                {
                    ResponseData resultData = new ResponseData
                    {
                        Sender = (Node)256,
                        Receivers = (Node)receivers,
                        ParameterId = (this.GetApiId() << 16),
                        ApiToken = apiToken,
                        Data = 0,
                    };
                    result.Add(resultData);
                };
                interfaceController.RegisterCommand(command);

                return result;
            }
        }

        /// <summary>
        /// API 1024 compares a file with device memory starting at address 0. It issues one read
        /// per 4-byte word and single-byte reads for a tail of 1–3 bytes.
        /// </summary>
        private class VerifyProgramSramHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            private readonly CommandPacketDirector _mtReadMemoryCommandDirector = new CommandPacketDirector(new MtInterruptReadMemoryCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 1024;
            }

            /// <summary>
            /// Goes into the low 16 bits of the posted ParameterId (OK 0, NG 1), added to the API
            /// id in the upper 16 bits.
            /// </summary>
            private enum VerifyResult
            {
                OK = 0,
                NG = 1,
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                Node sender = args.ReadNode();
                Node receivers = args.ReadNode();
                string fileName = args.ReadString();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // ファイルを開く
                using (FileStream fileStrem = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    byte[] programData = new byte[fileStrem.Length];
                    fileStrem.Read(programData, 0, (int)fileStrem.Length);
                    // The stream is disposed once VerifyProgram returns. All reads are registered
                    // by then, and the callbacks use only the in-memory array.
                    return this.VerifyProgram(interfaceController, apiToken, sender, receivers, programData);
                }
            }

            /// <summary>
            /// Registers every read at once and returns the queue immediately; results arrive
            /// through callbacks. The first mismatch posts an NG entry and sets WriteClosed, which
            /// suppresses later mismatches and the final OK. An empty array returns null.
            /// </summary>
            protected SingleResultQueue VerifyProgram(IInterfaceController interfaceController, uint apiToken, Node sender, Node receivers, byte[] programData)
            {
                SingleResultQueue result = new SingleResultQueue();
                if (programData.Length == 0)
                {
                    // ファイルサイズが0のとき、エラー扱いにして終了する
                    return null;
                }

                // memory_validateアドレスから1つずつなめて読み出す
                uint size = (uint)programData.Length;
                // Example with a 10-byte array: word reads at 0 and 4, then single-byte reads at 8
                // and 9.
                for (uint registerNameCurrent = 0; registerNameCurrent < size; registerNameCurrent += 4)
                {
                    // アドレス_0x01000000_がまじっているので4バイトずつ読まないと気づかない
                    uint readSize = size - registerNameCurrent;
                    if (readSize < 4)
                    {
                        for (uint j = 0; j < readSize; j++)
                        {
                            // fileData is declared inside the loop, so each callback captures its
                            // own expected byte rather than a shared variable.
                            byte fileData = programData[registerNameCurrent + j];
                            CommandPacket command = this._mtReadMemoryCommandDirector.Construct(new[] { (uint)sender, (uint)receivers, registerNameCurrent + j, 1U });
                            command.InterruptResponseCallback += (ref ResponseData responseData) =>
                            {
                                // Keeps the low 16 bits of the reply's ParameterId; on a mismatch
                                // this value is reported as Data, with Data2 set to 1.
                                uint parameterId = responseData.ParameterId & 0xFFFF;
                                byte memoryData = (byte)responseData.Data;
                                // WriteClosed acts as a one-result latch: the first mismatching
                                // callback posts NG and sets it, and every later callback sees it
                                // set.
                                if (fileData != memoryData && result.WriteClosed == false)
                                {
                                    ResponseData resultData = new ResponseData
                                    {
                                        Sender = (Node)256,
                                        Receivers = receivers,
                                        ParameterId = (this.GetApiId() << 16) + (uint)VerifyResult.NG,
                                        ApiToken = apiToken,
                                        Data = (ulong)parameterId,
                                        Data2 = 1,
                                    };
                                    result.Add(resultData);
                                    result.WriteClosed = true;
                                }
                            };
                            interfaceController.RegisterCommand(command);
                        }
                    }
                    else
                    {
                        // Expected word in host byte order, compared with the device value
                        // truncated to 32 bits.
                        uint fileData = BitConverter.ToUInt32(programData, (int)registerNameCurrent);
                        CommandPacket command = this._mtReadMemoryCommandDirector.Construct(new[] { (uint)sender, (uint)receivers, registerNameCurrent, 4U });
                        command.InterruptResponseCallback += (ref ResponseData responseData) =>
                        {
                            uint parameterId = responseData.ParameterId & 0xFFFF;
                            uint memoryData = (uint)responseData.Data;
                            if (fileData != memoryData && result.WriteClosed == false)
                            {
                                ResponseData resultData = new ResponseData
                                {
                                    Sender = (Node)256,
                                    Receivers = receivers,
                                    ParameterId = (this.GetApiId() << 16) + (uint)VerifyResult.NG,
                                    ApiToken = apiToken,
                                    Data = (ulong)parameterId,
                                    Data2 = 1,
                                };
                                result.Add(resultData);
                                result.WriteClosed = true;
                            }
                        };
                        interfaceController.RegisterCommand(command);
                    }
                }

                // CPUへのコマンド発行が終わったので、リードバックして検証
                CommandPacket loadCommand = this._mtReadMemoryCommandDirector.Construct(new[] { (uint)sender, (uint)receivers, 0U, 1U });
                // Registered after all compare reads. Its callback posts OK, with ParameterId 1024
                // << 16 (or 1036 << 16 in the subclass), only while no mismatch has closed the
                // queue.
                loadCommand.InterruptResponseCallback += (ref ResponseData responseData) =>
                {
                    if (result.WriteClosed == false)
                    {
                        ResponseData resultData = new ResponseData
                        {
                            Sender = (Node)256,
                            Receivers = receivers,
                            ParameterId = (this.GetApiId() << 16) + (uint)VerifyResult.OK,
                            ApiToken = apiToken,
                            Data = 0,
                            Data2 = 0,
                        };
                        result.Add(resultData);
                    }
                };
                interfaceController.RegisterCommand(loadCommand);

                return result;
            }
        }

        /// <summary>
        /// API 1036 verifies bytes passed in the argument stream, so no file is opened; an empty
        /// payload makes VerifyProgram return null.
        /// </summary>
        private class VerifyProgramSram2Handler : VerifyProgramSramHandler
        {
            public override uint GetApiId()
            {
                return 1036;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                Node sender = args.ReadNode();
                Node receivers = args.ReadNode();
                uint programLength = args.ReadUInt();
                byte[] programData = args.ReadBytes((int)programLength);
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                return this.VerifyProgram(interfaceController, apiToken, sender, receivers, programData);
            }
        }

        /// <summary>
        /// API 1025 reads device memory from addressLow to addressHigh inclusive and writes it to a
        /// local file, in the order the read callbacks run.
        /// </summary>
        private class DumpMemoryHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            private readonly CommandPacketDirector _mtReadMemoryCommandDirector = new CommandPacketDirector(new MtInterruptReadMemoryCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 1025;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                uint addressLow = args.ReadUInt();
                uint addressHigh = args.ReadUInt();
                string fileName = args.ReadString();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                SingleResultQueue result = new SingleResultQueue();

                // Not in a using block: the stream must stay open after this method returns,
                // because the read callbacks write into it. FileMode.Create truncates an existing
                // file, and the final read's callback closes it.
                FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
                // Example with addressLow 0 and addressHigh 9: word reads at 0 and 4; at address 8
                // only 2 bytes remain, so there are 1-byte reads at 8 and 9.
                for (uint address = addressLow; address <= addressHigh; address += 4)
                {
                    uint remainSize = addressHigh - address + 1;
                    if (remainSize < 4)
                    {   // 読み出す残りサイズが4バイト未満だったら1バイトずつ読む
                        for (uint i = 0; i < remainSize; i++)
                        {
                            CommandPacket command = this._mtReadMemoryCommandDirector.Construct(new[] { sender, receivers, address + i, 1U });
                            command.InterruptResponseCallback += (ref ResponseData responseData) =>
                            {
                                byte data = (byte)(responseData.Data);
                                // CanWrite turns false once the stream is closed, so a callback
                                // arriving after the close drops its byte instead of throwing.
                                if (fileStream.CanWrite)
                                {
                                    fileStream.WriteByte(data);
                                }
                            };
                            interfaceController.RegisterCommand(command);
                        }
                    }
                    else
                    {   // 4バイト読んでファイルに書き込む
                        CommandPacket command = this._mtReadMemoryCommandDirector.Construct(new[] { sender, receivers, address, 4U });
                        command.InterruptResponseCallback += (ref ResponseData responseData) =>
                        {
                            // BitConverter.GetBytes writes the low 32 bits of Data in host byte
                            // order, matching how the loaders pack words from file bytes.
                            byte[] data = BitConverter.GetBytes((uint)responseData.Data);
                            if (fileStream.CanWrite)
                            {
                                fileStream.Write(data, 0, 4);
                            }
                        };
                        interfaceController.RegisterCommand(command);
                    }
                }
                // ファイルを閉じて終わり
                CommandPacket dummyCommand = this._mtReadMemoryCommandDirector.Construct(new[] { sender, receivers, 0U, 1U });
                // An extra one-byte read of address 0, registered after all dump reads; its
                // callback closes the file and posts the completion entry with ParameterId 1025 <<
                // 16.
                dummyCommand.InterruptResponseCallback += (ref ResponseData responseData) =>
                {
                    // ダンプ対象のアドレスを読んだ後に指定のファイルを閉じる
                    fileStream.Close();
                    fileStream.Dispose();

                    ResponseData resultData = new ResponseData
                    {
                        Sender = (Node)256,
                        Receivers = (Node)receivers,
                        ParameterId = (this.GetApiId() << 16),
                        ApiToken = apiToken,
                        Data = 0,
                    };
                    result.Add(resultData);
                };
                interfaceController.RegisterCommand(dummyCommand);
                return result;
            }
        }

        /// <summary>
        /// API 1026 sends one step-in packet built from sender and receivers and returns the
        /// controller's queue for it.
        /// </summary>
        private class StepInHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            protected readonly CommandPacketDirector _mtStepInCommandDirector = new CommandPacketDirector(new MtStepInCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 1026;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                CommandPacket command = _mtStepInCommandDirector.Construct(new[] { sender, receivers });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        /// <summary>
        /// API 2007 stores ten peak settings (channel, mode, hold start, hold end and hold value
        /// for peaks 0 and 1) in the static list and sends them with the builder chosen by
        /// IsNonBreak. Several later handlers derive from this class only to reuse its two
        /// directors.
        /// </summary>
        private class SetMainLoopReceivingStateHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            protected readonly CommandPacketDirector _setMainLoopReceivingStateNonBreakCommandDirector = new CommandPacketDirector(new SetMainLoopReceivingStateNonBreakCommandPacketBuilder());
            protected readonly CommandPacketDirector _setMainLoopReceivingStateBreakCommandDirector = new CommandPacketDirector(new SetMainLoopReceivingStateBreakCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 2007;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint peak0Channel = args.ReadUInt();
                uint peak0Mode = args.ReadUInt();
                uint peak0HoldStart = args.ReadUInt();
                uint peak0HoldEnd = args.ReadUInt();
                uint peak0HoldValue = args.ReadUInt();
                uint peak1Channel = args.ReadUInt();
                uint peak1Mode = args.ReadUInt();
                uint peak1HoldStart = args.ReadUInt();
                uint peak1HoldEnd = args.ReadUInt();
                uint peak1HoldValue = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // Replaces the stored arguments. The list is static on the outer class, so API
                // 2012 overwrites the same list, and the clock, ratio, access-mode and resume
                // handlers resend whatever was stored last.
                SetMainLoopReceivingStateCommand.Clear();
                SetMainLoopReceivingStateCommand.AddRange(new uint[]
                {
                    peak0Channel,
                    peak0Mode,
                    peak0HoldStart,
                    peak0HoldEnd,
                    peak0HoldValue,
                    peak1Channel,
                    peak1Mode,
                    peak1HoldStart,
                    peak1HoldEnd,
                    peak1HoldValue,
                });

                CommandPacket command;
                // IsNonBreak holds the mode last chosen by the memory-access-mode handlers. It
                // starts false, so the break builder is used until mode 0 is selected.
                if (IsNonBreak)
                {
                    command = _setMainLoopReceivingStateNonBreakCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                }
                else
                {
                    command = _setMainLoopReceivingStateBreakCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                }

                command.ApiToken = apiToken;

                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        /// <summary>
        /// API 2012 is the 8-channel form. Nineteen values are read and stored, so the list holds
        /// 19 entries instead of 10; the clock and resume handlers test Count &lt; 11 to choose the
        /// 8Ch builders.
        /// </summary>
        private class SetMainLoopReceivingState8ChHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            protected readonly CommandPacketDirector _setMainLoopReceivingStateNonBreak8ChCommandDirector = new CommandPacketDirector(new SetMainLoopReceivingStateNonBreak8ChCommandPacketBuilder());
            protected readonly CommandPacketDirector _setMainLoopReceivingStateBreak8ChCommandDirector = new CommandPacketDirector(new SetMainLoopReceivingStateBreak8ChCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 2012;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint peak0Channel = args.ReadUInt();
                uint peak0Mode = args.ReadUInt();
                uint peak0HoldStart = args.ReadUInt();
                uint peak0HoldEnd = args.ReadUInt();
                uint peak0HoldValue = args.ReadUInt();
                uint peak1Channel = args.ReadUInt();
                uint peak1Mode = args.ReadUInt();
                uint peak1HoldStart = args.ReadUInt();
                uint peak1HoldEnd = args.ReadUInt();
                uint peak1HoldValue = args.ReadUInt();
                uint peak2Channel = args.ReadUInt();
                uint peak2Mode = args.ReadUInt();
                uint peak2HoldStart = args.ReadUInt();
                uint peak2HoldEnd = args.ReadUInt();
                uint peak2HoldValue = args.ReadUInt();
                uint peak3Channel = args.ReadUInt();
                uint peak3Mode = args.ReadUInt();
                uint peak3HoldStart = args.ReadUInt();
                uint peak3HoldEnd = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // Overwrites any 10-entry list stored by API 2007, so later resends switch to the
                // 19-entry form.
                SetMainLoopReceivingStateCommand.Clear();
                SetMainLoopReceivingStateCommand.AddRange(new uint[]
                {
                    peak0Channel,
                    peak0Mode,
                    peak0HoldStart,
                    peak0HoldEnd,
                    peak0HoldValue,
                    peak1Channel,
                    peak1Mode,
                    peak1HoldStart,
                    peak1HoldEnd,
                    peak1HoldValue,
                    peak2Channel,
                    peak2Mode,
                    peak2HoldStart,
                    peak2HoldEnd,
                    peak2HoldValue,
                    peak3Channel,
                    peak3Mode,
                    peak3HoldStart,
                    peak3HoldEnd,
                });

                CommandPacket command;
                if (IsNonBreak)
                {
                    command = _setMainLoopReceivingStateNonBreak8ChCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                }
                else
                {
                    command = _setMainLoopReceivingStateBreak8ChCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                }

                command.ApiToken = apiToken;

                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        private class SetMemoryAccessModeHandler : SetMainLoopReceivingStateHandler
        {
            public override uint GetApiId()
            {
                return 2009;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint memoryAccessStage = args.ReadUInt();
                uint memoryAccessMode = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // Mode 0 selects non-break and resends the stored settings if there are any; with
                // none stored it only sets the flag and returns null. Mode 1 selects break and
                // always sends, even with an empty list. Any other mode returns null and changes
                // nothing.
                if (memoryAccessMode == 0)
                {   // =アクセス停止モード
                    IsNonBreak = true;
                    if (0 < SetMainLoopReceivingStateCommand.Count)
                    {   // コマンドがセットしてあるとき
                        CommandPacket nonBreakCommand = _setMainLoopReceivingStateNonBreakCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                        nonBreakCommand.ApiToken = apiToken;
                        return interfaceController.RegisterCommandAndGetResultQueue(nonBreakCommand);
                    }
                }
                else if (memoryAccessMode == 1)
                {   // =アクセス許可モード
                    IsNonBreak = false;
                    // Built from the list as it stands; when nothing is stored, the array passed
                    // to Construct is empty.
                    CommandPacket breakCommand = _setMainLoopReceivingStateBreakCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                    breakCommand.ApiToken = apiToken;
                    return interfaceController.RegisterCommandAndGetResultQueue(breakCommand);
                }
                return null;    // memoryAccessModeが0でも1でもないとき
            }
        }

        private class SetMemoryAccessMode8ChHandler : SetMainLoopReceivingState8ChHandler
        {
            public override uint GetApiId()
            {
                return 2013;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint memoryAccessStage = args.ReadUInt();
                uint memoryAccessMode = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // Same rules as API 2009, but always through the 8Ch builders, whatever the length
                // of the stored list.
                if (memoryAccessMode == 0)
                {   // =アクセス停止モード
                    IsNonBreak = true;
                    if (0 < SetMainLoopReceivingStateCommand.Count)
                    {   // コマンドがセットしてあるとき
                        CommandPacket nonBreakCommand = _setMainLoopReceivingStateNonBreak8ChCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                        nonBreakCommand.ApiToken = apiToken;
                        return interfaceController.RegisterCommandAndGetResultQueue(nonBreakCommand);
                    }
                }
                else if (memoryAccessMode == 1)
                {   // =アクセス許可モード
                    IsNonBreak = false;
                    CommandPacket breakCommand = _setMainLoopReceivingStateBreak8ChCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                    breakCommand.ApiToken = apiToken;
                    return interfaceController.RegisterCommandAndGetResultQueue(breakCommand);
                }
                return null;    // memoryAccessModeが0でも1でもないとき
            }
        }

        private class GetDivisionRatioHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            protected readonly CommandPacketDirector _getDivisionRatioCommandDirector = new CommandPacketDirector(new GetDivisionRatioCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 2010;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // Three values {sender, receivers, 2010}. The raw ratio comes back through the
                // controller's result queue, unlike API 1031, which converts it to Hz first.
                CommandPacket command = _getDivisionRatioCommandDirector.Construct(new[] { sender, receivers, GetApiId() });
                command.ApiToken = apiToken;
                return interfaceController.RegisterCommandAndGetResultQueue(command);
            }
        }

        /// <summary>
        /// API 2011 resets the FPGA main loop, sets the division ratio, then resends the stored
        /// receiving state if any. It inherits the two receiving-state directors from the 2007
        /// handler.
        /// </summary>
        private class SetDivisionRatioHandler : SetMainLoopReceivingStateHandler
        {
            private readonly CommandPacketDirector _resetFpgaMainLoopCommandDirector = new CommandPacketDirector(new ResetFpgaMainLoopCommandPacketBuilder());
            protected readonly CommandPacketDirector _setDivisionRatioCommandDirector = new CommandPacketDirector(new SetDivisionRatioCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 2011;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint divisionRatio = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                CommandPacket resetCommand = this._resetFpgaMainLoopCommandDirector.Construct(Array.Empty<uint>());
                // Both packets are built up front; which ones are registered, and whose queue is
                // returned, depends on whether a receiving state is stored.
                CommandPacket setCommand = this._setDivisionRatioCommandDirector.Construct(new[] { 32U, divisionRatio, 1U });

                if (SetMainLoopReceivingStateCommand.Count != 0)
                {
                    // SetMainLoopReceivingStateCommandのセット情報があるとき、再送信する
                    CommandPacket setReceivingStateCommand;
                    if (IsNonBreak)
                    {
                        setReceivingStateCommand = _setMainLoopReceivingStateNonBreakCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                    }
                    else
                    {
                        setReceivingStateCommand =
                            _setMainLoopReceivingStateBreakCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                    }

                    // The order matters: reset, a 1 ms pause, clearing the stream cache, then the
                    // ratio write. This way, stream results cached before the reset are discarded
                    // before the new settings go out.
                    interfaceController.RegisterCommand(resetCommand);

                    // リセットが落ち着くまで間を入ける
                    Thread.Sleep(1/*ms*/);

                    // ストリームのキャッシュ消費
                    interfaceController.ClearStreamResultQueue();

                    interfaceController.RegisterCommand(setCommand);

                    setReceivingStateCommand.ApiToken = apiToken;
                    // The queue returned belongs to the resend, tagged with 2011 << 16 in
                    // AdditionalUserData; in this branch the ratio write is registered without a
                    // token.
                    setReceivingStateCommand.AdditionalUserData = (this.GetApiId() << 16);
                    return interfaceController.RegisterCommandAndGetResultQueue(setReceivingStateCommand);
                }
                else
                {
                    interfaceController.RegisterCommand(resetCommand);

                    // リセットが落ち着くまで間を入ける
                    Thread.Sleep(1/*ms*/);

                    // ストリームのキャッシュ消費
                    interfaceController.ClearStreamResultQueue();

                    // With nothing stored, the ratio write itself carries the apiToken, and its
                    // queue is returned.
                    setCommand.ApiToken = apiToken;
                    return interfaceController.RegisterCommandAndGetResultQueue(setCommand);
                }
            }
        }

        /// <summary>
        /// API 2014 runs the same reset, pause, clear and set sequence as 2011, but resends through
        /// the 8Ch builders.
        /// </summary>
        private class SetDivisionRatio8ChHandler : SetMainLoopReceivingState8ChHandler
        {
            private readonly CommandPacketDirector _resetFpgaMainLoopCommandDirector = new CommandPacketDirector(new ResetFpgaMainLoopCommandPacketBuilder());
            protected readonly CommandPacketDirector _setDivisionRatioCommandDirector = new CommandPacketDirector(new SetDivisionRatioCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 2014;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint divisionRatio = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                CommandPacket resetCommand = this._resetFpgaMainLoopCommandDirector.Construct(Array.Empty<uint>());
                CommandPacket setCommand = this._setDivisionRatioCommandDirector.Construct(new[] { 32U, divisionRatio, 1U });

                if (SetMainLoopReceivingStateCommand.Count != 0)
                {
                    // SetMainLoopReceivingStateCommandのセット情報があるとき、再送信する
                    CommandPacket setReceivingStateCommand;
                    if (IsNonBreak)
                    {
                        setReceivingStateCommand = _setMainLoopReceivingStateNonBreak8ChCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                    }
                    else
                    {
                        setReceivingStateCommand = _setMainLoopReceivingStateBreak8ChCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                    }

                    interfaceController.RegisterCommand(resetCommand);

                    // リセットが落ち着くまで間を入ける
                    Thread.Sleep(1/*ms*/);

                    // ストリームのキャッシュ消費
                    interfaceController.ClearStreamResultQueue();

                    interfaceController.RegisterCommand(setCommand);

                    setReceivingStateCommand.ApiToken = apiToken;
                    return interfaceController.RegisterCommandAndGetResultQueue(setReceivingStateCommand);
                }
                else
                {
                    interfaceController.RegisterCommand(resetCommand);

                    // リセットが落ち着くまで間を入ける
                    Thread.Sleep(1/*ms*/);

                    // ストリームのキャッシュ消費
                    interfaceController.ClearStreamResultQueue();

                    setCommand.ApiToken = apiToken;
                    return interfaceController.RegisterCommandAndGetResultQueue(setCommand);
                }
            }
        }

        private class GetDebugIfClockHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            protected readonly CommandPacketDirector _getDivisionRatioCommandDirector = new CommandPacketDirector(new GetDivisionRatioCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 1031;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                SingleResultQueue result = new SingleResultQueue();

                // Uses the same three-value read as API 2010, but the caller gets this handler's
                // own queue instead of the controller's.
                CommandPacket command = _getDivisionRatioCommandDirector.Construct(new[] { sender, receivers, GetApiId() });
                command.ApiToken = apiToken;
                // The callback converts the raw ratio to Hz before posting; for example, ratio 24
                // becomes 25,000,000 / 25 = 1,000,000 Hz.
                command.InterruptResponseCallback += (ref ResponseData responseData) =>
                {
                    ResponseData resultData = new ResponseData
                    {
                        Sender = (Node)256,
                        Receivers = (Node)receivers,
                        ParameterId = (this.GetApiId() << 16),
                        ApiToken = apiToken,
                        Data = DivisionRatioToDebugInterfaceClockSpeed((uint)responseData.Data),
                    };
                    result.Add(resultData);
                };
                interfaceController.RegisterCommand(command);

                return result;
            }
        }

        /// <summary>
        /// API 1032 takes a clock in Hz, converts it to a division ratio and runs the same reset,
        /// clear, set and resend sequence as API 2011. It picks 4-peak or 8Ch builders from the
        /// stored list length.
        /// </summary>
        private class SetDebugIfClockHandler : MtProxySingleApiHandlerForRapidScopeIfBase
        {
            private readonly CommandPacketDirector _resetFpgaMainLoopCommandDirector = new CommandPacketDirector(new ResetFpgaMainLoopCommandPacketBuilder());
            protected readonly CommandPacketDirector _setDivisionRatioCommandDirector = new CommandPacketDirector(new SetDivisionRatioCommandPacketBuilder());
            protected readonly CommandPacketDirector _setMainLoopReceivingStateNonBreakCommandDirector = new CommandPacketDirector(new SetMainLoopReceivingStateNonBreakCommandPacketBuilder());
            protected readonly CommandPacketDirector _setMainLoopReceivingStateBreakCommandDirector = new CommandPacketDirector(new SetMainLoopReceivingStateBreakCommandPacketBuilder());
            protected readonly CommandPacketDirector _setMainLoopReceivingStateNonBreak8ChCommandDirector = new CommandPacketDirector(new SetMainLoopReceivingStateNonBreak8ChCommandPacketBuilder());
            protected readonly CommandPacketDirector _setMainLoopReceivingStateBreak8ChCommandDirector = new CommandPacketDirector(new SetMainLoopReceivingStateBreak8ChCommandPacketBuilder());

            public override uint GetApiId()
            {
                return 1032;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                uint sender = args.ReadUInt();
                uint receivers = args.ReadUInt();
                uint clockHz = args.ReadUInt();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                // Raises 0 Hz to 1 Hz so the conversion never divides by zero; 1 Hz gives ratio
                // 24,999,999.
                clockHz = Math.Max(1, clockHz);

                uint divisionRatio = DebugInterfaceClockSpeedToDivisionRatio(clockHz);

                CommandPacket resetCommand = this._resetFpgaMainLoopCommandDirector.Construct(Array.Empty<uint>());
                CommandPacket setCommand = this._setDivisionRatioCommandDirector.Construct(new[] { 32U, divisionRatio, 1U });

                if (SetMainLoopReceivingStateCommand.Count != 0)
                {
                    // SetMainLoopReceivingStateCommandのセット情報があるとき、再送信する
                    CommandPacket setReceivingStateCommand;
                    // The 10-entry list from API 2007 takes the 4-peak builders; the 19-entry list
                    // from API 2012 takes the 8Ch ones.
                    if (SetMainLoopReceivingStateCommand.Count < 11)
                    {
                        if (IsNonBreak)
                        {
                            setReceivingStateCommand = _setMainLoopReceivingStateNonBreakCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                        }
                        else
                        {
                            setReceivingStateCommand = _setMainLoopReceivingStateBreakCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                        }
                    }
                    else
                    {
                        if (IsNonBreak)
                        {
                            setReceivingStateCommand = _setMainLoopReceivingStateNonBreak8ChCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                        }
                        else
                        {
                            setReceivingStateCommand = _setMainLoopReceivingStateBreak8ChCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                        }
                    }

                    interfaceController.RegisterCommand(resetCommand);

                    // リセットが落ち着くまで間を入ける
                    Thread.Sleep(1/*ms*/);

                    // ストリームのキャッシュ消費
                    interfaceController.ClearStreamResultQueue();

                    interfaceController.RegisterCommand(setCommand);

                    // Unlike API 2011, this handler also sets Receivers on the returned packet
                    // from the caller's argument, in both branches.
                    setReceivingStateCommand.Receivers = (Node)receivers;
                    setReceivingStateCommand.ApiToken = apiToken;
                    setReceivingStateCommand.AdditionalUserData = (this.GetApiId() << 16);
                    return interfaceController.RegisterCommandAndGetResultQueue(setReceivingStateCommand);
                }
                else
                {
                    interfaceController.RegisterCommand(resetCommand);

                    // リセットが落ち着くまで間を入ける
                    Thread.Sleep(1/*ms*/);

                    // ストリームのキャッシュ消費
                    interfaceController.ClearStreamResultQueue();

                    setCommand.ApiToken = apiToken;
                    setCommand.Receivers = (Node)receivers;
                    setCommand.AdditionalUserData = (this.GetApiId() << 16);
                    return interfaceController.RegisterCommandAndGetResultQueue(setCommand);
                }
            }
        }

        /// <summary>
        /// API 2015 resets the FPGA main loop and signals completion through a dummy write's
        /// callback. The stored receiving state and mode are left untouched, so API 2016 can send
        /// them again.
        /// </summary>
        private class SuspendRapidScopeHandler : SetMainLoopReceivingState8ChHandler
        {
            private readonly CommandPacketDirector _resetFpgaMainLoopCommandDirector = new CommandPacketDirector(new ResetFpgaMainLoopCommandPacketBuilder());
            private readonly CommandPacketDirector _writeDummyDataCommandDirector = new CommandPacketDirector(new WriteDummyDataPacketBuilder());

            public override uint GetApiId()
            {
                return 2015;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                Node sender = args.ReadNode();
                Node receivers = args.ReadNode();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                CommandPacket resetCommand = this._resetFpgaMainLoopCommandDirector.Construct(Array.Empty<uint>());
                interfaceController.RegisterCommand(resetCommand);

                // Sender and receivers are converted from Node to uint for the dummy write; its
                // callback answers with sender 256 and the caller's receivers.
                CommandPacket dummyCommand = this._writeDummyDataCommandDirector.Construct(new[] { (uint)sender, (uint)receivers });
                SingleResultQueue result = new SingleResultQueue();
                dummyCommand.InterruptResponseCallback += (ref ResponseData responseData) =>
                {
                    ResponseData resultData = new ResponseData
                    {
                        Sender = (Node)256,
                        Receivers = receivers,
                        ParameterId = (this.GetApiId() << 16),
                        ApiToken = apiToken,
                    };
                    result.Add(resultData);
                };
                interfaceController.RegisterCommand(dummyCommand);
                return result;
            }
        }

        /// <summary>
        /// API 2016 resends the stored receiving state as a multicast to the given receivers. It
        /// derives from SetDebugIfClockHandler only to reuse its directors; no clock or ratio is
        /// written.
        /// </summary>
        private class ResumeRapidScopeHandler : SetDebugIfClockHandler
        {
            public override uint GetApiId()
            {
                return 2016;
            }

            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // ArgStreamからの取り出し順は上から
                Node sender = args.ReadNode();
                Node receivers = args.ReadNode();
                // 引数がすべて取り出し終わったらReadFinishedを呼んで閉じる
                args.ReadFinished();

                if (SetMainLoopReceivingStateCommand.Count != 0)
                {
                    //ここにきた時点でFPGAを一旦リセットしている。
                    //CPUレジスタのセットも終わってるので、リセットするのはFPGAステート、パルスカウンタ、設定保持レジスタだけになってる。
                    CommandPacket setReceivingStateCommand;
                    // The same list-length test as API 1032 selects 4-peak or 8Ch builders.
                    if (SetMainLoopReceivingStateCommand.Count < 11)
                    {
                        if (IsNonBreak)
                        {
                            setReceivingStateCommand = _setMainLoopReceivingStateNonBreakCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                        }
                        else
                        {
                            setReceivingStateCommand = _setMainLoopReceivingStateBreakCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                        }
                    }
                    else
                    {
                        if (IsNonBreak)
                        {
                            setReceivingStateCommand = _setMainLoopReceivingStateNonBreak8ChCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                        }
                        else
                        {
                            setReceivingStateCommand = _setMainLoopReceivingStateBreak8ChCommandDirector.Construct(SetMainLoopReceivingStateCommand.ToArray());
                        }
                    }

                    // Clears the stream cache before sending. The |= adds the Multicast flag and
                    // keeps the CommandType bits the builder already set.
                    interfaceController.ClearStreamResultQueue();
                    setReceivingStateCommand.CommandType |= CommandType.Multicast;
                    setReceivingStateCommand.Receivers = receivers;
                    setReceivingStateCommand.ApiToken = apiToken;
                    setReceivingStateCommand.AdditionalUserData = (this.GetApiId() << 16);
                    // Registered without waiting for an answer. The queue below is filled at once
                    // with a success entry that carries the caller's sender (not 256), regardless
                    // of the device's reply.
                    interfaceController.RegisterCommand(setReceivingStateCommand);


                    SingleResultQueue result = new SingleResultQueue();
                    ResponseData resultData = new ResponseData
                    {
                        Sender = sender,
                        Receivers = receivers,
                        ParameterId = (this.GetApiId() << 16),
                        ApiToken = apiToken,
                    };
                    result.Add(resultData);
                    // With no stored receiving state, the method returns null and registers
                    // nothing.
                    return result;
                }
                else
                {
                    //ここにきた時点でFPGAを一旦リセットしている。
                    return null;
                }
            }
        }
        #endregion  //SingleApi handlers

        /*
        * APIs that handles only the stream command and returns streamed result
        */
        #region StreamApi handlers
        private class ReceiveStreamDataHandler : MtProxyStreamApiHandlerForRapidScopeIfBase
        {
            public override uint GetApiId()
            {
                return 0;
            }

            /// <summary>
            /// Clears cached stream results first, so the caller starts from an empty cache, then
            /// returns the controller's own stream queue. This is the same queue the clock, ratio
            /// and resume handlers clear.
            /// </summary>
            public override StreamResultQueue HandleStreamApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                Logger.InfoFormat("Streaming access API called. API ID:{0}", this.GetApiId());

                // 必要に応じてキャッシュをクリアしておく
                interfaceController.ClearStreamResultQueue();

                // Streamの結果を渡す
                return interfaceController.GetStreamResultQueue();
            }
        }

        private class ReceiveErrorReportHandler : MtProxyStreamApiHandlerForRapidScopeIfBase
        {
            public override uint GetApiId()
            {
                return 1;
            }

            public override StreamResultQueue HandleStreamApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                Logger.InfoFormat("Streaming access API called. API ID:{0}", this.GetApiId());
                // Each call gets a new error-report queue from ErrorReporter instead of a shared
                // one.
                return ErrorReporter.CreateNewErrorReportQueue();
            }
        }
        #endregion  //StreamApi handlers

        /// <summary>
        /// Debug interfaceで利用するクロック[Hz]から、FPGA用の分周比へ変換する
        /// </summary>
        /// <param name="debugIfClockSpeed"> Debug interfaceのクロック、単位は[Hz]</param>
        /// <returns> FPGA用の分周比。 </returns>
        public static uint DebugInterfaceClockSpeedToDivisionRatio(uint debugIfClockSpeed)
        {
            // Ratio = round(25,000,000 / Hz − 1). Examples: 1 MHz gives 24; 3 MHz gives 7.33,
            // rounded to 7; 10 MHz gives 1.5, which Math.Round's default round-to-even turns into
            // 2.
            return (uint)Math.Round(25000000.0 / debugIfClockSpeed - 1);
        }
        /// <summary>
        /// デバイス内部クロックの分周比から、Debug interfaceで利用するクロック[Hz]へ変換する。
        /// </summary>
        /// <param name="divisionRatio">デバイス内部クロックの分周比</param>
        /// <returns> Debug interfaceのクロック[Hz]。  </returns>
        public static uint DivisionRatioToDebugInterfaceClockSpeed(uint divisionRatio)
        {
            // Inverse conversion with integer truncation. Ratio 7 gives 3,125,000 Hz and ratio 2
            // gives 8,333,333 Hz, so a set followed by a get can return a different clock than the
            // one requested.
            uint debugIfClockSpeed = (uint)(25000000.0 / (divisionRatio + 1));
            return debugIfClockSpeed;
        }

        /// <summary>
        /// Last receiving-state arguments from API 2007 (10 entries) or API 2012 (19 entries);
        /// empty until one of them runs. Its length decides which builders the clock and resume
        /// handlers use, and an empty list means nothing is resent.
        /// </summary>
        protected static List<uint> SetMainLoopReceivingStateCommand = new List<uint>();
        /// <summary>
        /// True after memory-access mode 0 and false after mode 1; it starts false, so the break
        /// builders are chosen first.
        /// </summary>
        protected static bool IsNonBreak = false;
        /// <summary>
        /// CPUブレーク機能の有効/無効情報保存クラスプロパティ
        /// </summary>
        public static bool HbpEnable { get; set; } = false;
        /// <summary>
        /// CPUブレーク機能アドレス情報保存クラスプロパティ
        /// </summary>
        public static uint HbpAddress { get; set; } = 0;
    }
}
