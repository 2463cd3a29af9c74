using System.Text.Json;
using System.Text.Json.Serialization;
using CueDirector.Models;

namespace CueDirector.Services;

/// <summary>
/// A row in the plot-pixel list summary.
/// </summary>
/// <param name="Name">Label of the pixel.</param>
/// <param name="X">Pixel X position.</param>
/// <param name="Y">Pixel Y position.</param>
public readonly record struct PlotPixelStrandSummary(string Name, double X, double Y);

/// <summary>
/// A flat per-channel summary row in a fixture profile's mode.
/// </summary>
/// <param name="Offset">Channel index into the mode's channel array.</param>
/// <param name="Name">Channel name.</param>
/// <param name="ChannelType">Fixture profile channel type.</param>
/// <param name="RangeStart">Lower bound of the channel's value range.</param>
/// <param name="RangeEnd">Upper bound of the channel's value range.</param>
/// <param name="Value">Live channel value.</param>
public readonly record struct FixtureChannelSummary(
    int Offset,
    string Name,
    string ChannelType,
    int RangeStart,
    int RangeEnd,
    int Value);
