using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace CueDirector.Views;

/// <summary>
/// ViewModel wrapper for CompoundCue to enable INotifyPropertyChanged
/// </summary>
public sealed class CueListItemVm : INotifyPropertyChanged
{
    private bool _isEditable;
    private bool _isActive;
    
    public CueListItemVm(CueDirector.Models.CompoundCue cue)
    {
        Cue = cue;
        _isEditable = true; // Default to editable
    }
    
    public CueDirector.Models.CompoundCue Cue { get; }
    
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Whether this cue row can be edited
    /// </summary>
    public bool IsEditable
    {
        get => _isEditable;
        set
        {
            if (_isEditable != value)
            {
                _isEditable = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEditable)));
            }
        }
    }
    
    public string CueNumber => Cue.Number;
    
    /// <summary>
    /// ScriptPage is zero-based, so 0 displays as "p.1".
    /// </summary>
    public string PageDisplay => $"p.{Cue.ScriptPage + 1}";
    
    /// <summary>
    /// Whether this cue is the currently active cue (triggered and running)
    /// </summary>
    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive != value)
            {
                _isActive = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
            }
        }
    }
    
    public string StatusDisplay => Cue.Status.ToString();

    /// <summary>
    /// Cue Name field. Shows Cue.Label (editable). Falls back to MediaSummary when Label is empty.
    /// Setting always writes to Cue.Label so the name is always saved explicitly.
    /// </summary>
    public string Notes
    {
        // With no label and no media, this returns an empty string.
        get => !string.IsNullOrEmpty(Cue.Label) ? Cue.Label : MediaSummary;
        set
        {
            // Null becomes empty, and input is cut to 50 characters, so a 60-character entry keeps
            // its first 50.
            var newLabel = (value ?? string.Empty).Substring(0, Math.Min(value?.Length ?? 0, 50));
            // Guard against side-effect writes (e.g. MediaSummary updating Notes during ClearAudio)
            if (string.IsNullOrEmpty(Cue.Label) && newLabel == MediaSummary) return;
            // Only write if the value actually changed
            if (Cue.Label == newLabel) return;
            // An empty value stores an empty label, so Notes falls back to MediaSummary and
            // NotesIsLabel becomes false.
            Cue.Label = newLabel;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Notes)));
            // NotesIsLabel depends on Cue.Label, so it is raised along with Notes.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotesIsLabel)));
            DataChanged?.Invoke();
        }
    }

    // Truncation/video-number helpers for MediaSummary tooltip
    private static string Trunc(string s) => s.Length > 15 ? s[..15] + "…" : s;
    /// <summary>
    /// Keeps only the leading digits of a video name, so "042_intro.mp4" gives "042". A name that
    /// does not start with a digit is cut like the other names instead.
    /// </summary>
    private static string VideoNum(string s)
    {
        int end = 0;
        while (end < s.Length && char.IsDigit(s[end])) end++;
        return end > 0 ? s[..end] : Trunc(s);
    }

    public string MediaSummary
    {
        get
        {
            string? audio = Cue.AudioFileName;
            string? video = Cue.VideoFileName;
            // The timeline file appears only while the timeline is active. ClearTimeline therefore
            // drops it from the summary even though the path is kept.
            string? timeline = Cue.TimelineActive
                ? System.IO.Path.GetFileNameWithoutExtension(Cue.TimelineAudioFilePath)
                : null;

            // Blackout alone is enough to produce a summary.
            if (string.IsNullOrEmpty(audio) && string.IsNullOrEmpty(video) &&
                string.IsNullOrEmpty(timeline) && !Cue.VideoBlackout)
                return string.Empty;

            // Parts appear in a fixed order (blackout, audio, video, timeline) joined by " // ".
            // For example, blackout plus audio "Overture.wav" gives "⬤ Blackout // ♫
            // Overture.wav". The screen-2 video name is never listed.
            var parts = new System.Collections.Generic.List<string>();
            if (Cue.VideoBlackout) parts.Add("⬤ Blackout");
            if (!string.IsNullOrEmpty(audio))    parts.Add("♫ " + Trunc(audio));
            if (!string.IsNullOrEmpty(video))    parts.Add("▶ "  + VideoNum(video));
            if (!string.IsNullOrEmpty(timeline)) parts.Add("🎵 " + Trunc(timeline));

            return string.Join(" // ", parts);
        }
    }

    /// <summary>
    /// The tooltip prefers the media summary even when a label is set. The hint appears only when
    /// there is no media.
    /// </summary>
    public string NotesToolTip => MediaSummary is { Length: > 0 } s ? s : "Enter a note (max 50 characters)";

    /// <summary>True when Notes is showing Cue.Label (manual note). False when auto-showing MediaSummary.</summary>
    public bool NotesIsLabel => !string.IsNullOrEmpty(Cue.Label);

    /// <summary>
    /// An unchanged name does nothing. A non-empty name switches audio on by writing the model
    /// directly, so CanToggleType and TypeToggled are not consulted. A null name leaves the flag as
    /// it is.
    /// </summary>
    public void SetAudioFile(string? name)
    {
        if (Cue.AudioFileName == name) return;
        Cue.AudioFileName = name;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Notes)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MediaSummary)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotesToolTip)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotesIsLabel)));
        // Auto-enable the type when a file is loaded
        if (!string.IsNullOrEmpty(name) && !Cue.AudioActive)
        {
            Cue.AudioActive = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AudioActive)));
        }
        DataChanged?.Invoke();
    }

    /// <summary>
    /// Switches VideoActive on in the same direct way as SetAudioFile does for audio.
    /// </summary>
    public void SetVideoFile(string? name)
    {
        if (Cue.VideoFileName == name) return;
        Cue.VideoFileName = name;
        // Clear blackout when loading a real video — the operator loaded a file
        // because they want video content; blackout should start off.
        Cue.VideoBlackout = false;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Notes)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MediaSummary)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotesToolTip)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotesIsLabel)));
        // Auto-enable the type when a file is loaded
        if (!string.IsNullOrEmpty(name) && !Cue.VideoActive)
        {
            Cue.VideoActive = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VideoActive)));
        }
        DataChanged?.Invoke();
    }

    public void SetVideo2File(string? name)
    {
        if (Cue.VideoScreen2FileName == name) return;
        // Unlike the screen-1 setter, this does not switch VideoActive on.
        Cue.VideoScreen2FileName = name;
        // Clear blackout when loading a real video — the operator loaded a file
        // because they want video content; blackout should start off.
        Cue.VideoBlackout = false;
        // Clearing blackout changes MediaSummary, so the display is refreshed even though this
        // file name does not appear in it.
        RefreshNotesDisplay();
        DataChanged?.Invoke();
    }

    public bool LightsActive
    {
        get => Cue.LightsActive;
        set
        {
            // Comparing with false means an unset CanToggleType allows every toggle. Raising
            // PropertyChanged without changing the value makes the bound control read back the old
            // state.
            if (CanToggleType?.Invoke("LightsActive") == false)
            {
                // Restore original value — toggle is blocked
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LightsActive)));
                return;
            }
            // Lights cannot be switched off through this setter; only ClearLights and
            // ForceLightsActiveOff turn them off. The refused attempt still reports TypeToggled so
            // the host can react to it.
            if (!value && Cue.LightsActive)
            {
                // Trying to toggle off - revert the UI and don't allow it
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LightsActive)));
                // Call TypeToggled to trigger the mutual exclusion check
                TypeToggled?.Invoke("LightsActive");
                return;
            }

            if (Cue.LightsActive == value) return;
            Cue.LightsActive = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LightsActive)));
            // Reported only when lights are switched on.
            if (value) TypeToggled?.Invoke("LightsActive");
            DataChanged?.Invoke();
        }
    }

    // Clears lights data and deactivates lights on this cue
    public void ClearLights()
    {
        // Writes the flag directly, since the LightsActive setter would refuse to switch it off.
        Cue.LightingFixtureIds = null;
        Cue.LightingAction = null;
        Cue.DmxDelta.Clear();
        Cue.LightsActive = false;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LightsActive)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Notes)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MediaSummary)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotesToolTip)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotesIsLabel)));
        DataChanged?.Invoke();
    }
    
    /// <summary>Forcibly deactivates lights on this cue without toggling other types.</summary>
    public void ForceLightsActiveOff()
    {
        // Skips CanToggleType and TypeToggled, and keeps the fixtures, action and DMX changes that
        // ClearLights removes.
        if (!Cue.LightsActive) return;
        Cue.LightsActive = false;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LightsActive)));
        DataChanged?.Invoke();
    }

    public void ClearAudio()
    {
        Cue.AudioFileName = null;
        Cue.AudioAction = null;
        Cue.AudioActive = false;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AudioActive)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Notes)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MediaSummary)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotesToolTip)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotesIsLabel)));
        DataChanged?.Invoke();
    }

    /// <summary>
    /// VideoBlackout is left as it is, so the summary can still show Blackout afterwards.
    /// </summary>
    public void ClearVideo()
    {
        Cue.VideoFileName = null;
        Cue.VideoScreen2FileName = null;
        Cue.VideoLoop1 = 0;
        Cue.VideoLoop2 = 0;
        Cue.VideoActive = false;
        Cue.StagePlayerAction = null;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VideoActive)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Notes)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MediaSummary)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotesToolTip)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotesIsLabel)));
        DataChanged?.Invoke();
    }

    /// <summary>
    /// Only the flag is cleared; the timeline file path stays on the model.
    /// </summary>
    public void ClearTimeline()
    {
        Cue.TimelineActive = false;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TimelineActive)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Notes)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MediaSummary)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotesToolTip)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotesIsLabel)));
        DataChanged?.Invoke();
    }

    /// <summary>
    /// Raises the notifications without writing anything or calling DataChanged, for use after
    /// Cue.TimelineActive has been changed on the model directly.
    /// </summary>
    public void NotifyTimelineActive()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TimelineActive)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Notes)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MediaSummary)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotesToolTip)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotesIsLabel)));
    }

    public void RefreshNotesDisplay()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Notes)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MediaSummary)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotesToolTip)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotesIsLabel)));
    }

    /// <summary>
    /// FX and PTZ do not feed MediaSummary, so clearing them raises only their own flag.
    /// </summary>
    public void ClearFx()
    {
        Cue.FxActive = false;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FxActive)));
        DataChanged?.Invoke();
    }

    public void ClearPtz()
    {
        Cue.PtzActive = false;
        Cue.PtzChanges.Clear();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PtzActive)));
        DataChanged?.Invoke();
    }
    
    public bool AudioActive
    {
        get => Cue.AudioActive;
        set
        {
            if (CanToggleType?.Invoke("AudioActive") == false)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AudioActive)));
                return;
            }
            
            // Prevent toggling off while an audio file is loaded
            // When no file is loaded, allow toggling off (no mutual exclusion check needed)
            if (!value && !string.IsNullOrWhiteSpace(Cue.AudioFileName))
            {
                // Trying to toggle off with an audio file loaded - revert UI and don't allow it
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AudioActive)));
                // Call TypeToggled to trigger the mutual exclusion/hit zone check
                TypeToggled?.Invoke("AudioActive");
                return;
            }

            // Reached when switching on, or when switching off with no file loaded. A
            // whitespace-only name counts as no file here, although MediaSummary tests
            // IsNullOrEmpty and would still list it.
            if (Cue.AudioActive == value) return;
            Cue.AudioActive = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AudioActive)));
            if (value)
            {
                TypeToggled?.Invoke("AudioActive");
            }
            DataChanged?.Invoke();
        }
    }
    
    public bool VideoActive
    {
        get => Cue.VideoActive;
        set
        {
            if (CanToggleType?.Invoke("VideoActive") == false)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VideoActive)));
                return;
            }
            
            // Prevent toggling off while a video file is loaded
            // When no file is loaded, allow toggling off (no mutual exclusion check needed)
            if (!value && !string.IsNullOrWhiteSpace(Cue.VideoFileName))
            {
                // Trying to toggle off with a video file loaded - revert UI and don't allow it
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VideoActive)));
                // Call TypeToggled to trigger the mutual exclusion/hit zone check
                TypeToggled?.Invoke("VideoActive");
                return;
            }

            // Only the screen-1 file blocks switching off, so a screen-2 file on its own does not.
            if (Cue.VideoActive == value) return;
            Cue.VideoActive = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VideoActive)));
            if (value)
            {
                TypeToggled?.Invoke("VideoActive");
            }
            DataChanged?.Invoke();
        }
    }

    /// <summary>
    /// Internal callback when a type is toggled.
    /// </summary>
    internal Action<string>? TypeToggled { get; set; }
    
    /// <summary>
    /// Internal callback to check if toggle is allowed.
    /// Returns false to block the toggle.
    /// </summary>
    internal Func<string, bool>? CanToggleType { get; set; }
    
    /// <summary>
    /// Internal callback when data properties change (for saving).
    /// </summary>
    internal Action? DataChanged { get; set; }
    
    public bool TimelineActive
    {
        get => Cue.TimelineActive;
        set
        {
            if (CanToggleType?.Invoke("TimelineActive") == false)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TimelineActive)));
                return;
            }
            
            // As with lights, once the timeline is on, only ClearTimeline turns it off.
            if (!value && Cue.TimelineActive)
            {
                // Trying to toggle off - revert the UI and don't allow it
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TimelineActive)));
                // Call TypeToggled to trigger the mutual exclusion check
                TypeToggled?.Invoke("TimelineActive");
                return;
            }

            if (Cue.TimelineActive == value) return;
            Cue.TimelineActive = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TimelineActive)));
            // Reaching here means value is true, because switching off returned earlier. This
            // therefore reports only activations, as the other setters do.
            TypeToggled?.Invoke("TimelineActive");
            DataChanged?.Invoke();
        }
    }
    
    public bool FxActive
    {
        get => Cue.FxActive;
        set
        {
            if (CanToggleType?.Invoke("FxActive") == false)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FxActive)));
                return;
            }
            
            // Once FX is on, only ClearFx turns it off.
            if (!value && Cue.FxActive)
            {
                // Trying to toggle off - revert the UI and don't allow it
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FxActive)));
                // Call TypeToggled to trigger the mutual exclusion check
                TypeToggled?.Invoke("FxActive");
                return;
            }

            if (Cue.FxActive == value) return;
            Cue.FxActive = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FxActive)));
            TypeToggled?.Invoke("FxActive");
            DataChanged?.Invoke();
        }
    }
    
    public bool PtzActive
    {
        get => Cue.PtzActive;
        set
        {
            if (CanToggleType?.Invoke("PtzActive") == false)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PtzActive)));
                return;
            }
            
            // Once PTZ is on, only ClearPtz turns it off.
            if (!value && Cue.PtzActive)
            {
                // Trying to toggle off - revert the UI and don't allow it
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PtzActive)));
                // Call TypeToggled to trigger the mutual exclusion check
                TypeToggled?.Invoke("PtzActive");
                return;
            }

            if (Cue.PtzActive == value) return;
            Cue.PtzActive = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PtzActive)));
            TypeToggled?.Invoke("PtzActive");
            DataChanged?.Invoke();
        }
    }
}
