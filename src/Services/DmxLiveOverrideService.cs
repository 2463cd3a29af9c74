namespace CueDirector.Services;

/// <summary>
/// Live per-channel DMX overrides (key = "DmxUniverse:Address", as DmxStateService.Key)
/// laid over the cue state until cleared. A cleared channel that the next cue state
/// does not name goes back to 0 on the next ApplyTo, so it does not stay lit.
/// </summary>
public sealed class DmxLiveOverrideService
{
	private readonly Dictionary<string, byte> _values = new(StringComparer.Ordinal);
	private readonly HashSet<string> _released = new(StringComparer.Ordinal);

	public IReadOnlyDictionary<string, byte> Values => _values;

	/// <summary>Raised after an override is set or the overrides are cleared.</summary>
	public event Action? Changed;

	public void Set(string key, byte value)
	{
		lock (_values)
		{
			_values[key] = value;
			_released.Remove(key);
		}
		Changed?.Invoke();
	}

	public void ClearAll()
	{
		lock (_values)
		{
			if (_values.Count == 0) return;
			_released.UnionWith(_values.Keys);
			_values.Clear();
		}
		Changed?.Invoke();
	}

	/// <summary>A new state: the cue state with the overrides on top.</summary>
	public Dictionary<string, byte> ApplyTo(Dictionary<string, byte> cueState)
	{
		var state = new Dictionary<string, byte>(cueState, StringComparer.Ordinal);
		lock (_values)
		{
			foreach (var key in _released) state.TryAdd(key, 0);
			_released.Clear();
			foreach (var (key, value) in _values) state[key] = value;
		}
		return state;
	}
}
