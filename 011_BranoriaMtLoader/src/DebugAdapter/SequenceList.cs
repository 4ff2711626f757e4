/*
 * Builds a growable byte-coded list of adapter steps that the adapter runs in order. Each entry is
 * one opcode byte followed by zero to two operand bytes. Size counts the bytes used, and the spare
 * capacity beyond it is ignored.
 */
using System;

namespace Branoria.MtLoader.DebugAdapter
{
	class SequenceList
	{
		public byte[] Buffer { get; private set; }
		public int Size { get; private set; }
		public SequenceList()
		{
			// Starts at 64 bytes and doubles when more room is needed.
			Buffer = new byte[64];
			Size = 0;
		}

		public void AddSequence(
			CommandSequence sequence,
			DebugIfCommand command,
			int data = 0,
			int mask = 0xFF)
		{
			// Three bytes is the largest entry, so one doubling here always makes the whole entry
			// fit.
			if (Size + 3 > Buffer.Length)
				ResizeBuffer();
			// A command value above 15 loses its upper bits in the byte cast.
			Buffer[Size++] = (byte)((int)sequence | ((int)command << 4));
			// For Loop, data is the repeat count and mask is the body length in steps.
			switch (sequence)
			{
				case CommandSequence.Write:
					Buffer[Size++] = (byte)data;
					break;
				case CommandSequence.Polling:
				case CommandSequence.Loop:
				case CommandSequence.Error:
				case CommandSequence.AddressTo:
				case CommandSequence.BufferToWithOffset:
					Buffer[Size++] = (byte)data;
					Buffer[Size++] = (byte)mask;
					break;
			}
		}

		private void ResizeBuffer()
		{
			var buffer = Buffer;
			Array.Resize(ref buffer, buffer.Length * 2);
			Buffer = buffer;
		}

		public void AddLoopSequence(int loopCount, int sequenceInLoop)
		{
			// The Loop case in MockAdapter does not use the command nibble.
			AddSequence(CommandSequence.Loop, DebugIfCommand.ID, loopCount, sequenceInLoop);
		}

		public void Concatenate(SequenceList items)
		{
			// Copies the other list's used bytes as they are, doubling the buffer until they fit.
			while (Buffer.Length < Size + items.Size)
			{
				ResizeBuffer();
			}
			Array.Copy(items.Buffer, 0, Buffer, Size, items.Size);
			Size += items.Size;
		}

		public void EndSequence()
		{
			AddSequence(CommandSequence.End, DebugIfCommand.ID, 0);
		}

		/// <summary>
		/// Returns a copy of the bytes from index to Size so that a loop body can run as a list of
		/// its own. An index past Size gives a negative length, and Array.Copy throws.
		/// </summary>
		public SequenceList Skip(int index)
		{
			int l = Size - index;
			var list = new SequenceList();
			while (list.Buffer.Length < l)
			{
				list.ResizeBuffer();
			}
			Array.Copy(Buffer, index, list.Buffer, 0, l);
			list.Size = l;
			return list;
		}
	}
}
