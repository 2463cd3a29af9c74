using NAudio.Wave;

namespace CueDirector.Services;

/// <summary>
/// The machine's audio devices by the names saved in AppSettings (WinMM, through NAudio).
/// </summary>
public static class AudioDevices
{
    public static List<string> PlaybackNames() =>
        Enumerable.Range(0, WaveOut.DeviceCount).Select(i => WaveOut.GetCapabilities(i).ProductName).ToList();

    public static List<string> InputNames() =>
        Enumerable.Range(0, WaveIn.DeviceCount).Select(i => WaveIn.GetCapabilities(i).ProductName).ToList();

    /// <summary>WaveOut device number of the chosen playback device; -1 (system default) when none is chosen or it is absent.</summary>
    public static int PlaybackDeviceNumber => PlaybackNames().IndexOf(App.Current.Settings.AudioPlaybackDeviceName);
}
