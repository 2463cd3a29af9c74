/*
 * Builds a borderless activation window entirely in code that decides whether the app starts
 * licensed or in demo mode. The header acts as a drag handle and holds a close button. The body
 * offers a demo button, a licence-key box with an Activate button, and a link that opens
 * RequestKeyDialog. Each handler that sets DialogResult to true records Result first, and
 * ValidatedKey is filled only when a key passes LicenseKeyService.IsValidKey. Buttons get control
 * templates built in code that draw them as rounded borders with a mouse-over trigger.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CueDirector.Services;

namespace CueDirector.Views;

public sealed class LicenseGateDialog : Window
{
    // Result is set before DialogResult so the caller can read it in the ShowDialog handler
    public LicenseGateResult  Result       { get; private set; }
    /// <summary>
    /// Stays null unless activation succeeds. It is set only in AttemptActivate, so it is non-null
    /// exactly when Result is Licensed, and it then holds the trimmed key text.
    /// </summary>
    public string?            ValidatedKey { get; private set; }

    /// <summary>
    /// Read by AttemptActivate on Enter and on the Activate button.
    /// </summary>
    private readonly TextBox  _keyBox;
    /// <summary>
    /// Collapsed until a key fails validation, and collapsed again at the start of each attempt.
    /// </summary>
    private readonly TextBlock _errorLabel;

    // ── Themed colour constants (no XAML namespace conflicts) ─────────────────
    private static readonly SolidColorBrush BgBrush    = Brush(24,  24,  24);
    private static readonly SolidColorBrush HeaderBrush= Brush(18,  18,  18);
    /// <summary>
    /// The trailing underscore keeps this field distinct from the inherited BorderBrush property,
    /// which the object initializers below also set.
    /// </summary>
    private static readonly SolidColorBrush BorderBrush_=Brush(51,  51,  51);
    private static readonly SolidColorBrush TextPrimary= Brush(224, 224, 224);
    private static readonly SolidColorBrush TextMuted  = Brush(136, 136, 136);
    private static readonly SolidColorBrush InputBg    = Brush(40,  40,  40);
    private static readonly SolidColorBrush AccentBrush= Brush(0,   119, 255);

    /// <summary>
    /// Opaque colour from 8-bit channels; each themed brush is created once and shared by every
    /// instance of the dialog.
    /// </summary>
    private static SolidColorBrush Brush(byte r, byte g, byte b) =>
        new(Color.FromRgb(r, g, b));

    public LicenseGateDialog()
    {
        Title                 = "CueDirector — Activation";
        Width                 = 420;
        Height                = 600;
        ResizeMode            = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // With no system title bar, the header below supplies the drag area and the close button.
        WindowStyle           = WindowStyle.None;
        AllowsTransparency    = false;
        Background            = BgBrush;

        // ── Root grid: header / body ──────────────────────────────────────
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
        // The header row sizes to its content and the body takes the remaining height.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // body

        // ── Header bar ────────────────────────────────────────────────────
        var header = new Border
        {
            Background      = HeaderBrush,
            BorderBrush     = BorderBrush_,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding         = new Thickness(24, 14, 12, 14)
        };
        // DragMove must run while the left button is held down, which this event guarantees.
        header.MouseLeftButtonDown += (_, _) => DragMove();

        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        headerGrid.Children.Add(new TextBlock
        {
            Text       = "CueDirector — Activation",
            FontFamily = new FontFamily("Segoe UI"),
            FontSize   = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = TextPrimary,
            VerticalAlignment = VerticalAlignment.Center
        });

        var closeX = new Button
        {
            Content         = "✕",
            Width           = 28, Height = 28,
            Background      = System.Windows.Media.Brushes.Transparent,
            Foreground      = TextMuted,
            BorderThickness = new Thickness(0),
            Cursor          = System.Windows.Input.Cursors.Hand,
            FontFamily      = new FontFamily("Segoe UI")
        };
        // Closing via the X counts as choosing demo mode, not cancelling: Result becomes DemoMode
        // and DialogResult becomes true, the same as the demo button.
        closeX.Click += (_, _) =>
        {
            Result       = LicenseGateResult.DemoMode;
            DialogResult = true;
            Close();
        };
        // Column 1 is the Auto column on the right, so the title fills the star column and pushes
        // the X to the edge.
        Grid.SetColumn(closeX, 1);
        headerGrid.Children.Add(closeX);
        header.Child = headerGrid;

        Grid.SetRow(header, 0);
        root.Children.Add(header);

        // ── Body ─────────────────────────────────────────────────────────
        var body = new StackPanel
        {
            Margin            = new Thickness(40, 8, 40, 16),
            VerticalAlignment = VerticalAlignment.Top
        };

        // Logo
        var logo = new System.Windows.Controls.Image
        {
            Source              = new BitmapImage(
                                    new Uri("pack://application:,,,/Images/CueDirector.png")),
            Width               = 260,
            HorizontalAlignment = HorizontalAlignment.Center,
            Stretch             = System.Windows.Media.Stretch.Uniform,
            Margin              = new Thickness(0, 0, 0, 16)
        };
        // The logo is loaded from a pack URI resource in the application assembly; Uniform stretch
        // keeps its aspect ratio at 260 wide.
        body.Children.Add(logo);

        // ── Demo Mode ─────────────────────────────────────────────────────
        var demoBtn = new Button
        {
            Content             = "Continue in Demo Mode",
            Height              = 38,
            Background          = InputBg,
            Foreground          = TextPrimary,
            BorderBrush         = BorderBrush_,
            BorderThickness     = new Thickness(1),
            FontFamily          = new FontFamily("Segoe UI"),
            FontSize            = 14,
            FontWeight          = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Cursor              = System.Windows.Input.Cursors.Hand
        };
        demoBtn.Click += (_, _) =>
        {
            Result       = LicenseGateResult.DemoMode;
            DialogResult = true;
            Close();
        };
        // Replacing the template drops the default button chrome; each button passes in its own
        // hover colour.
        ApplyFlatButtonTemplate(demoBtn, Color.FromRgb(56, 56, 56));
        body.Children.Add(demoBtn);

        body.Children.Add(new TextBlock
        {
            Text       = "Full access to every feature except live DMX and NDI output.",
            Foreground = TextMuted,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize   = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin     = new Thickness(0, 6, 0, 24)
        });

        // ── Divider ───────────────────────────────────────────────────────
        body.Children.Add(new Border
        {
            Height     = 1,
            Background = BorderBrush_,
            Margin     = new Thickness(0, 0, 0, 24)
        });

        // ── Activate section ──────────────────────────────────────────────
        body.Children.Add(FieldLabel("License Key"));

        // CharacterCasing upper-cases what the user enters and MaxLength caps input at 16
        // characters, so IsValidKey sees capitals.
        _keyBox = new TextBox
        {
            Margin                = new Thickness(0, 6, 0, 8),
            Background            = InputBg,
            Foreground            = TextPrimary,
            BorderBrush           = BorderBrush_,
            FontFamily            = new FontFamily("Consolas"),
            FontSize              = 15,
            Padding               = new Thickness(8, 6, 8, 6),
            CharacterCasing       = System.Windows.Controls.CharacterCasing.Upper,
            MaxLength             = 16
        };
        // Enter submits the same way as the Activate button, so both go through AttemptActivate
        // and share one validation and error path.
        _keyBox.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter)
                AttemptActivate();
        };
        body.Children.Add(_keyBox);

        // Error label (hidden until needed)
        _errorLabel = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.OrangeRed,
            FontSize   = 12,
            FontFamily = new FontFamily("Segoe UI"),
            Margin     = new Thickness(0, 0, 0, 8),
            Visibility = Visibility.Collapsed,
            TextWrapping = TextWrapping.Wrap
        };
        body.Children.Add(_errorLabel);

        var activateBtn = new Button
        {
            Content             = "Activate",
            Height              = 38,
            Background          = AccentBrush,
            Foreground          = System.Windows.Media.Brushes.White,
            BorderThickness     = new Thickness(0),
            FontFamily          = new FontFamily("Segoe UI"),
            FontSize            = 14,
            FontWeight          = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Cursor              = System.Windows.Input.Cursors.Hand,
            Margin              = new Thickness(0, 4, 0, 20)
        };
        activateBtn.Click += (_, _) => AttemptActivate();

        // Rounded corners + hover
        var actVisual = new ControlTemplate(typeof(Button));
        var actBorder = new FrameworkElementFactory(typeof(Border));
        actBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        // The border takes its fill from the button's own Background through a TemplatedParent
        // binding, so the AccentBrush set above shows through.
        actBorder.SetValue(Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background")
            { RelativeSource = new System.Windows.Data.RelativeSource(
                System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        // This trigger has a setter with no TargetName, so while the pointer is over the button it
        // acts on the button itself rather than on a named part.
        var actHover = new System.Windows.Trigger
        {
            Property = Button.IsMouseOverProperty,
            Value    = true
        };
        actHover.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromRgb(0, 102, 221))));
        // Centres the Content inside the rounded border. Unlike ApplyFlatButtonTemplate, this
        // template binds no BorderBrush or BorderThickness.
        var actPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        actPresenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        actPresenter.SetValue(ContentPresenter.VerticalAlignmentProperty,   VerticalAlignment.Center);
        actBorder.AppendChild(actPresenter);
        actVisual.VisualTree = actBorder;
        actVisual.Triggers.Add(actHover);
        activateBtn.Template = actVisual;
        body.Children.Add(activateBtn);

        // Request Key link
        var requestBtn = new Button
        {
            Content             = "Don't have a key? Request one",
            Background          = System.Windows.Media.Brushes.Transparent,
            Foreground          = AccentBrush,
            BorderThickness     = new Thickness(0),
            FontFamily          = new FontFamily("Segoe UI"),
            FontSize            = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor              = System.Windows.Input.Cursors.Hand,
            Padding             = new Thickness(4)
        };
        requestBtn.Click += (_, _) =>
        {
            // Owner ties the request dialog to this window, and ShowDialog blocks until it closes.
            // Its result is not read, and the gate stays open afterwards.
            var dlg = new RequestKeyDialog { Owner = this };
            dlg.ShowDialog();
        };
        ApplyFlatButtonTemplate(requestBtn, Color.FromRgb(34, 34, 34));
        body.Children.Add(requestBtn);

        Grid.SetRow(body, 1);
        root.Children.Add(body);
        Content = root;

        // Focus the key box when the window opens
        Loaded += (_, _) => _keyBox.Focus();
    }

    // ── Helpers ───────────────────────────────────────────────────────────
    private static void ApplyFlatButtonTemplate(Button btn, Color hoverBg)
    {
        // A fresh template is built on each call, so each button carries its own hover brush.
        var template  = new ControlTemplate(typeof(Button));
        var border    = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        // Background, BorderBrush and BorderThickness all follow the button's own values through
        // TemplatedParent bindings. The demo button therefore keeps its one-pixel outline, and the
        // request link's transparent Background draws no fill.
        border.SetValue(Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background")
            { RelativeSource = new System.Windows.Data.RelativeSource(
                System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetValue(Border.BorderBrushProperty,
            new System.Windows.Data.Binding("BorderBrush")
            { RelativeSource = new System.Windows.Data.RelativeSource(
                System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetValue(Border.BorderThicknessProperty,
            new System.Windows.Data.Binding("BorderThickness")
            { RelativeSource = new System.Windows.Data.RelativeSource(
                System.Windows.Data.RelativeSourceMode.TemplatedParent) });

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(ContentPresenter.VerticalAlignmentProperty,   VerticalAlignment.Center);
        border.AppendChild(presenter);

        template.VisualTree = border;
        // As with the Activate button, this setter has no TargetName and applies to the templated
        // button while the mouse is over it.
        var trigger = new System.Windows.Trigger { Property = Button.IsMouseOverProperty, Value = true };
        trigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(hoverBg)));
        template.Triggers.Add(trigger);
        btn.Template = template;
    }

    /// <summary>
    /// Muted small caption placed above an input field.
    /// </summary>
    private static TextBlock FieldLabel(string text) => new()
    {
        Text       = text,
        Foreground = TextMuted,
        FontFamily = new FontFamily("Segoe UI"),
        FontSize   = 12
    };

    private void AttemptActivate()
    {
        // Hiding the label first clears a message left from an earlier failed attempt.
        _errorLabel.Visibility = Visibility.Collapsed;
        // Text is null-guarded and trimmed, so '  ABCD  ' is checked as 'ABCD' and an empty box is
        // checked as an empty string.
        var key = _keyBox.Text?.Trim() ?? "";
        // LicenseKeyService.IsValidKey alone decides validity. On failure the message is shown,
        // nothing else changes, and the window stays open for another try.
        if (!LicenseKeyService.IsValidKey(key))
        {
            _errorLabel.Text       = "That key isn't valid. Double-check it and try again.";
            _errorLabel.Visibility = Visibility.Visible;
            return;
        }
        ValidatedKey = key;
        Result       = LicenseGateResult.Licensed;
        DialogResult = true;
        Close();
    }
}
