namespace CueDirector.Views;

// File side of MediaDropWindow, kept free of WPF so the tests can run it.
public sealed partial class MediaDropWindow
{
    /// <summary>One drop target: files with <paramref name="Extensions"/> are copied into
    /// <paramref name="Folder"/>. A <paramref name="Numbered"/> zone (screen media, addressed by
    /// number) gives each file a unique "NNN " prefix.</summary>
    public sealed record Zone(string Label, string Folder, string[] Extensions, bool Numbered);

    // Highest number a screen slider addresses (0 and 255 mean "no media" / "ignore").
    private const int MaxNumber = 254;

    /// <summary>
    /// Copies the zone's file types into its folder, creating it, and overwrites a file of the
    /// same name. In a numbered zone a file keeps its number when no other file in the folder
    /// has it; otherwise (or with no number) it is renamed with the lowest free one.
    /// </summary>
    internal static (int Copied, int Skipped) CopyInto(Zone zone, IEnumerable<string> paths)
    {
        Directory.CreateDirectory(zone.Folder);
        // Files with no leading number parse to 0 and never block a slot, since only 1 to
        // MaxNumber are handed out.
        var taken = Directory.EnumerateFiles(zone.Folder)
            .Select(f => Path.GetFileNameWithoutExtension(f))
            .Select(name => (MediaFileItem.ParseName(name).number, name))
            .ToList();

        int copied = 0, skipped = 0;
        foreach (var src in paths)
        {
            string ext = Path.GetExtension(src);
            if (!File.Exists(src) || !zone.Extensions.Contains(ext, StringComparer.OrdinalIgnoreCase)) { skipped++; continue; }

            string name = Path.GetFileNameWithoutExtension(src);
            if (zone.Numbered)
            {
                var (hasNumber, number, _, title) = MediaFileItem.ParseName(name);
                // A folder file with the same name doesn't count against the number, since the
                // copy overwrites it.
                bool Free(int n) => !taken.Any(t => t.number == n && !t.name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (!hasNumber || number < 1 || number > MaxNumber || !Free(number))
                {
                    // FirstOrDefault gives 0 when 1 to 254 are all taken, and the file is then
                    // skipped.
                    number = Enumerable.Range(1, MaxNumber).FirstOrDefault(Free);
                    if (number == 0) { skipped++; continue; }
                    // For example, "012b Intro" with 12 taken and 1 free becomes "001 Intro". The
                    // letter suffix is dropped.
                    name = $"{number:D3} {(hasNumber ? title : name)}";
                }
                // The number is recorded at once so later files in the same drop can't take it.
                taken.Add((number, name));
            }

            string dest = Path.Combine(zone.Folder, name + ext);
            // A file dropped from this folder onto its own name would be copied onto itself, so it
            // counts as skipped.
            if (string.Equals(Path.GetFullPath(src), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase)) { skipped++; continue; }
            File.Copy(src, dest, overwrite: true);
            copied++;
        }
        return (copied, skipped);
    }
}
