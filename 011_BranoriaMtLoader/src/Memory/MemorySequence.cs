/*
 * Represents one step of a memory-access command list: a sequence type, a debug interface command
 * and two integer slots. What the slots mean depends on the type, and they are read through
 * aliases such as Offset and Step or LoopCount and SequenceInLoop. The constructor decides per
 * type which slots are kept and sets Size, and ToSequenceList copies entries into a SequenceList.
 */
using System;
using System.Collections.Generic;
using Branoria.MtLoader.DebugAdapter;

namespace Branoria.MtLoader.Memory
{
    class MemorySequence
    {
        public CommandSequence Type { get; private set; }
        public DebugIfCommand Command { get; private set; }
        public int Size { get; private set; }
        public int Data { get; set; }
        public int Mask { get; set; }
        public int Offset { get { return Data; } }
        public int Step { get { return Mask; } }

        /// <summary> ループ回数 </summary>
        public int LoopCount { get { return Data; } }

        /// <summary> ループ対象とするシーケンス数 </summary>
        public int SequenceInLoop { get { return Mask; } }

        public override string ToString()
        {
            return Type.ToString();
        }


        public MemorySequence(CommandSequence sequence, DebugIfCommand command, int data = 0, int mask = 0xff)
        {
            Type = sequence;
            Command = command;
            // Write keeps only data; Polling, Loop, Error, AddressTo and BufferToWithOffset keep
            // both data and mask. Every other type keeps neither, so both stay 0 whatever was
            // passed.
            switch (sequence)
            {
                case CommandSequence.Write:
                    Data = data;
                    Size = 2;
                    break;

                case CommandSequence.Polling:
                case CommandSequence.Loop:
                case CommandSequence.Error:
                case CommandSequence.AddressTo:
                case CommandSequence.BufferToWithOffset:
                    Data = data;
                    Mask = mask;
                    Size = 3;
                    break;

                default:
                    Size = 1;
                    break;
            }
        }


        public static MemorySequence LoopSequence(int loopCount, int sequenceInLoop)
        {
            // Data holds the repeat count and Mask the number of following entries that form the
            // body.
            return new MemorySequence(CommandSequence.Loop, DebugIfCommand.ID, loopCount, sequenceInLoop);
        }


        public static SequenceList ToSequenceList(List<MemorySequence> sequences)
        {
            SequenceList list = new SequenceList();
            foreach (MemorySequence sequence in sequences)
            {
                // Copies entries one to one, with none of the loop expansion or address filling
                // that ProtocolSequencer.Prepare does.
                list.AddSequence(sequence.Type, sequence.Command, sequence.Data, sequence.Mask);
            }

            return list;
        }
    }
}
