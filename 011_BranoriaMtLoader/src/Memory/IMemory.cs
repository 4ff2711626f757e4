/*
 * Defines a memory that writes and reads byte blocks at an address through an assigned debug
 * adapter.
 */
using Branoria.MtLoader.DebugAdapter;
using System;

namespace Branoria.MtLoader.Memory
{
    internal interface IMemory
    {
        IDebugAdapter Adapter { get; set; }
        void Write(int address, byte[] buffer);
        byte[] Read(int address, int size);
    }
}
