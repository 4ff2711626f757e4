/*
 * Defines what the loader needs from a debug adapter: open, clock setup, single host reads and
 * writes, buffered command sequences, raw buffer transfer and programmer control. Every adapter is
 * disposable.
 */
using System;

namespace Branoria.MtLoader.DebugAdapter
{
    internal interface IDebugAdapter : IDisposable
    {
        bool Open();
        void SetDebugClock(uint clock);

        bool HostWrite(DebugIfCommand command, int data);

        bool HostRead(DebugIfCommand command, out int data);

        bool Sequence(int repeat, SequenceList sequences, byte[] writeBuffer, byte[] readBuffer);

        bool WriteBuffer(byte[] buffer, int offset, int size);

        bool ReadBuffer(byte[] buffer);

        int ProgrammerControl(ProgrammerControlCode conrolCode, int address);
    }
}
