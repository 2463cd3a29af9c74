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

/// <summary>
/// A row in the phone remote's cue list.
/// </summary>
/// <param name="Id">Cue id.</param>
/// <param name="Number">Cue number as shown.</param>
/// <param name="Label">Cue name or media summary.</param>
/// <param name="Lights">Cue has lights.</param>
/// <param name="Audio">Cue has audio.</param>
/// <param name="Video">Cue has video.</param>
/// <param name="Timeline">Cue has a timeline.</param>
/// <param name="Fx">Cue has mic changes.</param>
/// <param name="Ptz">Cue has PTZ moves.</param>
public readonly record struct CueSummary(Guid Id, string Number, string Label,
    bool Lights, bool Audio, bool Video, bool Timeline, bool Fx, bool Ptz);

/// <summary>
/// A strip on the phone remote's mixer page.
/// </summary>
/// <param name="Id">X32 channel id ("ch/01", "main/st").</param>
/// <param name="Name">Strip name.</param>
/// <param name="Ensemble">Selected by the Ensemble button.</param>
public readonly record struct MixerChannelSummary(string Id, string Name, bool Ensemble);

/// <summary>
/// A stage plot graphic on the phone remote's plot page.
/// </summary>
/// <param name="TypeKey">Plot icon key.</param>
/// <param name="X">Centre X.</param>
/// <param name="Y">Centre Y.</param>
/// <param name="Width">Drawn width.</param>
/// <param name="Height">Drawn height.</param>
/// <param name="Rotation">Rotation in degrees.</param>
/// <param name="FlipH">Mirrored horizontally.</param>
/// <param name="FlipV">Mirrored vertically.</param>
public readonly record struct PlotElementSummary(string TypeKey, double X, double Y, double Width, double Height,
    double Rotation, bool FlipH, bool FlipV);

/// <summary>
/// A fixture on the phone remote's plot page.
/// </summary>
/// <param name="Id">Fixture instance id.</param>
/// <param name="Name">Fixture label.</param>
/// <param name="X">Plot X.</param>
/// <param name="Y">Plot Y.</param>
public readonly record struct PlotFixtureSummary(Guid Id, string Name, double X, double Y);
