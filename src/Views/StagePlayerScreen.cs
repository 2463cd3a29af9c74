/*
 * Builds a settings page for four NDI outputs: Screen 1, Screen 2, Auditorium TVs and Backstage
 * Monitor. Each output gets an enable checkbox, a broadcast name, a resolution and a group. The
 * constructor creates the controls through the static Make helpers, and BuildScreenCard wraps each
 * set in a card and hands back its collapsible body. The constructor then calls Load, which copies
 * App.Current.Settings.NdiOutput into the controls. The Save button runs Save, which writes the
 * controls back with blank names and resolutions normalised, starts an asynchronous settings save
 * and raises the NDI-changed notification.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CueDirector;

namespace CueDirector.Views;

public class StagePlayerScreen : UserControl
{
    /// <summary>
    /// One set of controls per output; the s1, s2, aud and bs prefixes pair with Screen 1, Screen
    /// 2, Auditorium TVs and Backstage Monitor in the constructor, Load and Save.
    /// </summary>
    private readonly CheckBox _s1EnabledCb, _s2EnabledCb, _audEnabledCb, _bsEnabledCb;
    private readonly TextBox _s1NameBox, _s1GroupBox;
    private readonly TextBox _s2NameBox, _s2GroupBox;
    private readonly TextBox _audNameBox, _audGroupBox;
    private readonly TextBox _bsNameBox, _bsGroupBox;
    private readonly ComboBox _s1ResCombo, _s2ResCombo, _audResCombo, _bsResCombo;
    /// <summary>
    /// The collapsible detail panel of each card, assigned through BuildScreenCard's out parameter;
    /// these stay null until the cards are built, and Load depends on them.
    /// </summary>
    private StackPanel _s1Body, _s2Body, _audBody, _bsBody;

    public StagePlayerScreen()
    {
        Background = (Brush)Application.Current.Resources["AppBackgroundBrush"];

        // Two rows: the title bar sizes to its content and the scrolling body takes all remaining
        // height.
        var outer = new Grid();
        outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var titleBar = new Border
        {
            Background   = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
            BorderBrush  = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding      = new Thickness(32, 20, 32, 20),
            Child        = new TextBlock
            {
                Text  = "StagePlayer — NDI Output",
                Style = (Style)Application.Current.Resources["HeadingStyle"],
            }
        };
        Grid.SetRow(titleBar, 0);

        // The vertical scrollbar shows only when the expanded cards no longer fit the window.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        // The content is capped at 680 pixels wide and pinned to the left, so it doesn't stretch
        // across wide windows.
        var body = new StackPanel
        {
            MaxWidth            = 680,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin              = new Thickness(32, 24, 32, 32)
        };

        body.Children.Add(new TextBlock
        {
            Text         = "Configure NDI output sources. Each enabled source is immediately discoverable by NDI decoders on the network. Expand a section by enabling it.",
            Style        = (Style)Application.Current.Resources["LabelStyle"],
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(0, 0, 0, 28)
        });

        // Only the group boxes get placeholder text; a name box left blank is replaced by a
        // default name in Save.
        _s1EnabledCb  = MakeCb("Enable NDI output for Screen 1");
        _s1NameBox    = MakeTb();
        _s1ResCombo   = MakeResCombo();
        _s1GroupBox   = MakeTb("public  (leave blank for default)");

        _s2EnabledCb  = MakeCb("Enable NDI output for Screen 2");
        _s2NameBox    = MakeTb();
        _s2ResCombo   = MakeResCombo();
        _s2GroupBox   = MakeTb("public  (leave blank for default)");

        _audEnabledCb = MakeCb("Enable Auditorium TVs  (mirrors the PTZ Main Output)");
        _audNameBox   = MakeTb();
        _audResCombo  = MakeResCombo();
        _audGroupBox  = MakeTb("public  (leave blank for default)");

        _bsEnabledCb  = MakeCb("Enable Backstage Monitor  (mirrors the PTZ Main Output)");
        _bsNameBox    = MakeTb();
        _bsResCombo   = MakeResCombo();
        _bsGroupBox   = MakeTb("public  (leave blank for default)");

        body.Children.Add(new TextBlock
        {
            Text         = "Sending from a specific network card? That's now set once for all NDI traffic under Settings → NDI Setup, not per-screen here.",
            Style        = (Style)Application.Current.Resources["LabelStyle"],
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(0, 0, 0, 20)
        });

        body.Children.Add(MakeSectionHeading("Screen 1"));
        body.Children.Add(BuildScreenCard(_s1EnabledCb, _s1NameBox, _s1ResCombo, _s1GroupBox, out _s1Body));

        // Empty Borders with only a Height act as fixed vertical gaps between the cards.
        body.Children.Add(new Border { Height = 12 });
        body.Children.Add(MakeSectionHeading("Screen 2"));
        body.Children.Add(BuildScreenCard(_s2EnabledCb, _s2NameBox, _s2ResCombo, _s2GroupBox, out _s2Body));

        body.Children.Add(new Border { Height = 12 });
        body.Children.Add(MakeSectionHeading("Auditorium TVs"));
        body.Children.Add(BuildScreenCard(_audEnabledCb, _audNameBox, _audResCombo, _audGroupBox, out _audBody));

        body.Children.Add(new Border { Height = 12 });
        body.Children.Add(MakeSectionHeading("Backstage Monitor"));
        body.Children.Add(BuildScreenCard(_bsEnabledCb, _bsNameBox, _bsResCombo, _bsGroupBox, out _bsBody));

        body.Children.Add(new Border { Height = 20 });

        var saveBtn = new Button
        {
            Content             = "Save Settings",
            Style               = (Style)Application.Current.Resources["PrimaryButtonStyle"],
            Width               = 160,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding             = new Thickness(0, 8, 0, 8),
            Margin              = new Thickness(0, 8, 0, 0),
        };
        // Nothing is written to the settings until this button is pressed; editing a field or
        // toggling a checkbox only changes the controls.
        saveBtn.Click += (_, _) => Save();
        body.Children.Add(saveBtn);

        scroll.Content = body;
        Grid.SetRow(scroll, 1);

        outer.Children.Add(titleBar);
        outer.Children.Add(scroll);

        Content = outer;

        // Load must run last, because it sets the visibility of the body panels that the
        // BuildScreenCard calls above have just produced.
        Load();
    }

    // ---- Card builder -------------------------------------------------------

    private UIElement BuildScreenCard(CheckBox enabledCb, TextBox nameBox, ComboBox resCombo, TextBox groupBox, out StackPanel bodyOut)
    {
        // Each card holds the checkbox, which is always visible, with the field section stacked
        // beneath it.
        var card = new Border { Style = (Style)Application.Current.Resources["CardStyle"] };
        var outer = new StackPanel();
        outer.Children.Add(enabledCb);

        // The field section starts collapsed and is handed out through bodyOut so that Load can
        // set its initial state.
        var body = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 16, 0, 0) };
        bodyOut = body;

        // Each handler captures this card's own body, so a checkbox expands or collapses only its
        // own section.
        enabledCb.Checked   += (_, _) => body.Visibility = Visibility.Visible;
        enabledCb.Unchecked += (_, _) => body.Visibility = Visibility.Collapsed;

        body.Children.Add(MakeFieldLabel("BROADCAST NAME"));
        body.Children.Add(new TextBlock
        {
            Text         = "The NDI source name that decoders will see on the network.",
            Style        = (Style)Application.Current.Resources["LabelStyle"],
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(0, 2, 0, 6)
        });
        body.Children.Add(nameBox);
        body.Children.Add(new Border { Height = 16 });

        body.Children.Add(MakeFieldLabel("RESOLUTION"));
        // This is help text only; the actual mapping comes from the item order in MakeResCombo
        // together with Load and Save.
        body.Children.Add(new TextBlock
        {
            Text   = "HD = 1920×1080   4K = 3840×2160",
            Style  = (Style)Application.Current.Resources["LabelStyle"],
            Margin = new Thickness(0, 2, 0, 6)
        });
        body.Children.Add(resCombo);
        body.Children.Add(new Border { Height = 16 });

        body.Children.Add(MakeFieldLabel("NDI GROUP  (optional)"));
        body.Children.Add(new TextBlock
        {
            Text         = "Leave blank to use the default public group visible to all receivers. Enter a group name to restrict discovery to receivers in the same group.",
            Style        = (Style)Application.Current.Resources["LabelStyle"],
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(0, 2, 0, 6)
        });
        body.Children.Add(groupBox);

        outer.Children.Add(body);
        card.Child = outer;
        return card;
    }

    // ---- Load / Save --------------------------------------------------------

    private void Load()
    {
        var ndi = App.Current.Settings.NdiOutput;

        // Setting IsChecked to true fires the Checked handler that shows the body, but no event
        // fires when the value is unchanged, so Visibility is also set explicitly below.
        _s1EnabledCb.IsChecked   = ndi.Screen1Enabled;
        _s1NameBox.Text           = ndi.Screen1BroadcastName;
        // Only the exact string "4K" selects index 1; "HD", an empty string, null or any other
        // value falls back to index 0, which is HD.
        _s1ResCombo.SelectedIndex = ndi.Screen1Resolution == "4K" ? 1 : 0;
        _s1GroupBox.Text          = ndi.Screen1Group;
        _s1Body.Visibility        = ndi.Screen1Enabled ? Visibility.Visible : Visibility.Collapsed;

        // The remaining outputs follow the same pattern as Screen 1.
        _s2EnabledCb.IsChecked   = ndi.Screen2Enabled;
        _s2NameBox.Text           = ndi.Screen2BroadcastName;
        _s2ResCombo.SelectedIndex = ndi.Screen2Resolution == "4K" ? 1 : 0;
        _s2GroupBox.Text          = ndi.Screen2Group;
        _s2Body.Visibility        = ndi.Screen2Enabled ? Visibility.Visible : Visibility.Collapsed;

        _audEnabledCb.IsChecked   = ndi.AuditoriumEnabled;
        _audNameBox.Text           = ndi.AuditoriumBroadcastName;
        _audResCombo.SelectedIndex = ndi.AuditoriumResolution == "4K" ? 1 : 0;
        _audGroupBox.Text          = ndi.AuditoriumGroup;
        _audBody.Visibility        = ndi.AuditoriumEnabled ? Visibility.Visible : Visibility.Collapsed;

        _bsEnabledCb.IsChecked    = ndi.BackstageEnabled;
        _bsNameBox.Text            = ndi.BackstageBroadcastName;
        _bsResCombo.SelectedIndex  = ndi.BackstageResolution == "4K" ? 1 : 0;
        _bsGroupBox.Text           = ndi.BackstageGroup;
        _bsBody.Visibility         = ndi.BackstageEnabled ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Save()
    {
        var ndi = App.Current.Settings.NdiOutput;

        // IsChecked is a nullable bool, so comparing it with true turns an indeterminate (null)
        // state into false.
        ndi.Screen1Enabled         = _s1EnabledCb.IsChecked == true;
        // An empty or whitespace-only name falls back to a fixed default, so "   " becomes
        // "StagePlayer Screen 1". Other names are stored trimmed, so " Main " becomes "Main".
        ndi.Screen1BroadcastName   = _s1NameBox.Text.Trim().Length > 0 ? _s1NameBox.Text.Trim() : "StagePlayer Screen 1";
        // Index 1 maps to "4K" and every other index maps to "HD", including -1 for no selection;
        // this is the reverse of Load's mapping.
        ndi.Screen1Resolution      = _s1ResCombo.SelectedIndex == 1 ? "4K" : "HD";
        // The group is only trimmed, and an empty result is stored as is; the card's help text
        // describes a blank group as the default public group.
        ndi.Screen1Group           = _s1GroupBox.Text.Trim();

        // Each remaining output repeats Screen 1's rules, each with its own default broadcast
        // name.
        ndi.Screen2Enabled         = _s2EnabledCb.IsChecked == true;
        ndi.Screen2BroadcastName   = _s2NameBox.Text.Trim().Length > 0 ? _s2NameBox.Text.Trim() : "StagePlayer Screen 2";
        ndi.Screen2Resolution      = _s2ResCombo.SelectedIndex == 1 ? "4K" : "HD";
        ndi.Screen2Group           = _s2GroupBox.Text.Trim();

        ndi.AuditoriumEnabled       = _audEnabledCb.IsChecked == true;
        ndi.AuditoriumBroadcastName = _audNameBox.Text.Trim().Length > 0 ? _audNameBox.Text.Trim() : "Auditorium";
        ndi.AuditoriumResolution    = _audResCombo.SelectedIndex == 1 ? "4K" : "HD";
        ndi.AuditoriumGroup         = _audGroupBox.Text.Trim();

        ndi.BackstageEnabled       = _bsEnabledCb.IsChecked == true;
        ndi.BackstageBroadcastName = _bsNameBox.Text.Trim().Length > 0 ? _bsNameBox.Text.Trim() : "Backstage";
        ndi.BackstageResolution    = _bsResCombo.SelectedIndex == 1 ? "4K" : "HD";
        ndi.BackstageGroup         = _bsGroupBox.Text.Trim();

        // The save task is discarded rather than awaited. The notification below is therefore
        // raised as soon as the in-memory values are set, possibly before the write finishes, and
        // no save failure is seen here.
        _ = App.Current.SaveSettingsAsync();
        App.RaiseNdiSettingsChanged();
    }

    // ---- UI helpers ---------------------------------------------------------

    private static TextBlock MakeSectionHeading(string text) => new()
    {
        Text       = text,
        Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
        FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
        FontSize   = (double)Application.Current.Resources["FontSizeBody"],
        FontWeight = FontWeights.SemiBold,
        Margin     = new Thickness(0, 0, 0, 8),
    };

    /// <summary>
    /// Field labels use a fixed size of 10 rather than the FontSizeBody resource used by the
    /// headings, checkboxes and inputs.
    /// </summary>
    private static TextBlock MakeFieldLabel(string text) => new()
    {
        Text       = text,
        Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
        FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
        FontSize   = 10,
        FontWeight = FontWeights.SemiBold,
        Margin     = new Thickness(0, 0, 0, 4),
    };

    /// <summary>
    /// The checkbox label colour comes from TextSecondaryBrush, matching the text boxes and combo
    /// boxes.
    /// </summary>
    private static CheckBox MakeCb(string label) => new()
    {
        Content    = label,
        Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
        FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
        FontSize   = (double)Application.Current.Resources["FontSizeBody"],
    };

    private static TextBox MakeTb(string? placeholder = null)
    {
        var tb = new TextBox
        {
            Background      = (Brush)Application.Current.Resources["SurfaceBrush"],
            Foreground      = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            BorderBrush     = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness = new Thickness(1),
            FontFamily      = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize        = (double)Application.Current.Resources["FontSizeBody"],
            Padding         = new Thickness(12, 8, 12, 8),
            CaretBrush      = (Brush)Application.Current.Resources["TextPrimaryBrush"],
        };
        // The placeholder is stored only in Tag; this class does not draw it itself, and with a
        // null argument Tag stays unset.
        if (placeholder != null)
            tb.Tag = placeholder;
        return tb;
    }

    /// <summary>
    /// Item order matters: Load and Save treat index 0 as HD and index 1 as 4K, and SelectedIndex 0
    /// makes HD the selection until Load runs.
    /// </summary>
    private static ComboBox MakeResCombo() => new()
    {
        Width               = 160,
        HorizontalAlignment = HorizontalAlignment.Left,
        Background          = (Brush)Application.Current.Resources["SurfaceBrush"],
        Foreground          = (Brush)Application.Current.Resources["TextSecondaryBrush"],
        BorderBrush         = (Brush)Application.Current.Resources["BorderDefaultBrush"],
        FontFamily          = (FontFamily)Application.Current.Resources["DefaultFont"],
        FontSize            = (double)Application.Current.Resources["FontSizeBody"],
        Padding             = new Thickness(8, 6, 8, 6),
        IsEditable          = false,
        Items               = { "HD  (1920 × 1080)", "4K  (3840 × 2160)" },
        SelectedIndex       = 0,
    };
}
