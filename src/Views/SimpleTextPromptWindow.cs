using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CueDirector.Views;

/// <summary>
/// A one-line text prompt (e.g. renaming a credits role). OK or Enter closes it with
/// DialogResult = true and the text in <see cref="Value"/>; Cancel or Esc closes it without.
/// </summary>
public sealed class SimpleTextPromptWindow : Window
{
    private readonly TextBox _box;

    /// <summary>
    /// Reads the box live, so it also returns edited text after Cancel. Callers should use it only
    /// when ShowDialog returned true.
    /// </summary>
    public string Value => _box.Text;

    public SimpleTextPromptWindow(string title, string label, string initialValue)
    {
        Title                 = title;
        Width                 = 400;
        SizeToContent         = SizeToContent.Height;
        ResizeMode            = ResizeMode.NoResize;
        ShowInTaskbar         = false;
        // CenterOwner only centres over a window the caller has set as Owner.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background            = (Brush)Application.Current.Resources["AppBackgroundBrush"];

        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(new TextBlock
        {
            Text   = label.ToUpperInvariant(),
            Style  = (Style)Application.Current.Resources["LabelStyle"],
            Margin = new Thickness(0, 0, 0, 6),
        });
        _box = new TextBox
        {
            Text          = initialValue ?? "",
            Style         = (Style)Application.Current.Resources["NumericBoxStyle"],
            FontFamily    = (FontFamily)Application.Current.Resources["DefaultFont"],
            TextAlignment = TextAlignment.Left,
            FontSize      = 13,
        };
        root.Children.Add(_box);

        var buttons = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin              = new Thickness(0, 18, 0, 0),
        };
        var cancel = new Button
        {
            Content  = "Cancel",
            Style    = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Padding  = new Thickness(16, 6, 16, 6),
            Margin   = new Thickness(0, 0, 8, 0),
            IsCancel = true, // Esc
        };
        var ok = new Button
        {
            Content   = "OK",
            Style     = (Style)Application.Current.Resources["PrimaryButtonStyle"],
            Padding   = new Thickness(16, 6, 16, 6),
            IsDefault = true, // Enter
        };
        // Only OK sets DialogResult. Cancel closes through IsCancel, which leaves the dialog
        // result false. Setting DialogResult works only on a window shown with ShowDialog.
        ok.Click += (_, _) => DialogResult = true;
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        root.Children.Add(buttons);
        Content = root;

        // Focus is deferred to Loaded because the box can't take focus before the window is shown.
        // Selecting all lets the first keystroke replace the initial value.
        Loaded += (_, _) =>
        {
            _box.Focus();
            _box.SelectAll();
        };
    }
}
