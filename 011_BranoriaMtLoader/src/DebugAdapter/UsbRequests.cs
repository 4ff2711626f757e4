/*
 * Defines the byte layout of each request and response on top of Packet. Requests set their code,
 * take an ID, fill their payload from byte 4 and then compute the checksum. Responses only size
 * the buffer and expose getters for the fields after the 4-byte header. Target-memory, buffer and
 * sequence transfers share the generic memory request and response classes and differ only in
 * packet code.
 */
using System;

namespace Branoria.MtLoader.DebugAdapter
{
	class UsbSimpleRequest : Packet
	{
		/// <summary>
		/// Five bytes: the 4-byte header plus the checksum, with no payload.
		/// </summary>
		public UsbSimpleRequest(PacketCode code) : base(code, 5)
		{
			CalculateSum();
		}
	}

	class InformationRequest : UsbSimpleRequest
	{
		public InformationRequest() : base(PacketCode.Information)
		{
		}
	}

	class InformationResponse : Packet
	{
		/// <summary>
		/// Nine bytes: board type at 4, firmware type at 5, 16-bit version at 6–7 and checksum at
		/// 8.
		/// </summary>
		public InformationResponse() : base(9)
		{
		}

		public Int32 BoardType { get { return Unpack8(4); } }
		public Int32 FirmwareType { get { return Unpack8(5); } }
		public Int32 FirmwareVersion { get { return Unpack16(6); } }
	}

	class DebugResponse : Packet
	{
		/// <summary>
		/// Six bytes by default: header, error byte at 4 and checksum at 5. Subclasses pass a
		/// larger size when more fields follow.
		/// </summary>
		public DebugResponse(Int32 size = 6) : base(size)
		{
		}

		public Int32 Error { get { return Unpack8(4); } }
	}

	class HostWriteReuest : Packet
	{
		/// <summary>
		/// Seven bytes: command at 4, low byte of data at 5 and checksum at 6.
		/// </summary>
		public HostWriteReuest(DebugIfCommand command, Int32 data) : base(PacketCode.HostWrite, 7)
		{
			Pack8(4, (int)command);
			Pack8(5, data);
			CalculateSum();
		}
	}

	class HostWriteResponse : DebugResponse
	{
		public HostWriteResponse() : base()
		{
		}
	}

	class HostReadReuest : Packet
	{
		public HostReadReuest(DebugIfCommand command) : base(PacketCode.HostRead, 6)
		{
			Pack8(4, (int)command);
			CalculateSum();
		}
	}

	class HostReadResponse : DebugResponse
	{
		/// <summary>
		/// Data sits at 5, after the error byte, and the checksum is at 6.
		/// </summary>
		public HostReadResponse() : base(7)
		{
		}

		public Int32 Data { get { return Unpack8(5); } }
	}

	class SetTimeoutReuest : Packet
	{
		/// <summary>
		/// The timeout is 16 bits at 4–5, so values above 0xFFFF lose their upper bits.
		/// </summary>
		public SetTimeoutReuest(Int32 timeout) : base(PacketCode.SetTimeout, 7)
		{
			Pack16(4, timeout);
			CalculateSum();
		}
	}

	class SetTimeoutResponse : DebugResponse
	{
		public SetTimeoutResponse() : base()
		{
		}
	}

	class WriteMemoryRequest : Packet
	{
		public WriteMemoryRequest(PacketCode code, byte[] buffer, int address) : this(code, buffer, address, 0, buffer.Length) { }

		/// <summary>
		/// The 11 bytes of overhead are the header, a 32-bit address at 4–7, a 16-bit length at 8–9
		/// and the checksum at the end, with data from byte 10. For example, 16 data bytes give a
		/// 27-byte packet. The total must fit the 16-bit Size field.
		/// </summary>
		public WriteMemoryRequest(PacketCode code, Byte[] buffer, Int32 address, Int32 offset, Int32 size) : base(code, size + 11)
		{
			Pack32(4, address);
			Pack16(8, size);
			Array.Copy(buffer, offset, Buffer, 10, size);
			CalculateSum();
		}
	}

	class ReadMemoryRequest : Packet
	{
		/// <summary>
		/// The same address and length fields with no data, so the packet is always 11 bytes.
		/// </summary>
		public ReadMemoryRequest(PacketCode code, Int32 address, Int32 size) : base(code, 11)
		{
			Pack32(4, address);
			Pack16(8, size);
			CalculateSum();
		}
	}

