/*
 * Turns USB debug interface API requests into calls on UsbDebugInterface. Each private nested
 * handler reads its arguments from an IArgStream in a fixed order, calls ReadFinished, and then
 * works on the target: memory, registers, control, clock or board information. It returns a
 * SingleResultQueue holding one ResponseData. Every reply except the notification relay comes from
 * Node.INSTRUMENT_CONTROLLER and carries the request's apiToken. Its ParameterId holds GetApiId()
 * shifted by EncodeDefine.ParameterIdApiIdShiftBit, sometimes ORed with an address or result code.
 * Load, restore and verify handlers share chunked write and compare helpers by inheritance, taking
 * data from a file path or from request bytes. One stream handler returns error-report queues.
 */
using System ;
using System.Collections.Concurrent ;
using System.Linq ;
using System.IO ;

using Branoria.Util ;
using Branoria.RapidScope.Plugin ;
using Branoria.RapidScope.FpgaCom ;
using Branoria.MtProxy.Common ;
using Branoria.MtProxy.Error ;

namespace Branoria.MtProxy.Api
{
    /// <summary>
    /// Holds no state of its own and only groups the private handler classes. Each of them pairs
    /// one API ID, returned by GetApiId, with the argument parsing and device calls in its
    /// HandleSingleApi or HandleStreamApi.
    /// </summary>
    public class BuiltinApiHandlerForUsbDebugIf
    {
        #region
        public BuiltinApiHandlerForUsbDebugIf()
        {
        }
        #endregion

        /// <summary>
        /// API to notify other node.
        /// </summary>
        private class NotifyToOtherNodeHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Relays a notification without touching the device. The four arguments are read in
            /// the order sender, receivers, parameter ID, value, and copied unchanged into a single
            /// reply. So the reply's Sender is the caller-supplied node rather than the instrument
            /// controller, and no ApiToken is set on it.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                Node sender = args.ReadNode();
                Node receivers = args.ReadNode();
                uint parameterId = args.ReadUInt();
                uint uintData = args.ReadUInt();
                // Each HandleSingleApi here calls ReadFinished right after its last read. The
                // reads above it must keep the order and count the caller writes them in, or later
                // fields are decoded from the wrong bytes.
                args.ReadFinished();

                SingleResultQueue resultQueue = new SingleResultQueue();

                ResponseData responseData = new ResponseData {Sender = sender, Receivers = receivers, ParameterId = parameterId, Data = uintData };
                resultQueue.Add(responseData);

                return resultQueue;
            }

