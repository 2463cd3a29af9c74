using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using CueDirector.Services;

namespace CueDirector.Views;

/// <summary>
/// Exports the current show as one zip: its .cue, its PDF script and the media its cues use,
/// in the backup layout, so Media Libraries → Restore unpacks it on another computer.
/// </summary>
public sealed class ShowPackageScreen : SetupScreenBase
{
    private readonly TextBlock _summary;
    private readonly TextBlock _status;
    private readonly Button _exportBtn;

    public ShowPackageScreen() : base("Show Package")
    {
        var content = new StackPanel
        {
            MaxWidth            = 700,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin              = new Thickness(32, 24, 32, 24),
        };
        content.Children.Add(new TextBlock
        {
            Text   = "Export Show Package",
            Style  = (Style)Application.Current.Resources["CardHeadingStyle"],
            Margin = new Thickness(0, 0, 0, 4),
        });
        content.Children.Add(new TextBlock
        {
            Text         = "One zip with this show's file, its PDF script and the audio and video its cues use. " +
                           "To load it on another computer, use Restore under Media Libraries there: " +
                           "the media go into that computer's library folders.",
            Style        = (Style)Application.Current.Resources["LabelStyle"],
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(0, 0, 0, 12),
        });
        _summary = new TextBlock
        {
            Style        = (Style)Application.Current.Resources["MetaStyle"],
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(0, 0, 0, 16),
        };
        content.Children.Add(_summary);
        _exportBtn = new Button
        {
            Content             = "Export Package…",
            Style               = (Style)Application.Current.Resources["PrimaryButtonStyle"],
            Padding             = new Thickness(16, 10, 16, 10),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        _exportBtn.Click += async (_, _) => await ExportAsync();
        content.Children.Add(_exportBtn);
        _status = new TextBlock
        {
            Style        = (Style)Application.Current.Resources["MetaStyle"],
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(0, 12, 0, 0),
        };
        content.Children.Add(_status);

        SetBody(content);

        // A constructor cannot await, so the summary fills in whenever planning finishes.
        _ = ShowSummaryAsync();
    }

    /// <summary>The package's contents, or why there is nothing to export yet.</summary>
    private async Task<(List<ShowPackageService.PackageFile> Files, List<string> Missing)?> PlanAsync()
    {
        var app = App.Current;
        // Both a show and a saved path are needed; an unsaved show has no path to plan from.
        if (app.CurrentShow is not { } show || app.CurrentShowPath is not { } showPath)
        {
            _summary.Text = app.CurrentShow == null
                ? "Open a show to export it as a package."
                : "This show has not been saved yet: Export saves it first.";
            // The button stays enabled for an unsaved show because Export saves it first. It is
            // disabled only when no show is open.
            _exportBtn.IsEnabled = app.CurrentShow != null;
            return null;
        }
        return await Task.Run(() => ShowPackageService.Plan(show, showPath, app.Settings));
    }

    private async Task ShowSummaryAsync()
    {
        // A null plan means PlanAsync has already written the reason into the summary.
        if (await PlanAsync() is not (var files, var missing)) return;
        _summary.Text = $"{App.Current.CurrentShow!.Name}: {files.Count} file(s), "
                        + $"{files.Sum(f => new FileInfo(f.SourcePath).Length) / (1024.0 * 1024.0):0.#} MB."
                        + (missing.Count > 0 ? "\nNot found in the media folders (left out): " + string.Join(", ", missing) : "");
    }

    private async Task ExportAsync()
    {
        var app = App.Current;
        // Saving before planning packs the latest edits. Training shows are never saved here.
        if (app.CurrentShow is { IsTrainingShow: false }) await app.SaveShowAsync(); // pack the latest edits
        // Missing media are ignored here; the export goes ahead with the files that were found.
        if (await PlanAsync() is not (var files, _)) return;

        var dialog = new SaveFileDialog
        {
            Title      = "Export Show Package",
            Filter     = "Show package (*.zip)|*.zip",
            FileName   = app.CurrentShow!.Name + " Package.zip",
            InitialDirectory = Directory.Exists(app.Settings.BackupFolder) ? app.Settings.BackupFolder : null,
        };
        // ShowDialog returns bool?, and anything other than true means the user cancelled.
        if (dialog.ShowDialog() != true) return;

        // Disabled so a second export cannot start while this one runs. The finally block
        // re-enables it even after a failure.
        _exportBtn.IsEnabled = false;
        _status.Text = "Exporting…";
        try
        {
            await Task.Run(() => ShowPackageService.Export(files, dialog.FileName));
            _status.Text = "\u2713 Exported to " + dialog.FileName;
        }
        catch (Exception ex)
        {
            // Clears "Exporting…" so the status does not suggest work is still running; the error
            // goes to the message box.
            _status.Text = "";
            MessageBox.Show($"Export failed:\n{ex.Message}", "Show Package", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _exportBtn.IsEnabled = true;
        }
        // Re-plans so the summary reflects the show as it now stands.
        await ShowSummaryAsync();
    }
}