	class ReadMemoryResponse : DebugResponse
	{
		/// <summary>
		/// Error at 4, data from 5 and checksum last, which accounts for the 6 extra bytes.
		/// </summary>
		public ReadMemoryResponse(Int32 size) : base(size + 6)
		{
		}

		public Byte[] ReadData()
		{
			// The length comes from the Size header field, not from the array length.
			Int32 size = Size - 6;
			Byte[] buffer = new byte[size];
			Array.Copy(Buffer, 5, buffer, 0, size);
			return buffer;
		}
	}

	class ReadTargetMemoryRequest : ReadMemoryRequest
	{
		public ReadTargetMemoryRequest(Int32 address, Int32 size) : base(PacketCode.ReadTargetMemory, address, size)
		{
		}
	}

	class ReadTargetMemoryResponse : ReadMemoryResponse
	{
		public ReadTargetMemoryResponse(Int32 size) : base(size)
		{
		}
	}

	class WriteTargetMemoryRequest : WriteMemoryRequest
	{
		public WriteTargetMemoryRequest(Byte[] buffer, Int32 address) : base(PacketCode.WriteTargetMemory, buffer, address)
		{
		}

		public WriteTargetMemoryRequest(Byte[] buffer, Int32 address, Int32 offset, Int32 size) : base(PacketCode.WriteTargetMemory, buffer, address, offset, size)
		{
		}
	}

	class WriteTargetMemoryResponse : DebugResponse
	{
		public WriteTargetMemoryResponse() : base()
		{
		}
	}

	class ReadBufferRequest : ReadMemoryRequest
	{
		public ReadBufferRequest(Int32 address, Int32 size) : base(PacketCode.ReadBuffer, address, size)
		{
		}
	}

	class ReadBufferResponse : ReadMemoryResponse
	{
		public ReadBufferResponse(Int32 size) : base(size)
		{
		}
	}

	class WriteBufferRequest : WriteMemoryRequest
	{
		public WriteBufferRequest(Byte[] buffer, Int32 address) : base(PacketCode.WriteBuffer, buffer, address)
		{
		}

		public WriteBufferRequest(Byte[] buffer, Int32 address, Int32 offset, Int32 size) : base(PacketCode.WriteBuffer, buffer, address, offset, size)
		{
		}
	}

	class WriteBufferResponse : DebugResponse
	{
		public WriteBufferResponse() : base()
		{
		}
	}

	class WriteSequenceRequest : WriteMemoryRequest
	{
		public WriteSequenceRequest(Byte[] buffer, Int32 address) : base(PacketCode.WriteSequence, buffer, address)
		{
		}

		public WriteSequenceRequest(Byte[] buffer, Int32 address, Int32 offset, Int32 size) : base(PacketCode.WriteSequence, buffer, address, offset, size)
		{
		}
		/// <summary>
		/// Sends only the list's used bytes, not its spare capacity.
		/// </summary>
		public WriteSequenceRequest(SequenceList sequences, Int32 address) : base(PacketCode.WriteSequence, sequences.Buffer, address, 0, sequences.Size)
		{
		}
	}

	class WriteSequenceResponse : DebugResponse
	{
		public WriteSequenceResponse() : base()
		{
		}
	}

	class StartSequenceRequest : Packet
	{
		/// <summary>
		/// The repeat count is 16 bits at 4–5.
		/// </summary>
		public StartSequenceRequest(Int32 repeat) : base(PacketCode.StartSequence, 7)
		{
			Pack16(4, repeat);
			CalculateSum();
		}
	}

	class StartSequenceResponse : ReadMemoryResponse
	{
		/// <summary>
		/// Has the same layout as a memory read, carrying bytesToRead result bytes.
		/// </summary>
		public StartSequenceResponse(Int32 bytesToRead) : base(bytesToRead)
		{
		}
	}

	class ProgrammerControlRequest : Packet
	{
		/// <summary>
		/// Ten bytes: control code at 4, 32-bit address at 5–8 and checksum at 9.
		/// </summary>
		public ProgrammerControlRequest(ProgrammerControlCode controlCode, Int32 address) : base(PacketCode.ProgrammerControl, 10)
		{
			Pack8(4, (int)controlCode);
			Pack32(5, address);
			CalculateSum();
		}
	}

	class ProgrammerControlResponse : DebugResponse
	{
		/// <summary>
		/// Eight bytes: error at 4, 16-bit progress at 5–6 and checksum at 7.
		/// </summary>
		public ProgrammerControlResponse() : base(8)
		{
		}
		public Int32 Progress { get { return Unpack16(5); } }
	}
}
