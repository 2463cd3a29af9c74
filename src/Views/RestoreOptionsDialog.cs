using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CueDirector.Views;

/// <summary>
/// Asks which parts of a backup archive to restore. Only the parts the archive
/// contains can be chosen; they start checked.
/// </summary>
public sealed class RestoreOptionsDialog : Window
{
    /// <summary>
    /// Each option is disabled and unchecked when the archive lacks that part, so its Restore*
    /// property always reads false.
    /// </summary>
    private readonly CheckBox _settingsCb;
    private readonly CheckBox _showFilesCb;
    private readonly CheckBox _appDataCb;

    /// <summary>
    /// Only the Restore button sets this. Cancel, Escape or closing the window leaves it false.
    /// </summary>
    public bool Confirmed { get; private set; }
    /// <summary>
    /// IsChecked is a bool?; comparing with true treats null as not chosen.
    /// </summary>
    public bool RestoreSettings  => _settingsCb.IsChecked == true;
    public bool RestoreShowFiles => _showFilesCb.IsChecked == true;
    public bool RestoreAppData   => _appDataCb.IsChecked == true;

    public RestoreOptionsDialog(string archiveFileName, bool hasSettings, bool hasShowFiles, bool hasAppData)
    {
        Title                 = "Restore Backup";
        Width                 = 480;
        SizeToContent         = SizeToContent.Height;
        ResizeMode            = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background            = (Brush)Application.Current.Resources["AppBackgroundBrush"];

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text         = $"Restore from {archiveFileName}",
            Style        = (Style)Application.Current.Resources["HeadingStyle"],
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(0, 0, 0, 8)
        });
        panel.Children.Add(new TextBlock
        {
            Text         = "Choose what to restore. Restored files replace the ones on this computer.",
            Style        = (Style)Application.Current.Resources["LabelStyle"],
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(0, 0, 0, 16)
        });

        // Options stack in call order, so these three calls set the on-screen order.
        _settingsCb  = AddOption(panel, "Settings, documents and media libraries", hasSettings);
        _showFilesCb = AddOption(panel, "Show files", hasShowFiles);
        _appDataCb   = AddOption(panel, "App data", hasAppData);

        var buttons = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin              = new Thickness(0, 16, 0, 0)
        };
        var restoreBtn = new Button
        {
            Content = "Restore",
            Style   = (Style)Application.Current.Resources["PrimaryButtonStyle"],
            Padding = new Thickness(16, 8, 16, 8),
            Margin  = new Thickness(0, 0, 8, 0),
            IsDefault = true
        };
        // Confirmed is set before Close so the caller sees true once the window has closed.
        restoreBtn.Click += (_, _) => { Confirmed = true; Close(); };
        var cancelBtn = new Button
        {
            Content  = "Cancel",
            Style    = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Padding  = new Thickness(16, 8, 16, 8),
            IsCancel = true
        };
        buttons.Children.Add(restoreBtn);
        buttons.Children.Add(cancelBtn);
        panel.Children.Add(buttons);

        Content = panel;
    }

    /// <summary>
    /// Adds the box to the panel and returns it. An unavailable part cannot be ticked because it
    /// starts unchecked and disabled.
    /// </summary>
    private static CheckBox AddOption(StackPanel panel, string label, bool available)
    {
        var cb = new CheckBox
        {
            Content    = label,
            IsEnabled  = available,
            IsChecked  = available,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize   = (double)Application.Current.Resources["FontSizeBody"],
            Margin     = new Thickness(0, 0, 0, 8)
        };
        panel.Children.Add(cb);
        return cb;
    }
}
