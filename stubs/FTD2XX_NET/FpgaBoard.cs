// Stand-in for the RapidScope FPGA board that sits behind the FTDI chip: the device that
// FTDI lists and opens, the bytes the host writes to it and the byte stream it sends back.
using System;
using System.Collections.Generic;
using System.Threading;

namespace FTD2XX_NET
{
    internal class FpgaBoard
    {
        public UInt32 Id;
        public string SerialNumber;
        public string Description;

        // No board is emulated yet, so the device list is empty.
        public static readonly FpgaBoard[] Devices = new FpgaBoard[0];

        public FpgaBoard Open()
        {
            lock (_lock)
            {
                if (_isOpen)
                {
                    return null;
                }
                _isOpen = true;
                _rx.Clear();
                return this;
            }
        }

        public void Close()
        {
            lock (_lock)
            {
                _isOpen = false;
                Monitor.PulseAll(_lock);
            }
        }

        public void StopInTask()
        {
        }

        public void RestartInTask()
        {
        }

        public void PurgeRx()
        {
            lock (_lock)
            {
                _rx.Clear();
            }
        }

        public UInt32 RxBytesAvailable
        {
            get
            {
                lock (_lock)
                {
                    return (UInt32)_rx.Count;
                }
            }
        }

        public void Write(byte[] data, int count)
        {
        }

        public int Read(byte[] buffer, int count, UInt32 timeoutMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs == UInt32.MaxValue ? int.MaxValue : timeoutMs);
            lock (_lock)
            {
                while (_rx.Count < count && _isOpen)
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        break;
                    }
                    Monitor.Wait(_lock, left);
                }
                var n = Math.Min(count, _rx.Count);
                for (var i = 0; i < n; i++)
                {
                    buffer[i] = _rx.Dequeue();
                }
                return n;
            }
        }

        private readonly object _lock = new object();
        private readonly Queue<byte> _rx = new Queue<byte>();
        private bool _isOpen;
    }
}
