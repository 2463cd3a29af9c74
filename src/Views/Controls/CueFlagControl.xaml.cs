/*
 * Shows one cue as a flag whose fill and label colour reflect the kinds of action the cue carries,
 * and passes Edit clicks and confirmed Delete clicks to listeners as events that carry the cue.
 * The constructor sets the label and colour once. RefreshColor recomputes both from the same cue
 * object after it has been changed. SetHighlight swaps in a fixed highlight brush, and clearing
 * the highlight restores the computed colours through RefreshColor.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CueDirector.Models;

namespace CueDirector.Views.Controls;

public partial class CueFlagControl : UserControl
{
    private static readonly Color LightingColor   = Color.FromRgb(0xFF, 0xA5, 0x00); // #FFA500
    private static readonly Color AudioColor      = Color.FromRgb(0x4A, 0x9E, 0xFF); // #4A9EFF
    private static readonly Color StageColor      = Color.FromRgb(0x00, 0xAA, 0x00); // #00AA00
    private static readonly Color DefaultColor    = Color.FromRgb(0x00, 0xCC, 0x00); // #00CC00
    private static readonly SolidColorBrush PurpleBrush = new(Color.FromRgb(0xAA, 0x33, 0xDD)); // #AA33DD

    public CueFlagControl(CompoundCue cue)
    {
        Cue = cue;
        InitializeComponent();
        CueNumberLabel.Text = cue.Number;
        ApplyColor(cue);
    }

    public CompoundCue Cue { get; }

    /// <summary>Raised when the operator clicks Delete and confirms.</summary>
    public event EventHandler<CompoundCue>? DeleteRequested;

    /// <summary>Raised when the operator clicks Edit Cue.</summary>
    public event EventHandler<CompoundCue>? EditRequested;

    public void RefreshColor()
    {
        ApplyColor(Cue);
        CueNumberLabel.Text = Cue.Number;
    }

    private void ApplyColor(CompoundCue cue)
    {
        // A single brush instance is shared by the arrow and the label, so the two always show the
        // same colours.
        var brush = BuildFlagBrush(cue);
        ArrowShape.Fill = brush;
        CueNumberLabel.Foreground = brush;
    }

    private static Brush BuildFlagBrush(CompoundCue cue)
    {
        // Lighting and audio count as present when their active flag is set or an action object
        // exists. Stage player counts only when an action exists.
        bool hasLighting  = cue.LightsActive || cue.LightingAction != null;
        bool hasAudio     = cue.AudioActive  || cue.AudioAction != null;
        bool hasStagePlayer = cue.StagePlayerAction != null;

        var colors = new List<Color>();
        if (hasLighting)    colors.Add(LightingColor);
        if (hasAudio)       colors.Add(AudioColor);
        if (hasStagePlayer) colors.Add(StageColor);

        // No categories gives the default colour and one gives a solid brush. Two or three go to
        // BuildSplitBrush, so the flag shows every category at once.
        return colors.Count switch
        {
            0 => new SolidColorBrush(DefaultColor),
            1 => new SolidColorBrush(colors[0]),
            _ => BuildSplitBrush(colors),
        };
    }

    private static LinearGradientBrush BuildSplitBrush(List<Color> colors)
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        // Each colour gets two stops at the edges of its band, so the bands meet as hard edges
        // instead of blending. With three colours the step is 1/3, and the stops fall at 0 to 1/3,
        // 1/3 to 2/3 and 2/3 to 1.
        double step = 1.0 / colors.Count;
        for (int i = 0; i < colors.Count; i++)
        {
            brush.GradientStops.Add(new GradientStop(colors[i], i * step));
            brush.GradientStops.Add(new GradientStop(colors[i], (i + 1) * step));
        }
        return brush;
    }

    private void EditCue_Click(object sender, RoutedEventArgs e) => EditRequested?.Invoke(this, Cue);

    private void DeleteCue_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            $"Delete cue {Cue.Number}?",
            "Confirm Delete",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Only a Yes answer raises DeleteRequested. Any other answer leaves the cue and the
        // listeners untouched.
        if (result == MessageBoxResult.Yes)
            DeleteRequested?.Invoke(this, Cue);
    }

    /// <summary>Highlights this cue as the currently playing cue.</summary>
    public void SetHighlight(bool highlight)
    {
        if (highlight)
        {
            // The shared static PurpleBrush replaces both brushes. The cue's own colours come back
            // only when SetHighlight(false) or RefreshColor runs.
            ArrowShape.Fill = PurpleBrush;
            CueNumberLabel.Foreground = PurpleBrush;
        }
        else
        {
            RefreshColor();
        }
    }
}
