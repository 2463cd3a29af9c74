using System.Net;
using System.Net.Sockets;

namespace CueDirector.Services;

/// <summary>
/// sACN (E1.31) listener for the given universes: joins each universe's multicast
/// group on the chosen adapter and also takes unicast packets sent to port 5568.
/// DataReceived fires on a background thread with the universe and a fresh 512-slot array.
/// </summary>
public sealed class SacnReceiver
{
	private UdpClient? _client;

	public event Action<int, byte[]>? DataReceived;

	public void Start(IEnumerable<int> universes, IPAddress? nic)
	{
		Stop();
		var wanted = universes.Where(u => u is >= 1 and <= 63999).ToHashSet();

		var client = new UdpClient(AddressFamily.InterNetwork);
		client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
		client.Client.Bind(new IPEndPoint(IPAddress.Any, DmxPacketBuilder.SacnPort));
		foreach (var universe in wanted)
		{
			// An adapter without multicast still receives unicast sACN.
			try { client.JoinMulticastGroup(DmxPacketBuilder.SacnMulticastAddress(universe), nic ?? IPAddress.Any); }
			catch (SocketException) { }
		}
		_client = client;
		_ = ReceiveLoopAsync(client, wanted);
	}

	/// <summary>Close the socket; safe to call when not started or already stopped.</summary>
	public void Stop()
	{
		var client = _client;
		_client = null;
		client?.Dispose();
	}

	private async Task ReceiveLoopAsync(UdpClient client, HashSet<int> wanted)
	{
		while (true)
		{
			UdpReceiveResult result;
			try { result = await client.ReceiveAsync().ConfigureAwait(false); }
			catch (SocketException) when (_client == client) { continue; }   // e.g. ICMP port unreachable
			catch { return; }                                                // stopped

			if (DmxPacketBuilder.TryParseE131(result.Buffer, out int universe, out var dmx512)
				&& wanted.Contains(universe))
				DataReceived?.Invoke(universe, dmx512);
		}
	}
}
