using System.IO;
using System.Text.RegularExpressions;

namespace CueDirector.Views;

public sealed class MediaFileItem
{
    public string FilePath { get; }
    public string Name { get; }
    public bool IsImage { get; }

    public bool HasNumber { get; }
    public int Number { get; }
    public string Suffix { get; }

    public MediaCategory Category { get; }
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
        IsImage = ImageExts.Contains(Path.GetExtension(filePath).ToLowerInvariant());
        Category = category;

        var (has, num, suf, title) = ParseName(Name);
        HasNumber = has;
        Number = num;
        Suffix = suf;
        DisplayLabel = has ? $"{num:D3}{suf} {title}".TrimEnd() : Name;
    }

    public static (bool hasNumber, int number, string suffix, string titleNoNum) ParseName(string nameNoExt)
    {
        var m = NumberedNameRegex.Match(nameNoExt);
        if (!m.Success || m.Groups[1].Value.Length == 0)
            return (false, 0, "", nameNoExt);

        var num = int.Parse(m.Groups[1].Value);
        var suf = m.Groups[2].Value;
        var title = m.Groups[3].Value.Trim();
        if (title.Length == 0) title = nameNoExt;
        return (true, num, suf, title);
    }
}
