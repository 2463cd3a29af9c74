using System;
using System.ComponentModel;
using System.Windows.Media;

namespace CueDirector.Views;

/// <summary>
/// A row of the Stage Plot lists. IsPlaced notifies so the row's remove mark
/// appears and disappears as its token goes on and off the stage.
/// </summary>
public abstract class PlotRowVM : INotifyPropertyChanged
{
    public Guid   Id           { get; init; }
    public string ChannelLabel { get; init; } = "";

    private bool _isPlaced;
    public bool IsPlaced
    {
        get => _isPlaced;
        // Raises PropertyChanged on every assignment, even when the value is unchanged, so a
        // reassignment always refreshes the row's remove mark.
        set { _isPlaced = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPlaced))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>A patched fixture in the Stage Plot list ("U1·001", profile name, location).</summary>
public sealed class FixtureRowVM : PlotRowVM
{
    public string          FixtureName { get; init; } = "";
    public string?         Location    { get; init; }
    /// <summary>
    /// Gray is only the fallback. Rows built by the Stage Plot screen always set this to the
    /// profile's palette color.
    /// </summary>
    public SolidColorBrush AccentBrush { get; init; } = new(Colors.Gray);
}

/// <summary>A pixel strand in the Stage Plot list ("U3" or "U3-4").</summary>
public sealed class PixelStrandRowVM : PlotRowVM
{
    public string Name { get; init; } = "";
}