            public override uint GetApiId()
            {
                // Unlike every other single handler here, the ID comes from
                // DebugInterfaceInternalApiId rather than UsbDebugIfApiId.
                return ((uint)DebugInterfaceInternalApiId.Notification);
            }
        }

        /// <summary>
        /// API to read parameter information.
        /// </summary>
        private class ReadParameterHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Reads size bytes of target memory at address and returns them packed little-endian
            /// into two 64-bit fields. This happens only when parameterId equals the NUM_16
            /// parameter type. For any other value it returns null, so no reply is queued and the
            /// device is never read.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                byte[]      Reader
                Node        Subscriber
                uint        parameterId
                uint        address
                uint        size
                */

                Node reader = args.ReadNode();
                // The subscriber read here becomes the Receivers of the reply; the node before it
                // is taken off the stream first.
                Node subscriber = args.ReadNode();
                uint parameterId = args.ReadUInt();
                uint address = args.ReadUInt();
                uint size = args.ReadUInt();
                args.ReadFinished();

                //Check about data type.
                if ((uint)ParameterTypeForMtProxyWithUsbDebugIf.NUM_16 == parameterId)
                {
                    // The buffer is sized from the caller's size, and that same size is passed to
                    // ReadMemory and drives the unpacking loops below.
                    byte[] buffer = new byte[size];

                    //Read data from the MATISSE.
                    UsbDebugInterface.ReadMemory(buffer, address, size);

                    // Both accumulators start at zero. So when size is 8 or less, the unused high
                    // bytes of Data and the whole of Data2 stay zero in the reply.
                    ulong uint64Data = 0, uint128Data = 0;

                    //ulong data.
                    if (size <= 8)
                    {
                        // Walks the buffer from its last byte down to the first, shifting the
                        // accumulator left one byte each pass, so buffer[0] ends in the lowest
                        // byte. Example: size 2 with buffer {0x34, 0x12} gives 0x12 after the
                        // first pass and 0x1234 after the second.
                        for(int i = (int)size; 0 < i; i-- )
                        {
                            uint64Data <<= 8;
                            uint64Data += buffer[i - 1];
                        }
                    }
   
                    //ulong & ulong data.
                    else
                    {
                        // For reads longer than 8 bytes, bytes 0 to 7 always fill Data the same
                        // little-endian way, independent of size.
                        for (int i = 8; 0 < i; i-- )
                        {
                            uint64Data <<= 8;
                            uint64Data += buffer[i - 1];
                        }
                      
                        // Counts down from size to 9, so only the bytes past the first eight feed
                        // Data2. With size 12 the indexes used are 11, 10, 9 and 8, leaving
                        // buffer[8] in the lowest byte of Data2.
                        for (int i = (int)size; 8 < i; i--)
                        {
                            uint128Data <<= 8;
                            uint128Data += buffer[i - 1];
                        }
                    }

                    // Because << binds tighter than |, the read address is ORed into the shifted
                    // API ID. The requester can then tell which location the value came from.
                    SingleResultQueue resultQueue = new SingleResultQueue();

                    //Add ticket response.
                    resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        Receivers = subscriber,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit | address,
                        Data = uint64Data,
                        Data2 = uint128Data,
                        ApiToken = apiToken
                    });

                    return resultQueue;
                }

                // Reached for every parameterId other than NUM_16; ReadMemory is never called on
                // this path.
                return null;

            }

            public override uint GetApiId()
            {
                // The value returned here is also the high part of every ParameterId this handler
                // sends, since each reply shifts GetApiId() by ParameterIdApiIdShiftBit.
                return ((uint)UsbDebugIfApiId.ReadParameter);
            }
        }

        /// <summary>
        /// API to write parameter information.
        /// </summary>
        private class WriteParameterHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Writes the low bytes of a 32-bit value into target memory, least significant byte
            /// first, and acknowledges with a reply that has no Receivers set. Example: intData
            /// 0x12345678 with size 2 stores {0x78, 0x56} at address and address+1.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                uint        parameterId
                uint        address
                uint        data
                uint        size
                */

                args.ReadNode();
                // parameterId is read to keep the following fields aligned. The write below
                // depends only on address, value and size.
                uint parameterId = args.ReadUInt();
                uint address = args.ReadUInt();
                uint intData = args.ReadUInt();
                uint size = args.ReadUInt();
                args.ReadFinished();

                byte[] buffer = new byte[size];

                //Convert data from its memory layout. (little endian)
                for (int i = 0; i < (int)size; i++)
                {
                    // Byte i takes bits 8*i through 8*i+7 of intData, laying the value out
                    // little-endian in the buffer.
                    buffer[i] = (byte)((intData >> (i * 8)) & 0xFF);
                }
                // The write goes out only after the whole buffer is filled, as one call covering
                // size bytes from address.
                UsbDebugInterface.WriteMemory(buffer, address, size);

                // Write-style acknowledgements carry only the shifted API ID and the token, with
                // no Data and no Receivers.
                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        ApiToken = apiToken
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.WriteParameter);
            }
        }

        /// <summary>
        /// API to reset the debug interface.
        /// </summary>
        private class ResetInterfaceHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Resets the debug interface through UsbDebugInterface.Reset with the flag pair
            /// (false, true) and acknowledges. The single node argument is read and discarded
            /// before ReadFinished.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                byte[]      Subscriber
                */

                args.ReadNode();
                args.ReadFinished();

                //Reset usb debug interface.
                UsbDebugInterface.Reset(false, true);

                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        ApiToken = apiToken
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.Reset);
            }
        }

        /// <summary>
        /// API to read the ID code of the target MCU.
        /// </summary>
        private class ReadMatisseIdHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Fetches the target's ID code through ReadTargetId, passing true as its second
            /// argument, and returns it in Data to the subscriber. The first node read is
            /// discarded.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                byte[]      Publisher
                byte[]      Subscriber
                */

                args.ReadNode();
                Node subscriber = args.ReadNode();
                args.ReadFinished();

                //Read ID code of target MCU.
                uint idCode;
                UsbDebugInterface.ReadTargetId(out idCode, true);

                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        Receivers = subscriber,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        Data = idCode,
                        ApiToken = apiToken
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.ReadMatisseId);
            }
        }

        /// <summary>
        /// API to read the status of the target MCU.
        /// </summary>
        private class ReadCpuStatusHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Same shape as the ID read: the status word from ReadTargetStatus, called with true,
            /// goes to the subscriber in Data.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                byte[]      Publisher
                byte[]      Subscriber
                */

                args.ReadNode();
                Node subscriber = args.ReadNode();
                args.ReadFinished();

                //Read status of target MCU.
                uint status;
                UsbDebugInterface.ReadTargetStatus(out status, true);

                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        Receivers = subscriber,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        Data = status,
                        ApiToken = apiToken
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.ReadCpuStatus);
            }
        }

        /// <summary>
        /// API to write control command.
        /// </summary>
        private class WriteControlHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Passes a caller-supplied 32-bit command straight to WriteControlCommand. No range
            /// check happens in this method, and the acknowledgement has no Receivers.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                uint        command
                */

                args.ReadNode();
                uint command = args.ReadUInt();
                args.ReadFinished();

                UsbDebugInterface.WriteControlCommand(command);
 
                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        ApiToken = apiToken
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.WriteControl);
            }
        }

        /// <summary>
        /// API to read debug register.
        /// </summary>
        private class ReadDebugRegisterHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Reads one debug register. Like the parameter read, it ORs the register address into
            /// ParameterId so the reply identifies which register its Data came from.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                byte[]      Publisher
                byte[]      Subscriber
                uint        registerAddress
                */

                args.ReadNode();
                Node subscriber = args.ReadNode();
                uint registerAddress = args.ReadUInt();
                args.ReadFinished();

                //Read debug register.
                uint registerData;
                UsbDebugInterface.ReadDebugRegister(registerAddress, out registerData);

                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        Receivers = subscriber,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit | registerAddress,
                        Data = registerData,
                        ApiToken = apiToken
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.ReadDebugRegister);
            }
        }

        /// <summary>
        /// API to write debug register.
        /// </summary>
        private class WriteDebugRegisterHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Writes one 32-bit value to the given debug register and acknowledges without data;
            /// the register address is not echoed in ParameterId.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                byte[]      Publisher
                uint        registerAddress
                uint        data
                */

                args.ReadNode();
                uint registerAddress = args.ReadUInt();
                uint registerData = args.ReadUInt();
                args.ReadFinished();

                UsbDebugInterface.WriteDebugRegister(registerAddress, registerData);

                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        ApiToken = apiToken
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.WriteDebugRegister);
            }
        }

        /// <summary>
        /// API to read HBP Enable.
        /// </summary>
        private class ReadHbpEnableHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Reads the debug register selected by MtDebugRegisterCommand.HoldBackPulseEnable and
            /// returns its raw value. It neither reads nor updates the cached
            /// UsbDebugInterface.HbpEnable.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                Node        Subscriber
                */

                args.ReadNode();
                Node subscriber = args.ReadNode();
                args.ReadFinished();

                uint registerData;
                UsbDebugInterface.ReadDebugRegister(
                    Convert.ToUInt32(MtDebugRegisterCommand.HoldBackPulseEnable),
                    out registerData);

                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        Receivers = subscriber,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        Data = registerData,
                        ApiToken = apiToken
                });

                return resultQueue;

            }

            public override uint GetApiId()
            {
                return (uint)UsbDebugIfApiId.ReadHbpEnable;
            }
        }

        /// <summary>
        /// API to write HBP Enable.
        /// </summary>
        private class WriteHbpEnableHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Writes the raw Enable value to the HoldBackPulseEnable register and then caches it
            /// in UsbDebugInterface as a flag.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                uint        Enable
                */

                args.ReadNode();
                uint Enable = args.ReadUInt();
                args.ReadFinished();

                UsbDebugInterface.WriteDebugRegister(
                    Convert.ToUInt32(MtDebugRegisterCommand.HoldBackPulseEnable),
                    Enable);

                // The cache is set only after the register write returns, so if that write throws,
                // HbpEnable keeps its old value. Any nonzero Enable counts as true.
                UsbDebugInterface.HbpEnable = Enable != 0 ? true : false;

                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        ApiToken = apiToken
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return (uint)UsbDebugIfApiId.WriteHbpEnable;
            }
        }

        /// <summary>
        /// API to read HBP address.
        /// </summary>
        private class ReadHbpHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Rebuilds a 16-bit address from the HoldBackPulseAddrLow and HoldBackPulseAddrHigh
            /// debug registers, reading the low register first.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                Node        Subscriber
                */

                args.ReadNode();
                Node subscriber = args.ReadNode();
                args.ReadFinished();

                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                uint Low;
                uint High;
                UsbDebugInterface.ReadDebugRegister(
                    Convert.ToUInt32(MtDebugRegisterCommand.HoldBackPulseAddrLow),
                    out Low);
                UsbDebugInterface.ReadDebugRegister(
                    Convert.ToUInt32(MtDebugRegisterCommand.HoldBackPulseAddrHigh),
                    out High);
                // Each register is cut to its low byte before combining. So High 0x01 and Low 0x23
                // give Data 0x0123, and bits above bit 7 in either register are dropped.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        Receivers = subscriber,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        Data = ((uint)((byte)High<<8))|(byte)Low,
                        ApiToken = apiToken
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return (uint)UsbDebugIfApiId.ReadHbp;
            }
        }

        /// <summary>
        /// API to write HBP address.
        /// </summary>
        private class WriteHbpHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Splits the address across the low and high HBP address registers, writing the low
            /// byte first. Address 0x1234 writes 0x34 and then 0x12.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                uint        Address
                */

                args.ReadNode();
                uint Address = args.ReadUInt();
                args.ReadFinished();

                UsbDebugInterface.WriteDebugRegister(
                    Convert.ToUInt32(MtDebugRegisterCommand.HoldBackPulseAddrLow),
                    Address & 0xff);
                UsbDebugInterface.WriteDebugRegister(
                    Convert.ToUInt32(MtDebugRegisterCommand.HoldBackPulseAddrHigh),
                    (Address >> 8) & 0xff);

                // The cache holds the whole 32-bit Address, while the registers receive only bits
                // 0 to 15.
                UsbDebugInterface.HbpAddress = Address;

                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        ApiToken = apiToken
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return (uint)UsbDebugIfApiId.WriteHbp;
            }
        }

        /// <summary>
        /// API to read CPU setting.
        /// </summary>
        private class ReadCpuSettingHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Combines CpuSettingLow and CpuSettingHigh the same way ReadHbp does: High's low byte
            /// goes in bits 8 to 15 and Low's low byte in bits 0 to 7.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                Node        Subscriber
                */

                args.ReadNode();
                Node subscriber = args.ReadNode();
                args.ReadFinished();

                SingleResultQueue resultQueue = new SingleResultQueue();

                uint Low;
                uint High;
                UsbDebugInterface.ReadDebugRegister(
                    Convert.ToUInt32(MtDebugRegisterCommand.CpuSettingLow),
                    out Low);
                UsbDebugInterface.ReadDebugRegister(
                    Convert.ToUInt32(MtDebugRegisterCommand.CpuSettingHigh),
                    out High);

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        Receivers = subscriber,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        Data = ((uint)((byte)High << 8)) | (byte)Low,
                        ApiToken = apiToken
                });

                return resultQueue;

            }

            public override uint GetApiId()
            {
                return (uint)UsbDebugIfApiId.ReadCpuSetting;
            }
        }

        /// <summary>
        /// API to read SPREG initial set value.
        /// </summary>
        private class ReadSpregInitialHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Same two-register, low-byte-each packing as the CPU setting read, applied to
            /// SpregInitialLow and SpregInitialHigh.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                Node        Subscriber
                */

                args.ReadNode();
                Node subscriber = args.ReadNode();
                args.ReadFinished();

                SingleResultQueue resultQueue = new SingleResultQueue();

                uint Low;
                uint High;
                UsbDebugInterface.ReadDebugRegister(
                    Convert.ToUInt32(MtDebugRegisterCommand.SpregInitialLow),
                    out Low);
                UsbDebugInterface.ReadDebugRegister(
                    Convert.ToUInt32(MtDebugRegisterCommand.SpregInitialHigh),
                    out High);

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        Receivers = subscriber,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        Data = ((uint)((byte)High << 8)) | (byte)Low,
                        ApiToken = apiToken
                });

                return resultQueue;

            }

            public override uint GetApiId()
            {
                return (uint)UsbDebugIfApiId.ReadSpregInitial;
            }
        }

        /// <summary>
        /// API to read CPU register.
        /// </summary>
        private class ReadCpuRegisterHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Reads one CPU register by address through ReadCpuRegister. As the debug-register
            /// read does, it ORs that address into ParameterId.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                Node        Subscriber
                uint        RegisterAddress
                */

                args.ReadNode();
                Node subscriber = args.ReadNode();
                uint RegisterAddress = args.ReadUInt();
                args.ReadFinished();

                uint data;
                UsbDebugInterface.ReadCpuRegister(RegisterAddress, out data);

                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        Receivers = subscriber,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit | RegisterAddress,
                        Data = data,
                        ApiToken = apiToken
                });

                return resultQueue;

            }

            public override uint GetApiId()
            {
                return (uint)UsbDebugIfApiId.ReadCpuRegister;
            }
        }

        /// <summary>
        /// API to read extension CPU register.
        /// </summary>
        private class ReadExCpuRegisterHandler : ReadCpuRegisterHandler
        {
            /// <summary>
            /// Inherits from ReadCpuRegisterHandler but overrides both members, so nothing from the
            /// base method runs. The only difference is the call to ReadExCpuRegister and the API
            /// ID reported.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                Node        Subscriber
                uint        RegisterAddress
                */

                args.ReadNode();
                Node subscriber = args.ReadNode();
                uint RegisterAddress = args.ReadUInt();
                args.ReadFinished();

                uint data;
                UsbDebugInterface.ReadExCpuRegister(RegisterAddress, out data);

                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        Receivers = subscriber,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit | RegisterAddress,
                        Data = data,
                        ApiToken = apiToken
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return (uint)UsbDebugIfApiId.ReadExCpuRegister;
            }
        }

        /// <summary>
        /// API to read all CPU registers.
        /// </summary>
        private class ReadCpuRegistersHandler : ReadCpuRegisterHandler
        {
            /// <summary>
            /// Reads a 16-byte register block in one call and splits it into two little-endian
            /// 64-bit halves in Data and Data2.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                Node        Subscriber
                */

                args.ReadNode();
                Node subscriber = args.ReadNode();
                args.ReadFinished();

                // The buffer is fixed at 16 bytes, matching the two 8-byte fields filled below.
                // ReadCpuRegisters is given only the array, no length.
                byte[] data = new byte[16];
                UsbDebugInterface.ReadCpuRegisters(data);

                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                ResponseData resp = new ResponseData();
                resp.Sender = Node.INSTRUMENT_CONTROLLER;
                resp.Receivers = subscriber;
                resp.ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit;
                // Bytes 0 to 7 build Data with byte 0 lowest, and bytes 8 to 15 then build Data2
                // the same way. Example: data[0]=0x01 and data[1]=0x02 with the rest zero give
                // Data 0x0201 and Data2 0.
                for (int i = 8; 0 < i; i--)
                {
                    resp.Data <<= 8;
                    resp.Data += data[i - 1];
                }

                for (int i = 16; 8 < i; i--)
                {
                    resp.Data2 <<= 8;
                    resp.Data2 += data[i - 1];
                }
                resp.ApiToken = apiToken;
                resultQueue.Add(resp);

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return (uint)UsbDebugIfApiId.ReadCpuRegisters;
            }
        }

        /// <summary>
        /// API to write CPU register.
        /// </summary>
        private class WriteCpuRegisterHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Writes a 32-bit value to a CPU register and acknowledges without data or Receivers.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                uint        RegisterAddress
                uint        data
                */

                args.ReadNode();
                uint RegisterAddress = args.ReadUInt();
                uint data = args.ReadUInt();
                args.ReadFinished();

                UsbDebugInterface.WriteCpuRegister(RegisterAddress, data);
 
                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        ApiToken = apiToken
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return (uint)UsbDebugIfApiId.WriteCpuRegister;
            }
        }

        /// <summary>
        /// API to write extension CPU register.
        /// </summary>
        private class WriteExCpuRegisterHandler : WriteCpuRegisterHandler
        {
            /// <summary>
            /// Same argument layout as WriteCpuRegisterHandler. Only the device call,
            /// WriteExCpuRegister, and the reported API ID differ.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                uint        RegisterAddress
                uint        data
                */

                args.ReadNode();
                uint RegisterAddress = args.ReadUInt();
                uint data = args.ReadUInt();
                args.ReadFinished();

                UsbDebugInterface.WriteExCpuRegister(RegisterAddress, data);
 
                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        ApiToken = apiToken
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return (uint)UsbDebugIfApiId.WriteExCpuRegister;
            }
        }

        /// <summary>
        /// API to execute instruction.
        /// </summary>
        private class ExecInstructionHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Hands one 32-bit instruction word to ExecuteInstruction and acknowledges once that
            /// call returns.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                uint        instruction
                */

                args.ReadNode();
                uint instruction = args.ReadUInt();
                args.ReadFinished();

                UsbDebugInterface.ExecuteInstruction(instruction);
 
                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        ApiToken = apiToken
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.ExecInstruction);
            }
        }

        /// <summary>
        /// API to load program.
        /// </summary>
        private class LoadProgramSramHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Loads a whole program file into target memory starting at address 0. It trims
            /// trailing 0xFF bytes and skips 32-byte blocks that are entirely 0xFF.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                byte[]      Publisher
                byte[]      Subscriber
                string      ProgramDataPath
                */

                args.ReadNode();
                Node subscriber = args.ReadNode();
                string programDataPath = args.ReadString();
                args.ReadFinished();

                SingleResultQueue resultQueue = new SingleResultQueue();

                // FileMode.Open throws when the file does not exist, and that exception leaves
                // this method before any queue is returned.
                using (FileStream fs = new FileStream(programDataPath, FileMode.Open, FileAccess.Read))
                {
                    // An empty file returns null from inside the using block, so the stream is
                    // still disposed but no reply is sent.
                    if (0 == fs.Length)
                    {
                        return null;
                    }

                    byte[] sendIntData = new byte[fs.Length];
                    // The whole file is read into memory with one Read call before anything is
                    // written to the device.
                    fs.Read(sendIntData, 0, (int)fs.Length);

                    //Load program.
                    int validProgramSize = GetValidProgramDataSize((int)fs.Length, sendIntData);
                    // Writing only up to the last non-0xFF byte means trailing 0xFF filler in the
                    // file is never sent to the device.
                    WriteValidProgramData(0, validProgramSize, sendIntData);

                    //Add ticket response.
                    resultQueue.Add(new ResponseData {
                            Sender = Node.INSTRUMENT_CONTROLLER,
                            Receivers = subscriber,
                            ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                            ApiToken = apiToken
                    });
                }

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.LoadProgramSram);
            }

            /// <summary>
            /// Returns how many leading bytes to write: the position just past the last byte that
            /// is not 0xFF, rounded up to an even count. It returns programAreaSize when no such
            /// byte is found or the rounding would pass the end.
            /// </summary>
            protected int GetValidProgramDataSize(int programAreaSize, byte[] programData)
            {
                int validSize = programAreaSize;

                // Scans from the end toward the start, stopping at index 1, and leaves at the
                // first non-0xFF byte met.
                for (int i = programAreaSize - 1; (0) < i; i--)
                {
                    if (0xFF != programData[i])
                     {
                        validSize = i + 1;
                        // An even index means the byte opens a 16-bit word, so the size is bumped
                        // to include the word's second byte. Example: in a 10-byte area whose last
                        // non-0xFF byte is at index 4, validSize becomes 5 and then 6; at index 5
                        // it stays 6.
                        if (0 == (i & 0x01))
                        {
                            ++validSize;
                        }
                        // The bump can exceed the area only when the last non-0xFF byte is the
                        // final byte of an odd-length area. For instance, a 9-byte area with index
                        // 8 gives 10, which falls back to 9.
                        if (programAreaSize >= validSize)
                        {
                            break;
                        }
                        validSize = programAreaSize;
                        break;
                    }
                }
                return validSize;
            }

            /// <summary>
            /// Sends validSize bytes from programAreaStartAddress in 32-byte blocks, then single
            /// bytes for a tail shorter than 32. Example: validSize 70 writes blocks at offsets 0
            /// and 32, then bytes 64 to 69 one at a time.
            /// </summary>
            protected void WriteValidProgramData(int programAreaStartAddress, int validSize, byte[] programData)
            {
                // One 32-byte scratch array is reused for every write; single-byte writes use only
                // its first element.
                byte[] data = new byte[32];

                for (int i = 0; i < validSize; i += 32)
                {
                    int writeSize = validSize - i;

                    // A remainder of exactly 32 takes the block path, so the byte-by-byte tail
                    // runs only when fewer than 32 bytes are left.
                    if(32 > writeSize)
                    {
                        for (int j = 0; j < writeSize; j++ )
                        {
                            uint offset = (uint)(i + j);
                            data[0] = programData[offset];
                            UsbDebugInterface.WriteMemory(data, (uint)programAreaStartAddress + offset,(uint)1);
                        }
                    }
                    else
                    {
                        uint offset = (uint)i;
                        Array.ConstrainedCopy(programData, (int)offset, data, 0, 32);
                        // Blocks made up entirely of 0xFFFF words are not written, leaving
                        // whatever the target already holds at those 32 addresses. The
                        // byte-by-byte tail is written whatever its content.
                        if (false == IsAllNop(data, 32))
                        {
                            UsbDebugInterface.WriteMemory(data, (uint)programAreaStartAddress + offset, (uint)32);
                        }
                    }
                }
            }

            /// <summary>
            /// Treats the buffer as little-endian 16-bit words and returns true only if every word
            /// is 0xFFFF. size must be even, since byte i+1 is read for each even i.
            /// </summary>
            protected bool IsAllNop(byte[] programData, int size)
            {
                for (int i = 0; i < size; i += 2)
                {
                    byte low = programData[i];
                    ushort high = (ushort)((programData[i + 1] << 8) | low);
                    if (0xffff != high)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// API to load program.
        /// </summary>
        private class LoadProgramSram2Handler : LoadProgramSramHandler
        {
            /// <summary>
            /// Splits a program file into an internal part, read from the file's start, and an
            /// external part, read from file offset exProgramAreaStartAddress. DoLoad writes each
            /// to its own target range.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                byte[]      Publisher
                byte[]      Subscriber
                uint        programAreaStartAddress
                uint        programAreaEndAddress
                uint        exProgramAreaStartAddress
                string      ProgramDataPath
                */

                Node sender = args.ReadNode();
                Node receivers = args.ReadNode();
                uint programAreaStartAddress = args.ReadUInt();
                uint programAreaEndAddress = args.ReadUInt();
                uint exProgramAreaStartAddress = args.ReadUInt();
                string programDataPath = args.ReadString();
                args.ReadFinished();

                SingleResultQueue resultQueue = new SingleResultQueue();

                using (FileStream fs = new FileStream(programDataPath, FileMode.Open, FileAccess.Read))
                {
                    if (0 == fs.Length)
                    {
                        return null;
                    }

                    // The internal length is the plain uint difference of the two addresses. With
                    // start 0x0 and end 0x8000, 0x8000 bytes are read from the start of the file.
                    uint programAreaSize = programAreaEndAddress - programAreaStartAddress;
                    uint subProgramAreaExSize = 0;
                    // An external part exists only when the file length reaches
                    // MtProxyConstants.ExtmemStartAddress. Its length is then everything from
                    // exProgramAreaStartAddress to the file's end, so each external byte's file
                    // offset equals its target address. Example: a 0x12000-byte file with exStart
                    // 0x10000 gives 0x2000 bytes.
                    if (MtProxyConstants.ExtmemStartAddress <= fs.Length)
                    {
                        subProgramAreaExSize = (uint)(fs.Length - exProgramAreaStartAddress);
                    }

                    byte[] programData = new byte[programAreaSize];
                    // If the file is shorter than programAreaSize, the unread bytes stay zero,
                    // since a new array starts zeroed.
                    fs.Read(programData, 0, (int)programAreaSize);
                    byte[] exProgramData = new byte[subProgramAreaExSize];
                    if(0 < subProgramAreaExSize)
                    {
                        // Seeking from the beginning makes the external read independent of how
                        // far the internal read advanced.
                        fs.Seek((long)exProgramAreaStartAddress, SeekOrigin.Begin);
                        fs.Read(exProgramData, 0, (int)subProgramAreaExSize);
                    }

                    DoLoad(resultQueue, apiToken, sender, receivers, 
                        programAreaSize,programAreaStartAddress,programData, 
                        subProgramAreaExSize, exProgramAreaStartAddress, exProgramData);
                }

                return resultQueue;
            }

            /// <summary>
            /// Shared by the file and byte-array load handlers. It trims and writes the internal
            /// image, then the external one if present, and queues one reply addressed to
            /// receivers. Nothing is queued until both writes have returned.
            /// </summary>
            protected void DoLoad(SingleResultQueue result, uint apiToken, 
                Node sender, Node receivers,
                uint programAreaSize, uint programAreaStartAddress, byte[] programData, 
                uint exProgramAreaSize, uint exProgramAreaStartAddress, byte[] exProgramData)
            {
                //Write internal program.
                int validProgramSize = GetValidProgramDataSize((int)programAreaSize, programData);
                WriteValidProgramData((int)programAreaStartAddress, validProgramSize, programData);

                //Wriate external program.
                ResponseData resp = new ResponseData();
                // A zero external size skips the second trim and write entirely, so exProgramData
                // may be an empty array.
                if (0 < exProgramAreaSize)
                {
                    int validExProgramSize = GetValidProgramDataSize((int)exProgramAreaSize, exProgramData);
                    WriteValidProgramData((int)exProgramAreaStartAddress, validExProgramSize, exProgramData);
                }

                //Add ticket response.
                resp.Sender = Node.INSTRUMENT_CONTROLLER;
                resp.Receivers = receivers;
                resp.ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit;
                resp.ApiToken = apiToken;
                result.Add(resp);
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.LoadProgramSram2);
            }
        }

        /// <summary>
        /// API to load program 3.
        /// </summary>
        private class LoadProgramSram3Handler : LoadProgramSram2Handler
        {
            /// <summary>
            /// Same internal and external split as LoadProgramSram2, but taken from a byte array
            /// sent with the request instead of from a file.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                byte[]      Publisher
                byte[]      Subscriber
                uint        programAreaStartAddress
                uint        programAreaEndAddress
                uint        exProgramAreaStartAddress
                uint        dataSize
                byte[]      data
                */

                Node sender = args.ReadNode();
                Node receivers = args.ReadNode();
                uint programAreaStartAddress = args.ReadUInt();
                uint programAreaEndAddress = args.ReadUInt();
                uint exProgramAreaStartAddress = args.ReadUInt();
                uint dataSize = args.ReadUInt();
                // The byte count comes from the preceding dataSize field, and dataSize is used
                // again below as the data's length.
                byte[] data = args.ReadBytes((int)dataSize);
                args.ReadFinished();

                SingleResultQueue resultQueue = new SingleResultQueue();

                // The empty check comes after ReadFinished, so the argument stream is fully
                // consumed even when null is returned.
                if (0 == dataSize)
                {
                    return null;
                }

                uint intProgramDataSize = 0;
                // An end address of 0 means no limit, so all of data is treated as internal
                // program. Otherwise the internal part is capped at the area size: start 0, end
                // 0x8000 and 0x9000 bytes give 0x8000.
                if (0 == programAreaEndAddress)
                {
                    intProgramDataSize = dataSize;
                }
                else
                {
                    intProgramDataSize = Math.Min((uint)(programAreaEndAddress - programAreaStartAddress), dataSize);
                }

                uint extProgramDataSize = 0;
                // With exProgramAreaStartAddress 0x8800 and 0x9000 bytes, the external part is the
                // last 0x800 bytes. An equal start and size yields zero, and a start past the data
                // yields no external part.
                if (exProgramAreaStartAddress <= dataSize)
                {
                    extProgramDataSize = (uint)(dataSize - exProgramAreaStartAddress);
                }

                byte[] programData = new byte[intProgramDataSize];
                // The internal part always starts at offset 0 of data, and its length never
                // exceeds dataSize.
                Array.ConstrainedCopy(data, 0, programData, 0, (int)intProgramDataSize);

                byte[] exProgramData = new byte[extProgramDataSize];
                if (0 < extProgramDataSize)
                {
                    // The external slice is copied from the same offset it will be written to on
                    // the target, mirroring the file layout used by LoadProgramSram2.
                    Array.ConstrainedCopy(data, (int)exProgramAreaStartAddress,exProgramData,0,(int)extProgramDataSize);
                }

                DoLoad(resultQueue, apiToken, sender, receivers,
                    intProgramDataSize, programAreaStartAddress, programData,
                    extProgramDataSize, exProgramAreaStartAddress, exProgramData);

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.LoadProgramSram3);
            }
        }

        /// <summary>
        /// API to restore memory.
        /// </summary>
        private class RestoreMemoryHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Writes a file's bytes into target memory from startAddress without trimming or
            /// skipping any block. It covers at most the inclusive range startAddress to
            /// endAddress.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                byte[]      Publisher
                byte[]      Subscriber
                uint        startAddress
                uint        endAddress
                string      MemoryPath
                */

                args.ReadNode();
                Node subscriber = args.ReadNode();
                uint startAddress = args.ReadUInt();
                uint endAddress = args.ReadUInt();
                string memoryPath = args.ReadString();
                args.ReadFinished();

                SingleResultQueue resultQueue = new SingleResultQueue();

                // The file is opened read-only and disposed on every path out of this block,
                // including the null return for an empty file.
                using (FileStream fs = new FileStream(memoryPath, FileMode.Open, FileAccess.Read))
                {
                    if (0 == fs.Length)
                    {
                        return null;
                    }

                    // The range is inclusive, hence the +1. Start 0x100 and end 0x1FF allow 256
                    // bytes, and a 100-byte file restores only 100.
                    int size = (int)Math.Min(endAddress - startAddress + 1, fs.Length);
                    byte[] memoryData = new byte[size];
                    // Only size bytes are read, so file content beyond the inclusive range is
                    // ignored.
                    fs.Read(memoryData, 0, size);
                    RestoreMemoryData((int)startAddress, size, memoryData);

                    //Add ticket response.
                    ResponseData resp = new ResponseData();
                    resp.Sender = Node.INSTRUMENT_CONTROLLER;
                    resp.Receivers = subscriber ;
                    resp.ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit;
                    resp.ApiToken = apiToken;
                    resultQueue.Add(resp);
                }

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.RestoreMemory);
            }

            /// <summary>
            /// Uses the same 32-byte block and single-byte tail scheme as WriteValidProgramData. It
            /// writes every block, including all-0xFF ones, so every byte in the range is sent to
            /// the target.
            /// </summary>
            protected void RestoreMemoryData(int startAddress, int size, byte[] programData)
            {
                byte[] data = new byte[32];

                for (int i = 0; i < size; i += 32)
                {
                    int writeSize = size - i;

                    if (32 > writeSize)
                    {
                        for (int j = 0; j < writeSize; j++)
                        {
                            uint offset = (uint)(i + j);
                            data[0] = programData[offset];
                            UsbDebugInterface.WriteMemory(data, (uint)startAddress + offset, (uint)1);
                        }
                    }
                    else
                    {
                        uint offset = (uint)i;
                        Array.ConstrainedCopy(programData, (int)offset, data, 0, 32);
                        UsbDebugInterface.WriteMemory(data, (uint)startAddress + offset, (uint)32);
                    }
                }
            }
        }

        /// <summary>
        /// API to restore memory 2.
        /// </summary>
        private class RestoreMemory2Handler : RestoreMemoryHandler
        {
            /// <summary>
            /// Same restore, but the bytes arrive in the request; null is returned when the byte
            /// array is empty.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                byte[]      Publisher
                byte[]      Subscriber
                uint        startAddress
                uint        endAddress
                uint        dataSize
                byte[]      data
                */

                args.ReadNode();
                Node receivers = args.ReadNode();
                uint startAddress = args.ReadUInt();
                uint endAddress = args.ReadUInt();
                uint dataSize = args.ReadUInt();
                byte[] programData = args.ReadBytes((int)dataSize);
                args.ReadFinished();

                SingleResultQueue resultQueue = new SingleResultQueue();

                if (0 == programData.Length)
                {
                    return null;
                }

                // Caps the length at the inclusive address range, as the file variant does, then
                // copies that prefix before writing.
                int length = (int)Math.Min(endAddress - startAddress + 1, programData.Length);
                byte[] memoryData = new byte[length];
                Array.ConstrainedCopy(programData, 0, memoryData, 0, length);

                RestoreMemoryData((int)startAddress, length, memoryData);

                //Add ticket response.
                ResponseData resp = new ResponseData();
                resp.Sender = Node.INSTRUMENT_CONTROLLER;
                resp.Receivers = receivers;
                resp.ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit;
                resp.ApiToken = apiToken;
                resultQueue.Add(resp);

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.RestoreMemory2);
            }
        }

        /// <summary>
        /// API to verify programming.
        /// </summary>
        private class VerifyProgramSramHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Result code ORed into ParameterId of the verify reply: OK when all bytes matched, NG
            /// at the first mismatch.
            /// </summary>
            private enum VerifyResult
            {
                 OK = 0
                 ,NG    = 1
            }
            /// <summary>
            /// Reads the expected image from a file and compares it with target memory through
            /// VerifyProgram. An empty file reaches VerifyProgram as a zero-length array and yields
            /// null.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                byte[]      Publisher
                byte[]      Subscriber
                string      ProgramDataPath
                */

                args.ReadNode();
                Node receivers = args.ReadNode();
                string programPath = args.ReadString();
                args.ReadFinished();

                using (FileStream fs = new FileStream(programPath, FileMode.Open, FileAccess.Read))
                {
                    byte[] exepectedData = new byte[fs.Length];
                    fs.Read(exepectedData, 0, (int)fs.Length);

                    // VerifyProgram's result, including null, is returned from inside the using
                    // block, so the file is closed before the caller sees it.
                    return VerifyProgram(apiToken, receivers, exepectedData);
                }
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.VerifyProgramSram);
            }

            /// <summary>
            /// Compares programData with target memory from address 0, using each byte's index in
            /// the array as its target address. It reads four bytes at a time and single bytes for
            /// a tail under four. Example: 10 bytes are checked as words at 0 and 4, then bytes 8
            /// and 9.
            /// </summary>
            protected SingleResultQueue VerifyProgram(uint apiToken, Node receivers, byte[] programData)
            {
                if (0 == programData.Length)
                {
                    return null;
                }

                SingleResultQueue resultQueue = new SingleResultQueue();

                // One 4-byte scratch array serves both the word reads and the single-byte reads.
                byte[] readData = new byte[4];

                uint size = (uint)programData.Length;

                for (uint i = 0; i < size; i += 4)
                {
                    uint remainSize = size - i;


                    // The tail path reads and compares single bytes, so a mismatch there reports
                    // the exact byte offset.
                    if (4 > remainSize)
                    {
                        for (uint j = 0; j < remainSize; j++)
                        {
                            uint offset = i + j;

                            byte inputData = programData[offset];
                            UsbDebugInterface.ReadMemory(readData, offset, (uint)1);
                            byte targetData = readData[0];
                            if (inputData != targetData)
                            {
                                // The WriteClosed test keeps a result from being added to a queue
                                // already marked closed; the method returns either way.
                                if(false == resultQueue.WriteClosed)
                                {
                                    resultQueue.Add(new ResponseData {
                                        Sender = Node.INSTRUMENT_CONTROLLER
                                        ,Receivers = receivers
                                        ,ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit | (uint)VerifyResult.NG
                                        ,ApiToken = apiToken
                                        ,Data=offset
                                        ,Data2=1
                                    });
                                    resultQueue.WriteClosed=true;
                                }
                                return resultQueue;
                            }
                        }
                    }
                    else
                    {
                        uint offset = i;
                        // Both words are decoded with the same BitConverter call, so the
                        // comparison is byte-for-byte whatever the machine's endianness.
                        uint inputData = BitConverter.ToUInt32(programData, (int)i);
                        UsbDebugInterface.ReadMemory(readData, offset, (uint)4);
                        uint targetData = BitConverter.ToUInt32(readData, 0);

                        // A mismatch reports the word's starting offset, not the byte within it:
                        // if only byte 6 differs, Data is 4. Data2 is 1, the queue is marked
                        // closed, and the scan stops at this first difference.
                        if (inputData != targetData)
                        {
                            if(false == resultQueue.WriteClosed)
                            {
                                resultQueue.Add(new ResponseData {
                                    Sender = Node.INSTRUMENT_CONTROLLER
                                    ,Receivers = receivers
                                    ,ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit | (uint)VerifyResult.NG
                                    ,ApiToken = apiToken
                                    ,Data=offset
                                    ,Data2=1
                                });
                                resultQueue.WriteClosed=true;
                            }
                            return resultQueue;
                        }
                    }
 
                }

                //Add ticket response.
                if(false == resultQueue.WriteClosed)
                {
                    // Reached only when every byte matched; Data and Data2 are zero on success.
                    resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER
                        ,Receivers = receivers
                        ,ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit | (uint)VerifyResult.OK
                        ,ApiToken = apiToken
                        ,Data=0
                        ,Data2=0
                    });
                }

                return resultQueue;
            }
        }

        /// <summary>
        /// API to verify programming 2.
        /// </summary>
        private class VerifyProgramSram2Handler : VerifyProgramSramHandler
        {
            /// <summary>
            /// Takes the expected bytes from the request, read after a length field, and runs the
            /// same comparison as the file variant.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                byte[]      Publisher
                byte[]      Subscriber
                uint        length
                byte[]      expectedData
                */

                args.ReadNode();
                Node receivers = args.ReadNode();

                uint length = args.ReadUInt();
                byte[] expectedData = args.ReadBytes((int)length);

                args.ReadFinished();

                return VerifyProgram(apiToken, receivers, expectedData);
            }
            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.VerifyProgramSram2);
            }
        }

        /// <summary>
        /// API to dump memory.
        /// </summary>
        private class DumpMemoryHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Copies the inclusive address range startAddress to endAddress from target memory
            /// into a file. FileMode.Create either creates that file or truncates an existing one.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                byte[]      Publisher
                byte[]      Subscriber
                uint        startAddress
                uint        endAddress
                string      memoryPath
                */

                args.ReadNode();
                Node subscriber = args.ReadNode();
                uint startAddress = args.ReadUInt();
                uint endAddress = args.ReadUInt();
                string memoryPath = args.ReadString();
                args.ReadFinished();

                SingleResultQueue resultQueue = new SingleResultQueue();

                // Each device read is followed at once by its file write; no buffer for the whole
                // range is built.
                using (FileStream fs = new FileStream(memoryPath, FileMode.Create, FileAccess.Write))
                {
                    byte[] readData = new byte[4];

                    //Get memory / register data to dump file.
                    for (uint i = startAddress; i <= endAddress; i += 4)
                    {
                        // Counts the bytes left, including endAddress. With start 0x100 and end
                        // 0x109, words are read at 0x100 and 0x104, then 0x108 and 0x109 one byte
                        // each.
                        uint remainSize = endAddress - i + 1;

                        if (4 > remainSize)
                        {
                            for (uint j = 0; j < remainSize; j++)
                            {
                                uint offset = i + j;
                                UsbDebugInterface.ReadMemory(readData, offset, (uint)1);
                                // After a one-byte read only the first byte of readData is
                                // meaningful, so only that byte is written to the file.
                                fs.Write(readData, 0, 1);
                            }
                        }
                        else
                        {
                            uint offset = i;
                            UsbDebugInterface.ReadMemory(readData, offset, (uint)4);
                            fs.Write(readData, 0, 4);
                        }
                    }
                }

                //Add ticket response.
                ResponseData resp = new ResponseData();
                // The reply is built after the using block, so the dump file is closed before the
                // acknowledgement is queued.
                resp.Sender = Node.INSTRUMENT_CONTROLLER;
                resp.Receivers = subscriber;
                resp.ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit;
                resp.ApiToken = apiToken;
                resultQueue.Add(resp);

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.DumpMemory);
            }
        }

        /// <summary>
        /// API to step in.
        /// </summary>
        private class StepInHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Single-steps the target, then reads extended CPU register 0 and the target status,
            /// and packs both into one reply.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                Node        Subscriber
                */

                args.ReadNode();
                Node subscriber = args.ReadNode();
                args.ReadFinished();

                UsbDebugInterface.StepInto();

                uint pc;
                // Both reads follow StepInto, so they reflect the state after the step.
                UsbDebugInterface.ReadExCpuRegister(0, out pc);
                uint status;
                UsbDebugInterface.ReadTargetStatus(out status, true);

                // Data puts status in bits 16 and up and ORs pc into the bits below. Status 0x1
                // and pc 0x0200 give 0x00010200.
                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        Receivers = subscriber,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        ApiToken = apiToken,
                        Data = status << 16 | pc
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.StepIn);
            }
        }

        /// <summary>
        /// API to set iDebugInterface wait parameter.
        /// </summary>
        private class SetDebugIfWaitParameterHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Sets the debug interface wait parameter. A requested 0 is raised to 1, so
            /// SetDebugIfWaitParameter never receives zero from here.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                Node        Subscriber
                uint        parameter
                */

                args.ReadNode();
                Node subscriber = args.ReadNode();
                uint parameter = args.ReadUInt();
                args.ReadFinished();

                parameter = Math.Max(1u, parameter);
                UsbDebugInterface.SetDebugIfWaitParameter(parameter);

                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        Receivers = subscriber,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        ApiToken = apiToken
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.SetDebugIfWaitParameter);
            }

        }

        /// <summary>
        /// API to get iDebugInterface wait parameter.
        /// </summary>
        private class GetDebugIfWaitParameterHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Returns the wait parameter exactly as GetDebugIfWaitParameter reports it, with no
            /// conversion.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                Node        Subscriber
                */

                args.ReadNode();
                Node subscriber = args.ReadNode();
                args.ReadFinished();

                uint parameter = 0;
                UsbDebugInterface.GetDebugIfWaitParameter(out parameter);

                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        Receivers = subscriber,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        ApiToken = apiToken,
                        Data = parameter
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.GetDebugIfWaitParameter);
            }
        }

        /// <summary>
        /// API to get iDebugInterface clock.
        /// </summary>
        private class GetDebugIfClockHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Converts the current wait parameter to a clock speed. A wait parameter of 0 skips
            /// the conversion, and uint.MaxValue is reported in Data instead.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                Node        Subscriber
                */

                args.ReadNode();
                Node subscriber = args.ReadNode();
                args.ReadFinished();

                uint waitParameter = 0;
                UsbDebugInterface.GetDebugIfWaitParameter(out waitParameter);
                uint debugIfClock = uint.MaxValue;
                if (0 != waitParameter)
                {
                    debugIfClock = UsbDebugInterface.WaitParameterToDebugInterfaceClockSpeed(waitParameter);
                }

                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData
                {
                    Sender = Node.INSTRUMENT_CONTROLLER,
                    Receivers = subscriber,
                    ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                    ApiToken = apiToken,
                    Data = debugIfClock
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.GetDebugIfClock);
            }
        }

        /// <summary>
        /// API to set iDebugInterface clock.
        /// </summary>
        private class SetDebugIfClockHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Converts a requested clock to a wait parameter and stores it. The clock is raised to
            /// at least 1 before conversion, and the resulting wait parameter to at least 1 before
            /// it is set, so neither reaches the interface as zero.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                Node        Subscriber
                uint        clock
                */

                args.ReadNode();
                Node subscriber = args.ReadNode();
                uint clock = args.ReadUInt();
                args.ReadFinished();
                clock = Math.Max(1u, clock);
                uint waitParameter = UsbDebugInterface.DebugInterfaceClockSpeedToWaitParameter(clock);
                waitParameter = Math.Max(1u, waitParameter);
                UsbDebugInterface.SetDebugIfWaitParameter(waitParameter);

                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData {
                        Sender = Node.INSTRUMENT_CONTROLLER,
                        Receivers = subscriber,
                        ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                        ApiToken = apiToken
                });

                return resultQueue;

            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.SetDebugIfClock);
            }

        }

        /// <summary>
        /// API to read board information.
        /// </summary>
        private class ReadBoardInformationHandler : MtProxySingleApiHandlerForUsbDebugIfBase
        {
            /// <summary>
            /// Reads the board information array and packs three of its entries into one Data value
            /// for the subscriber.
            /// </summary>
            public override SingleResultQueue HandleSingleApi(IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                /* Argument data types are as follows.
                Node        Publisher
                Node        Subscriber
                */
                args.ReadNode();
                Node subscriber = args.ReadNode();
                args.ReadFinished();

                // The array has one uint slot for each DevieInformationIndex value below Count,
                // and the three reads below index into it.
                uint[] information = new uint[(int)DevieInformationIndex.Count];
                UsbDebugInterface.ReadBoardInformation(information, true);

                // The casts truncate each entry: the board ID and the hardware revision keep their
                // low byte, and the fixture revision keeps its low 16 bits.
                byte bordId = (byte)information[(int)DevieInformationIndex.BordId];
                byte hardwareRev = (byte)information[(int)DevieInformationIndex.HardwareRev];
                ushort complyTestFixtureRev = (ushort)information[(int)DevieInformationIndex.ComplyTestFixtureRev];

                // The layout is board ID in bits 0 to 7, hardware revision in bits 8 to 15 and
                // fixture revision in bits 16 to 31. Values 0x05, 0x02 and 0x0003 give 0x00030205.
                SingleResultQueue resultQueue = new SingleResultQueue();

                //Add ticket response.
                resultQueue.Add(new ResponseData
                {
                    Sender = Node.INSTRUMENT_CONTROLLER,
                    Receivers = subscriber,
                    ParameterId = GetApiId() << EncodeDefine.ParameterIdApiIdShiftBit,
                    Data = (ulong)
                        ((uint)bordId |
                        ((uint)hardwareRev << 8) |
                        ((uint)complyTestFixtureRev << 16)),
                    ApiToken = apiToken
                });

                return resultQueue;
            }

            public override uint GetApiId()
            {
                return ((uint)UsbDebugIfApiId.ReadBoardInformation);
            }
        }
        #region Stream API Handler
        /// <summary>
        /// Stream handler that ignores its arguments and returns a new error-report queue from
        /// ErrorReporter, logging the API ID on each call.
        /// </summary>
        private class ReceiveErrorReportHandler : MtProxyStreamApiHandlerForUsbDebugIfBase
        {
            public override StreamResultQueue HandleStreamApi(
                IInterfaceController interfaceController, uint apiToken, IArgStream args)
            {
                // Logged at info level each time this handler runs, before the queue is created.
                Logger.InfoFormat( "Streaming access API called. API ID:{0}", GetApiId() );

                return ErrorReporter.CreateNewErrorReportQueue();
            }

            public override uint GetApiId()
            {
                return ( (uint) MtProxyInternalApiId.ExtractErrorReport );
            }
        }
        #endregion
    }
}
