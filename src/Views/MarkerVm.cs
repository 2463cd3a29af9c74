/*
 * Provides two small display wrappers for binding. AudioFileItem exposes the bare file name of a
 * path. MarkerVm wraps a TimelineMarker, writes note edits through to it and raises change
 * notifications so bound list rows update.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CueDirector.Models;

namespace CueDirector.Views;

/// <summary>Audio file entry that exposes its file name for display.</summary>
public sealed record AudioFileItem(string FilePath)
{
    public string FileName => Path.GetFileName(FilePath);
}

/// <summary>Wrapper that gives list items a live time readout.</summary>
public sealed class MarkerVm(TimelineMarker marker) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public TimelineMarker Marker { get; } = marker;
    /// <summary>
    /// Computed on every read. Bindings only learn of a new time when a caller invokes
    /// NotifyTimeChanged, because nothing here watches Marker.TimeSeconds.
    /// </summary>
    public string TimeDisplay => TimelineEditorPanel.FormatTime(Marker.TimeSeconds);
    public string Note
    {
        get => Marker.Note;
        set
        {
            // Skipping equal values avoids writing the marker and raising a notification for an
            // edit that changes nothing.
            if (Marker.Note == value) return;
            Marker.Note = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Note)));
        }
    }
    public void NotifyTimeChanged()
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TimeDisplay)));
}
