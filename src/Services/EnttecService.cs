using CueDirector.Models;
using System.IO.Ports;

namespace CueDirector.Services;

/// <summary>
/// Enttec DMX USB Pro output. Each device drives one DMX universe: the port in
/// EnttecUniverse1Port carries DMX universe 1, EnttecUniverse2Port universe 2.
/// A port is opened on the first send and, when a write fails (device unplugged),
/// closed and opened again on the next send. Runs only when App.Current.IsLicensed is true.
/// </summary>
public sealed class EnttecService : IDisposable
{
	private bool _enabled = false;

	private readonly List<PortConfig> _ports = new();
	private readonly DmxUniverseBuffers _dmxState = new();

	/// <summary>Apply AppSettings. Closes any open ports; they reopen on the next send.</summary>
	public void Configure(AppSettings settings)
	{
		lock (_ports)
		{
			DisposePorts();
			_enabled = settings.EnttecEnabled;
			if (!_enabled) return;
			foreach (var (universe, port) in new[] { (1, settings.EnttecUniverse1Port), (2, settings.EnttecUniverse2Port) })
				if (!string.IsNullOrWhiteSpace(port))
					_ports.Add(new PortConfig(universe, port.Trim()));
		}
	}

	/// <summary>
	/// Incorporate a new output state snapshot (key = "DmxUniverse:Address") and
	/// write a full frame to each configured device.
	/// </summary>
	public void SendState(Dictionary<string, byte> state)
	{
		if (!_enabled || _ports.Count == 0 || !App.Current.IsLicensed) return;
		lock (_ports)
		{
			_dmxState.Merge(state);
			foreach (var cfg in _ports)
			{
				var frame = DmxPacketBuilder.BuildUsbProDmx(_dmxState.Get(cfg.DmxUniverse));
				try
				{
					if (cfg.Serial is null)
					{
						cfg.Serial = new SerialPort(cfg.PortName, 57600, Parity.None, 8, StopBits.Two) { WriteTimeout = 500 };
						cfg.Serial.Open();
					}
					cfg.Serial.Write(frame, 0, frame.Length);
				}
				catch
				{
					// Missing, busy or unplugged device: drop the handle and retry next send.
					Close(cfg.Serial);
					cfg.Serial = null;
				}
			}
		}
	}

	/// <summary>Write a blackout frame to each configured device (all channels = 0).</summary>
	public void SendBlackout()
	{
		lock (_ports) _dmxState.Clear();
		SendState(new());
	}

	private void DisposePorts()
	{
		foreach (var cfg in _ports) Close(cfg.Serial);
		_ports.Clear();
	}

	// Closing a port whose USB device was pulled throws (IOException / UnauthorizedAccessException).
	private static void Close(SerialPort? port)
	{
		try { port?.Dispose(); } catch { }
	}

	public void Dispose()
	{
		lock (_ports) DisposePorts();
	}

	private sealed record PortConfig(int DmxUniverse, string PortName)
	{
		public SerialPort? Serial { get; set; }
	}
}
