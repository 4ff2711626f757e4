// Stand-in for FTDI's FTD2XX_NET wrapper (class FTDI), which drives the D2XX driver on Windows.
// Only the members that the RapidScope FPGA link (RapidScopeIfControllerBase) calls are here, with
// the wrapper's signatures. The device behind it is the emulated RapidScope FPGA board
// (FpgaBoard.cs); where no board is emulated the device list is empty and nothing opens.
using System;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_OTHER_ERROR
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_BM = 0,
            FT_DEVICE_AM,
            FT_DEVICE_100AX,
            FT_DEVICE_UNKNOWN,
            FT_DEVICE_2232,
            FT_DEVICE_232R,
            FT_DEVICE_2232H,
            FT_DEVICE_4232H,
            FT_DEVICE_232H
        }

        public class FT_PURGE
        {
            public const byte FT_PURGE_RX = 0x01;
            public const byte FT_PURGE_TX = 0x02;
        }

        public class FT_FLOW_CONTROL
        {
            public const UInt16 FT_FLOW_NONE = 0x0000;
            public const UInt16 FT_FLOW_RTS_CTS = 0x0100;
            public const UInt16 FT_FLOW_DTR_DSR = 0x0200;
            public const UInt16 FT_FLOW_XON_XOFF = 0x0400;
        }

        public class FT_DEVICE_INFO_NODE
        {
            public UInt32 Flags;
            public FT_DEVICE Type;
            public UInt32 ID;
            public UInt32 LocId;
            public string SerialNumber;
            public string Description;
            public IntPtr ftHandle;
        }

        [Serializable]
        public class FT_EXCEPTION : Exception
        {
            public FT_EXCEPTION() { }
            public FT_EXCEPTION(string message) : base(message) { }
            public FT_EXCEPTION(string message, Exception inner) : base(message, inner) { }
        }

        public bool IsOpen
        {
            get { return _board != null; }
        }

        public FT_STATUS GetNumberOfDevices(ref UInt32 devcount)
        {
            devcount = (UInt32)FpgaBoard.Devices.Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            var devices = FpgaBoard.Devices;
            if (devicelist.Length < devices.Length)
            {
                return FT_STATUS.FT_INVALID_PARAMETER;
            }
            for (var i = 0; i < devices.Length; i++)
            {
                // Every emulated device is listed as an FT2232H with flags 0, and its location is
                // its list position plus one; the driver reports the actual chip type, sets a flag
                // bit for a device that is open and gives the USB location.
                devicelist[i] = new FT_DEVICE_INFO_NODE
                {
                    Flags = 0,
                    Type = FT_DEVICE.FT_DEVICE_2232H,
                    ID = devices[i].Id,
                    LocId = (UInt32)(i + 1),
                    SerialNumber = devices[i].SerialNumber,
                    Description = devices[i].Description,
                    ftHandle = IntPtr.Zero
                };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByDescription(string description)
        {
            if (IsOpen)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            foreach (var device in FpgaBoard.Devices)
            {
                if (device.Description == description)
                {
                    _board = device.Open();
                    return _board != null ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
                }
            }
            return FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS Close()
        {
            if (!IsOpen)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            _board.Close();
            _board = null;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// This call and the setup calls after it through SetFlowControl only check that a board is
        /// open and change nothing, while the driver applies each of them to the chip.
        /// </summary>
        public FT_STATUS ResetDevice()
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS ResetPort()
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetBitMode(byte ucMask, byte ucBitMode)
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetLatency(byte Latency)
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS InTransferSize(UInt32 InTransferSize)
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetFlowControl(UInt16 FlowControl, byte Xon, byte Xoff)
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        /// <summary>
        /// Only the read timeout is kept and the write timeout is ignored, while the driver applies
        /// both.
        /// </summary>
        public FT_STATUS SetTimeouts(UInt32 ReadTimeout, UInt32 WriteTimeout)
        {
            if (!IsOpen)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            _readTimeout = ReadTimeout;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS StopInTask()
        {
            if (!IsOpen)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            _board.StopInTask();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS RestartInTask()
        {
            if (!IsOpen)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            _board.RestartInTask();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Purge(UInt32 purgemask)
        {
            if (!IsOpen)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            // Only the receive side is purged and the transmit bit is ignored, while the driver
            // clears every queue that the mask names.
            if ((purgemask & FT_PURGE.FT_PURGE_RX) != 0)
            {
                _board.PurgeRx();
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetRxBytesAvailable(ref UInt32 RxQueue)
        {
            if (!IsOpen)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            RxQueue = _board.RxBytesAvailable;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetTxBytesWaiting(ref UInt32 TxQueue)
        {
            if (!IsOpen)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            // The emulated board takes each written packet at once.
            TxQueue = 0;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] dataBuffer, Int32 numBytesToWrite, ref UInt32 numBytesWritten)
        {
            return Write(dataBuffer, (UInt32)numBytesToWrite, ref numBytesWritten);
        }

        public FT_STATUS Write(byte[] dataBuffer, UInt32 numBytesToWrite, ref UInt32 numBytesWritten)
        {
            if (!IsOpen)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            if (dataBuffer.Length < numBytesToWrite)
            {
                numBytesToWrite = (UInt32)dataBuffer.Length;
            }
            _board.Write(dataBuffer, (int)numBytesToWrite);
            numBytesWritten = numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Read(byte[] dataBuffer, UInt32 numBytesToRead, ref UInt32 numBytesRead)
        {
            if (!IsOpen)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            if (dataBuffer.Length < numBytesToRead)
            {
                numBytesToRead = (UInt32)dataBuffer.Length;
            }
            // Like the driver, a read returns when the bytes are there or the read timeout passes.
            numBytesRead = (UInt32)_board.Read(dataBuffer, (int)numBytesToRead, _readTimeout);
            return FT_STATUS.FT_OK;
        }

        private FpgaBoard _board;
        private UInt32 _readTimeout = UInt32.MaxValue;
    }
}
