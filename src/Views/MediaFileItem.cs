/*
 * Describes one media file for a selector list. The constructor derives a name, an image flag and
 * an optional leading cue number from the path, and the remaining properties turn these into sort
 * ranks, labels, badges and color strings for display. ParseName does the number split and is
 * public and static, so it can be used without an instance. SetVerified is called later, once the
 * file has been opened, and raises PropertyChanged so the duration and status icon refresh.
 */
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;

namespace CueDirector.Views;

public sealed class MediaFileItem : INotifyPropertyChanged
{
    public string FilePath { get; }
    public string Name { get; }
    public bool IsImage { get; }

    public bool HasNumber { get; }
    public int Number { get; }
    public string Suffix { get; }

    public MediaCategory Category { get; }
    /// <summary>
    /// Sort key that puts music first, sound effects second and every other category last.
    /// </summary>
    public int CategoryRank =>
        Category switch
        {
            MediaCategory.Music => 0,
            MediaCategory.SoundEffects => 1,
            _ => 2
        };

    public string CategoryLabel =>
        Category switch
        {
            MediaCategory.Music => "Music",
            MediaCategory.SoundEffects => "Sound Effects",
            _ => "Other"
        };
    
    public string DisplayLabel { get; }

    // ── Row display in MediaSelectorPanel's file list ─────────────────
    public string FileType => Path.GetExtension(FilePath).TrimStart('.').ToUpperInvariant();
    /// <summary>
    /// Pads to three digits, so 7 shows as "007"; numbers of four or more digits show in full, and
    /// unnumbered files show a dash.
    /// </summary>
    public string NumberDisplay => HasNumber ? Number.ToString("D3") : "—";
    /// <summary>
    /// Images get their own badge whatever their category; other-category files fall back to their
    /// upper-cased extension, such as "WAV".
    /// </summary>
    public string TypeBadge => IsImage ? "IMG" : Category switch
    {
        MediaCategory.Music => "MUS",
        MediaCategory.SoundEffects => "SFX",
        _ => FileType,
    };
    public string TypeBadgeFg => IsImage ? "#C792EA" : Category switch
    {
        MediaCategory.Music => "#82AAFF",
        MediaCategory.SoundEffects => "#FFCB6B",
        _ => "#8992A3",
    };

    /// <summary>Length as m:ss once <see cref="SetVerified"/> has read the file.</summary>
    public string Duration { get; private set; } = "";
    /// <summary>Null until the file has been opened; then whether it decodes.</summary>
    public bool? Verified { get; private set; }
    public string VerificationIcon => Verified switch { true => "✓", false => "⚠", null => "…" };
    public string VerificationIconColor => Verified switch { true => "#4CAF50", false => "#FFA726", null => "#8992A3" };
    public string VerificationTooltip { get; private set; } = "Checking…";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Records what opening the file for playback gave: its length, or why it failed.</summary>
    public void SetVerified(TimeSpan? length, string? error)
    {
        // A null error counts as success even when no length was read; the duration then stays
        // empty.
        Verified = error == null;
        // Whole minutes can pass 59, so 75 minutes reads "75:00", and 125 seconds reads "2:05".
        Duration = length is { } t ? $"{(int)t.TotalMinutes}:{t.Seconds:D2}" : "";
        VerificationTooltip = error ?? "Ready to play";
        // Verified itself isn't announced; the icon and color that derive from it are.
        foreach (var name in new[] { nameof(Duration), nameof(VerificationIcon), nameof(VerificationIconColor), nameof(VerificationTooltip) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // numbers + lexography for file name. 
    private static readonly Regex NumberedNameRegex = new(
        @"^(\d+)([A-Za-z]*)[\s_\-\.]*(.*)$",
        RegexOptions.Compiled);

    // allowed image files types
    internal static readonly string[] ImageExts = {".png", ".jpg", ".jpeg", ".gif", ".bmp"};


    public MediaFileItem(string filePath, MediaCategory category = MediaCategory.Other)
    {
        FilePath = filePath;
        Name = Path.GetFileNameWithoutExtension(filePath);
        // The extension is lower-cased before the lookup, so ".PNG" counts as an image.
        IsImage = ImageExts.Contains(Path.GetExtension(filePath).ToLowerInvariant());
        Category = category;

        var (has, num, suf, title) = ParseName(Name);
        HasNumber = has;
        Number = num;
        Suffix = suf;
        // With a number the label is rebuilt from its parts, so "12b_Intro" becomes "012b Intro";
        // without one the raw name is used.
        DisplayLabel = has ? $"{num:D3}{suf} {title}".TrimEnd() : Name;
    }

    public static (bool hasNumber, int number, string suffix, string titleNoNum) ParseName(string nameNoExt)
    {
        var m = NumberedNameRegex.Match(nameNoExt);
        // A digit run too long for a number (a date-time stamp) is part of the name.
        if (!m.Success || m.Groups[1].Value.Length == 0 || !int.TryParse(m.Groups[1].Value, out var num))
            return (false, 0, "", nameNoExt);

        // Letters directly after the digits form the suffix, so "3A Storm" gives 3, "A" and
        // "Storm"; any run of spaces, underscores, hyphens and dots between suffix and title is
        // dropped.
        var suf = m.Groups[2].Value;
        var title = m.Groups[3].Value.Trim();
        // If nothing follows the number and suffix, the whole name serves as the title, so "5"
        // gives the title "5".
        if (title.Length == 0) title = nameNoExt;
        return (true, num, suf, title);
    }
}
