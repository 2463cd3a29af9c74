using CueDirector.Models;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CueDirector.Services;

/// <summary>
/// Art-Net transmit service. Sends a single ArtDmx packet per DMX universe when
/// the output state changes. Supports unicast to a specific controller IP or
/// subnet broadcast when no IP is set (configurable per DMX universe via
/// ArtNetUniverseEntry). Runs only when App.Current.IsLicensed is true.
/// </summary>
public sealed class ArtNetService : IDisposable
{
	private const int ArtNetPort = 6454;

	private bool _enabled = false;

	private readonly List<UniverseConfig> _universes = new();
	private byte _seq = 1;   // rolling sequence 1-255

	/// <summary>
	/// Buffered DMX state per DMX universe index (0-based input).
	/// Key = DMX universe index.
	/// </summary>
	private readonly Dictionary<int, byte[]> _dmxState = new();

	/// <summary>
	/// Apply AppSettings.  Rebuilds one UDP socket per DMX universe entry.
	/// Each entry maps a 0-based DMX universe index to an Art-Net universe
	/// address and optionally a controller IP (empty = subnet broadcast).
	/// </summary>
	public void Configure(AppSettings settings)
	{
		DisposeUniverses();
		_enabled = settings.ArtNetEnabled;
		if (!_enabled) return;

		IPAddress? localNic = null;
		if (!string.IsNullOrWhiteSpace(settings.ArtNetNetworkAdapter))
			IPAddress.TryParse(settings.ArtNetNetworkAdapter.Trim(), out localNic);

		foreach (var entry in settings.ArtNetUniverses)
		{
			var cfg = BuildUniverse(entry.DmxUniverse, entry.ArtNetUniverse, entry.IpAddress, localNic);
			if (cfg is not null) _universes.Add(cfg);
		}
	}

	/// <summary>
	/// Incorporate a new output state snapshot (key = "DmxUniverse:Address") and
	/// transmit immediately for each configured DMX universe.
	/// Malformed keys and addresses outside 1-512 are silently skipped.
	/// </summary>
	public void SendState(Dictionary<string, byte> state)
	{
		if (!_enabled || _universes.Count == 0 || !App.Current.IsLicensed) return;
		foreach (var (key, val) in state)
		{
			var parts = key.Split(':');
			if (parts.Length != 2
				|| !int.TryParse(parts[0], out int dmxUni)
				|| !int.TryParse(parts[1], out int addr)) continue;
			if (addr < 1 || addr > 512) continue;

			if (!_dmxState.TryGetValue(dmxUni, out var buf))
			{
				buf = new byte[512];
				_dmxState[dmxUni] = buf;
			}
			buf[addr - 1] = val;
		}

		// Send each configured universe (uses zero data for channels not in state).
		foreach (var cfg in _universes)
			SendUniverse(cfg);
	}

	/// <summary>Transmit a blackout frame for all configured universes (all channels = 0).</summary>
	public void SendBlackout()
	{
		if (!_enabled || _universes.Count == 0 || !App.Current.IsLicensed) return;
		// Clear all buffered state so no stray values are sent later.
		foreach (var buf in _dmxState.Values)
			Array.Clear(buf, 0, buf.Length);
		foreach (var cfg in _universes)
			SendUniverse(cfg);
	}

	private void SendUniverse(UniverseConfig cfg)
	{
		_dmxState.TryGetValue(cfg.DmxUniverse, out var dmxData);
		if (dmxData == null) dmxData = new byte[512];

		byte seq = _seq;
		_seq = _seq == 255 ? (byte)1 : (byte)(_seq + 1);

		byte universeLo = (byte)(cfg.ArtNetUniverse & 0xFF);
		byte universeHi = (byte)((cfg.ArtNetUniverse >> 8) & 0x7F);

		var packet = new byte[18 + 512];
		Array.Copy(ArtNetId, 0, packet, 0, 8);
		packet[8]  = 0x00; packet[9]  = 0x50;   // OpCode = ArtDmx (0x5000 little-endian)
		packet[10] = 0x00; packet[11] = 0x0E;   // Protocol version 14
		packet[12] = seq;
		packet[13] = 0x00;                       // Physical port
		packet[14] = universeLo;
		packet[15] = universeHi;
		packet[16] = 0x02;                       // Length high byte (512)
		packet[17] = 0x00;                       // Length low byte  (512)
		Array.Copy(dmxData, 0, packet, 18, 512);

		try { cfg.Socket.SendAsync(packet, packet.Length, cfg.Target); }
		catch { }
	}

	// ------------------------------------------------------------------
	// Socket management
	// ------------------------------------------------------------------

	/// <summary>
	/// Create a UDP socket for one entry.
	/// When <paramref name="ipAddress"/> is non-empty the socket targets that
	/// controller IP (unicast).  Otherwise it falls back to subnet broadcast.
	/// </summary>
	private static UniverseConfig? BuildUniverse(
		int dmxUniverse,
		int artNetUniverse,
		string ipAddress,
		IPAddress? localNic)
	{
		artNetUniverse = Math.Clamp(artNetUniverse, 0, 0x7FFF);
		try
		{
			UdpClient client;
			IPEndPoint target;

			if (!string.IsNullOrWhiteSpace(ipAddress)
				&& IPAddress.TryParse(ipAddress.Trim(), out var unicastIp))
			{
				// --- Unicast to controller IP ---
				target = new IPEndPoint(unicastIp, ArtNetPort);
				client = new UdpClient(new IPEndPoint(localNic ?? IPAddress.Any, 0));
				client.Client.SetSocketOption(SocketOptionLevel.Socket,
											  SocketOptionName.IpTimeToLive, true);
			}
			else
			{
				// --- Subnet broadcast fallback ---
				target = new IPEndPoint(IPAddress.Broadcast, ArtNetPort);
				client = new UdpClient(new IPEndPoint(localNic ?? IPAddress.Any, 0));
				client.EnableBroadcast = true;
			}

			return new UniverseConfig(dmxUniverse, artNetUniverse, target, client);
		}
		catch { return null; }
	}

	private void DisposeUniverses()
	{
		foreach (var cfg in _universes) cfg.Socket.Dispose();
		_universes.Clear();
	}

	public void Dispose() => DisposeUniverses();

	// ------------------------------------------------------------------
	// ArtDmx packet constant
	// ------------------------------------------------------------------
	private static readonly byte[] ArtNetId =
		System.Text.Encoding.ASCII.GetBytes("Art-Net\0");

	private sealed record UniverseConfig(
		int DmxUniverse,
		int ArtNetUniverse,
		IPEndPoint Target,
		UdpClient Socket);
}
