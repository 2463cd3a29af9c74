namespace CueDirector.Services;

/// <summary>
/// 512-slot DMX buffer per DMX universe. Output states keyed "Universe:Address"
/// (DmxStateService.Key) are merged in, so a partial state only changes the
/// channels it names. Malformed keys and addresses outside 1-512 are skipped.
/// </summary>
public sealed class DmxUniverseBuffers
{
	private readonly Dictionary<int, byte[]> _buffers = new();

	public void Merge(Dictionary<string, byte> state)
	{
		foreach (var (key, val) in state)
		{
			var parts = key.Split(':');
			if (parts.Length != 2
				|| !int.TryParse(parts[0], out int universe)
				|| !int.TryParse(parts[1], out int addr)
				|| addr < 1 || addr > 512) continue;
			Get(universe)[addr - 1] = val;
		}
	}

	/// <summary>The universe's buffer (all zero until a state names it).</summary>
	public byte[] Get(int universe)
	{
		if (!_buffers.TryGetValue(universe, out var buf))
			_buffers[universe] = buf = new byte[512];
		return buf;
	}

	/// <summary>Set every channel of every universe to 0.</summary>
	public void Clear()
	{
		foreach (var buf in _buffers.Values)
			Array.Clear(buf);
	}
}
