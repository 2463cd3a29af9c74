using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace CueDirector.Tests;

// WPF can't load here, so a missing resource key (which throws on Windows when the view opens)
// is caught by reading the sources: every key a view looks up must be defined in App.xaml or in
// the same file.
public class XamlResourceTests
{
    /// <summary>
    /// Compile-time path of this file; src sits two levels above its folder, so the sources must be
    /// on disk where tests run.
    /// </summary>
    private static string Src([CallerFilePath] string self = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(self)!, "..", "..", "src"));

    private static HashSet<string> Keys(string text) =>
        Regex.Matches(text, "x:Key=\"(\\w+)\"").Select(m => m.Groups[1].Value).ToHashSet();

    [Fact]
    public void EveryResourceKeyLookedUp_IsDefined()
    {
        var src = Src();
        var app = Keys(File.ReadAllText(Path.Combine(src, "App.xaml")));
        var lookups = new Dictionary<string, string>
        {
            [".xaml"] = @"\{(?:Static|Dynamic)Resource (\w+)\}",
            [".cs"]   = @"(?:Resources\[|FindResource\(|Res<[\w.]+>\()""(\w+)""|""(\w+Style)""",
        };
        var missing =
            from file in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
            where lookups.ContainsKey(Path.GetExtension(file)) && !file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
            let text = File.ReadAllText(file)
            let local = Keys(text)
            from Match m in Regex.Matches(text, lookups[Path.GetExtension(file)])
            let key = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value
            where !app.Contains(key) && !local.Contains(key)
            select $"{Path.GetRelativePath(src, file)}: {key}";

        Assert.Empty(missing);
    }
}
