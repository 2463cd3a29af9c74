using CueDirector.Models;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace CueDirector.Services;

/// <summary>
/// sACN (E1.31) transmit service. Sends one data packet per configured DMX universe
/// when the output state changes, and re-sends the last frames every second once
/// output has started (E1.31 receivers drop a source after 2.5 s of silence).
/// Each entry targets a controller IP (unicast) or the universe's multicast group
/// 239.255.hi.lo when no IP is set. Runs only when App.Current.IsLicensed is true.
/// </summary>
public sealed class SacnService : IDisposable
{
	/// <summary>Component identifier: the same for this machine on every run.</summary>
	private static readonly byte[] Cid =
		MD5.HashData(Encoding.UTF8.GetBytes("CueDirector sACN " + Environment.MachineName));

	private bool _enabled = false;
	private string _sourceName = "CueDirector";
	private byte _priority = 100;

	private readonly List<UniverseConfig> _universes = new();
	private readonly DmxUniverseBuffers _dmxState = new();
	private Timer? _keepAlive;

	/// <summary>
	/// Apply AppSettings. Rebuilds one UDP socket per sACN universe entry
	/// (DMX universe → sACN universe number 1-63999, optional unicast IP), as
	/// AppSettings.EffectiveSacnUniverses gives them.
	/// </summary>
	public void Configure(AppSettings settings)
	{
		lock (_universes)
		{
			DisposeUniverses();
			_enabled = settings.SacnEnabled;
			if (!_enabled) return;
			_sourceName = settings.SacnSourceName;
			_priority = settings.SacnPriority;

			IPAddress? localNic = null;
			if (!string.IsNullOrWhiteSpace(settings.SacnNetworkAdapter))
				IPAddress.TryParse(settings.SacnNetworkAdapter.Trim(), out localNic);

			foreach (var entry in settings.EffectiveSacnUniverses())
			{
				var cfg = BuildUniverse(entry, localNic);
				if (cfg is not null) _universes.Add(cfg);
			}
		}
	}

	/// <summary>
	/// Incorporate a new output state snapshot (key = "DmxUniverse:Address") and
	/// transmit immediately for each configured DMX universe.
	/// </summary>
	public void SendState(Dictionary<string, byte> state)
	{
		if (!_enabled || _universes.Count == 0 || !App.Current.IsLicensed) return;
		lock (_universes)
		{
			_dmxState.Merge(state);
			SendAll();
		}
	}

	/// <summary>Transmit a blackout frame for all configured universes (all channels = 0).</summary>
	public void SendBlackout()
	{
		if (!_enabled || _universes.Count == 0 || !App.Current.IsLicensed) return;
		lock (_universes)
		{
			_dmxState.Clear();
			SendAll();
		}
	}

	private void SendAll()
	{
		foreach (var cfg in _universes)
		{
			var packet = DmxPacketBuilder.BuildE131(Cid, _sourceName, _priority, cfg.Sequence++,
				cfg.SacnUniverse, _dmxState.Get(cfg.DmxUniverse));
			try { cfg.Socket.Send(packet, packet.Length, cfg.Target); }
			catch { }
		}
		_keepAlive ??= new Timer(_ => KeepAlive(), null, 1000, 1000);
	}

	private void KeepAlive()
	{
		if (!App.Current.IsLicensed) return;
		lock (_universes) { if (_keepAlive is not null) SendAll(); }
	}

	// ------------------------------------------------------------------
	// Socket management
	// ------------------------------------------------------------------

	/// <summary>
	/// Create a UDP socket for one entry, bound to the chosen adapter. With an IP the
	/// socket targets that controller (unicast); otherwise the universe's multicast
	/// group, sent out of the adapter (IP_MULTICAST_IF).
	/// </summary>
	private static UniverseConfig? BuildUniverse(SacnUniverseEntry entry, IPAddress? localNic)
	{
		int universe = Math.Clamp(entry.SacnUniverseNumber, 1, 63999);
		try
		{
			var client = new UdpClient(new IPEndPoint(localNic ?? IPAddress.Any, 0));
			IPEndPoint target;
			if (!string.IsNullOrWhiteSpace(entry.IpAddress)
				&& IPAddress.TryParse(entry.IpAddress.Trim(), out var unicastIp))
			{
				target = new IPEndPoint(unicastIp, DmxPacketBuilder.SacnPort);
			}
			else
			{
				target = new IPEndPoint(DmxPacketBuilder.SacnMulticastAddress(universe), DmxPacketBuilder.SacnPort);
				if (localNic is not null)
					client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface,
												  localNic.GetAddressBytes());
			}
			return new UniverseConfig(entry.DmxUniverse, universe, target, client);
		}
		catch { return null; }
	}

	private void DisposeUniverses()
	{
		_keepAlive?.Dispose();
		_keepAlive = null;
		foreach (var cfg in _universes) cfg.Socket.Dispose();
		_universes.Clear();
	}

	public void Dispose()
	{
		lock (_universes) DisposeUniverses();
	}

	private sealed record UniverseConfig(
		int DmxUniverse,
		int SacnUniverse,
		IPEndPoint Target,
		UdpClient Socket)
	{
		public byte Sequence { get; set; }
	}
}
