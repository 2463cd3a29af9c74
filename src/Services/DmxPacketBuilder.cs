using System.Net;
using System.Text;

namespace CueDirector.Services;

/// <summary>
/// Wire formats of the DMX outputs: E1.31 (sACN) data packets, built by SacnService and
/// parsed by SacnReceiver, and the Enttec DMX USB Pro "Output Only Send DMX" frame.
/// </summary>
public static class DmxPacketBuilder
{
	public const int SacnPort = 5568;

	private const int E131Length = 638;   // 126-byte header + 512 slots
	private const int E131DataOffset = 126;
	private static readonly byte[] AcnPacketIdentifier = Encoding.ASCII.GetBytes("ASC-E1.17\0\0\0");

	/// <summary>sACN multicast group for a universe: 239.255.hi.lo.</summary>
	public static IPAddress SacnMulticastAddress(int universe) =>
		new(new byte[] { 239, 255, (byte)(universe >> 8), (byte)(universe & 0xFF) });

	/// <summary>
	/// ACN/E1.31 data packet: root layer, framing layer, DMP layer with the null start code
	/// followed by 512 DMX slots.
	/// </summary>
	public static byte[] BuildE131(byte[] cid, string sourceName, byte priority, byte sequence, int universe, byte[] dmx512)
	{
		var p = new byte[E131Length];
		// Root layer
		p[1] = 0x10;                                   // Preamble size
		AcnPacketIdentifier.CopyTo(p, 4);
		WriteFlagsLength(p, 16);
		p[21] = 0x04;                                  // VECTOR_ROOT_E131_DATA
		Array.Copy(cid, 0, p, 22, 16);
		// Framing layer
		WriteFlagsLength(p, 38);
		p[43] = 0x02;                                  // VECTOR_E131_DATA_PACKET
		var name = Encoding.UTF8.GetBytes(sourceName);
		Array.Copy(name, 0, p, 44, Math.Min(name.Length, 63));
		p[108] = priority;
		p[111] = sequence;
		p[113] = (byte)(universe >> 8);
		p[114] = (byte)(universe & 0xFF);
		// DMP layer
		WriteFlagsLength(p, 115);
		p[117] = 0x02;                                 // VECTOR_DMP_SET_PROPERTY
		p[118] = 0xA1;                                 // Address & data type
		p[122] = 0x01;                                 // Address increment
		p[123] = 0x02; p[124] = 0x01;                  // Property value count: start code + 512
		Array.Copy(dmx512, 0, p, E131DataOffset, Math.Min(dmx512.Length, 512));
		return p;
	}

	/// <summary>
	/// Read an E1.31 data packet with the null start code. Other packets (sync, discovery,
	/// start code 0xDD priority, foreign UDP) return false. The slots come back in a fresh
	/// 512-byte array, zero padded when fewer were sent.
	/// </summary>
	public static bool TryParseE131(ReadOnlySpan<byte> p, out int universe, out byte[] dmx512)
	{
		universe = 0;
		dmx512 = Array.Empty<byte>();
		if (p.Length < E131DataOffset
			|| p[1] != 0x10
			|| !p.Slice(4, 12).SequenceEqual(AcnPacketIdentifier)
			|| ReadUInt32(p, 18) != 0x04
			|| ReadUInt32(p, 40) != 0x02
			|| p[117] != 0x02
			|| p[125] != 0x00) return false;

		int slots = Math.Clamp(((p[123] << 8) | p[124]) - 1, 0, Math.Min(512, p.Length - E131DataOffset));
		universe = (p[113] << 8) | p[114];
		dmx512 = new byte[512];
		p.Slice(E131DataOffset, slots).CopyTo(dmx512);
		return true;
	}

	/// <summary>
	/// DMX USB Pro "Output Only Send DMX" (label 6): 0x7E, label, data length (LSB first),
	/// the start code 0, 512 slots, 0xE7.
	/// </summary>
	public static byte[] BuildUsbProDmx(byte[] dmx512)
	{
		const int dataLength = 513;
		var frame = new byte[dataLength + 5];
		frame[0] = 0x7E;
		frame[1] = 0x06;
		frame[2] = dataLength & 0xFF;
		frame[3] = dataLength >> 8;
		Array.Copy(dmx512, 0, frame, 5, Math.Min(dmx512.Length, 512));
		frame[^1] = 0xE7;
		return frame;
	}

	// Flags (0x7) and the PDU length from this offset to the end of the packet.
	private static void WriteFlagsLength(byte[] p, int offset)
	{
		int length = E131Length - offset;
		p[offset] = (byte)(0x70 | (length >> 8));
		p[offset + 1] = (byte)(length & 0xFF);
	}

	private static uint ReadUInt32(ReadOnlySpan<byte> p, int offset) =>
		(uint)((p[offset] << 24) | (p[offset + 1] << 16) | (p[offset + 2] << 8) | p[offset + 3]);
}
