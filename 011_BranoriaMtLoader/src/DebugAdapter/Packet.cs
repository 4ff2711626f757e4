/*
 * Wraps a byte array as a framed packet exchanged with the controller. Byte 0 is the packet code,
 * byte 1 an ID, bytes 2–3 the little-endian total length, and the final byte a checksum that makes
 * all bytes sum to zero modulo 256. Derived classes place payload fields from offset 4 with the
 * Pack and Unpack helpers and call CalculateSum after filling them.
 */
using System;

namespace Branoria.MtLoader.DebugAdapter
{
	/// <summary>
	/// 通信用パケット
	/// MtLoaderController と送受信したバイト列を解析 / 生成
	/// </summary>
	class Packet
	{
		const Int32 USB_BUFFER_OFFSET = 0;

		/// <summary>
		/// Shared by all packets. Each packet built with a code takes the next value, truncated to
		/// a byte, so 256 is stored as 0.
		/// </summary>
		static Int32 s_id = 0;

		public Byte[] Buffer { get; private set; }

		public PacketCode Code
		{
			get { return (PacketCode)(Int32)Unpack8(USB_BUFFER_OFFSET + 0); }
			set { Pack8(USB_BUFFER_OFFSET + 0, (Int32)value); }
		}

		public Int32 ID
		{
			get { return (Int32)Unpack8(USB_BUFFER_OFFSET + 1); }
			set { Pack8(USB_BUFFER_OFFSET + 1, (Int32)value); }
		}

		public Int32 Size
		{
			get { return (Int32)Unpack16(USB_BUFFER_OFFSET + 2); }
			set { Pack16(USB_BUFFER_OFFSET + 2, (Int32)value); }
		}

		/// <summary>
		/// Leaves Buffer null, so Code, ID and Size cannot be used until a buffer exists.
		/// </summary>
		public Packet()
		{
		}
		public Packet(PacketCode code, Int32 size)
		{
			Buffer = new byte[size];
			Code = code;
			Size = size;
			AssignID();
		}

		/// <summary>
		/// Packets sized this way get code None and keep ID 0.
		/// </summary>
		public Packet(Int32 size)
		{
			Buffer = new byte[size];
			Code = PacketCode.None;
			Size = size;
		}

		/// <summary>
		/// Subtracting each byte before the last leaves the negated sum. For example, bytes 0x10,
		/// 0x02, 0x05, 0x00 sum to 0x17, so the checksum is 0xE9 and 0x17 + 0xE9 = 0x100. If Size
		/// exceeds the buffer, no checksum is written.
		/// </summary>
		protected void CalculateSum()
		{
			UInt32 sum = 0;
			Int32 size = Size;

			if (size <= Buffer.Length)
			{
				for (Int32 i = 0; i < (size - 1); i++)
				{
					sum -= Buffer[i];
				}

				Buffer[size - 1] = (byte)sum;
			}
		}

		/// <summary>
		/// Adds every byte up to Size, checksum included, so a correct packet leaves a low byte of
		/// zero.
		/// </summary>
		public bool IsValid()
		{
			UInt32 sum = 0;
			Int32 size = Size;

			if (size > Buffer.Length)
			{
				return false;
			}

			for (Int32 i = 0; i < size; i++)
			{
				sum += Buffer[i];
			}

			return (sum & 0xFF) == 0;
		}

		private void AssignID()
		{
			Pack8(1, s_id++);
		}

		protected void Pack8(Int32 offset, Int32 value)
		{
			Buffer[offset] = (Byte)value;
		}

		protected Byte Unpack8(Int32 offset)
		{
			return Buffer[offset];
		}

		/// <summary>
		/// Multibyte fields are little-endian, low byte first.
		/// </summary>
		protected void Pack16(Int32 offset, Int32 value)
		{
			Buffer[offset + 0] = (Byte)value;
			Buffer[offset + 1] = (Byte)(value >> 8);
		}

		protected UInt16 Unpack16(Int32 offset)
		{
			return (UInt16)(Buffer[offset] | (Buffer[offset + 1] << 8));
		}

		protected void Pack32(Int32 offset, Int32 value)
		{
			Buffer[offset] = (Byte)value;
			Buffer[offset + 1] = (Byte)(value >> 8);
			Buffer[offset + 2] = (Byte)(value >> 16);
			Buffer[offset + 3] = (Byte)(value >> 24);
		}

		/// <summary>
		/// Byte 3 shifted by 24 lands in the sign bit, so stored values of 0x80000000 and above
		/// come back negative.
		/// </summary>
		protected Int32 Unpack32(Int32 offset)
		{
			return Buffer[offset] | (Buffer[offset + 1] << 8) | (Buffer[offset + 2] << 16) | (Buffer[offset + 3] << 24);
		}
	}
}
