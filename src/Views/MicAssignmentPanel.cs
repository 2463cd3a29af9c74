/*
 * Builds, entirely in code, a WPF panel that lists the current show's active mic channels with On
 * and Mute buttons and edits which of them a cue turns on or mutes. LoadCue seeds a
 * case-insensitive working dictionary from the cue's MicDelta when the cue already has one active.
 * Every toggle writes both that dictionary and a cross-cue dictionary shared by reference with the
 * owner, then rebuilds the whole row list. Save copies the working dictionary into the cue, marks
 * it active and raises CueMicUpdated then DoneEditing; Cancel raises only DoneEditing. The owner
 * can replace the shared dictionary's contents through SyncGlobalState.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CueDirector.Models;

namespace CueDirector.Views;

// Editor for a cue's mic assignments.
// Writes the working state into CompoundCue.MicDelta when Save is pressed.
public sealed class MicAssignmentPanel : UserControl
{
    // Cross-cue cache shared with the owner — survives list rebuilds
    private readonly Dictionary<string, bool> _globalState;

    /// <summary>
    /// DoneEditing fires on Cancel and after Save; CueMicUpdated fires only after Save, always
    /// before DoneEditing.
    /// </summary>
    public event EventHandler?                    DoneEditing;
    public event Action<CompoundCue>?             CueMicUpdated;

    /// <summary>
    /// Only channels the user has touched or that came from the cue's MicDelta live here; this is
    /// exactly what Save writes into the cue. Keys match regardless of case, so "CH/01" and "ch/01"
    /// are one entry.
    /// </summary>
    private readonly Dictionary<string, bool> _workingDelta =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null means there is nothing to save into, which keeps the save button disabled.
    /// </summary>
    private CompoundCue?  _cue;
    private readonly StackPanel _micListPanel;
    private readonly Button     _saveBtn;
    private readonly TextBlock  _emptyMsg;

    /// <summary>
    /// Stores the owner's dictionary itself, not a copy, so writes here are seen by the owner.
    /// Lookups in it use the comparer that dictionary was created with, which need not be
    /// case-insensitive like the working delta.
    /// </summary>
    public MicAssignmentPanel(Dictionary<string, bool> globalMicState)
    {
        _globalState = globalMicState;
        Background = (Brush)Application.Current.Resources["AppBackgroundBrush"];

        var dock = new DockPanel { LastChildFill = true };

        // header
        var header = new Border
        {
            Background      = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
            BorderBrush     = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness = new Thickness(0, 1, 0, 1),
            Padding         = new Thickness(12, 7, 8, 7),
        };
        DockPanel.SetDock(header, Dock.Top);

        // A stretching title column, then three auto-sized columns for All Off, save and Cancel.
        var hGrid = new Grid();
        hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        hGrid.Children.Add(new TextBlock
        {
            Text                = "Mics",
            Style               = (Style)Application.Current.Resources["CardHeadingStyle"],
            VerticalAlignment   = VerticalAlignment.Center,
        });

        var allOff = new Button
        {
            Content = "All Off",
            Style   = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Margin  = new Thickness(0, 0, 6, 0),
        };
        allOff.Click += AllOff_Click;
        Grid.SetColumn(allOff, 1);
        hGrid.Children.Add(allOff);

        // Starts disabled; LoadCue enables it once a cue is given.
        _saveBtn = new Button
        {
            Content   = "Add to Cue",
            Style     = (Style)Application.Current.Resources["PrimaryButtonStyle"],
            IsEnabled = false,
            Margin    = new Thickness(0, 0, 6, 0),
        };
        _saveBtn.Click += Save_Click;
        Grid.SetColumn(_saveBtn, 2);
        hGrid.Children.Add(_saveBtn);

        var cancelBtn = new Button
        {
            Content = "Cancel",
            Style   = (Style)Application.Current.Resources["SecondaryButtonStyle"],
        };
        // Cancel leaves the cue untouched, but toggles already written into the shared cache stay
        // there.
        cancelBtn.Click += (_, _) => DoneEditing?.Invoke(this, EventArgs.Empty);
        Grid.SetColumn(cancelBtn, 3);
        hGrid.Children.Add(cancelBtn);

        header.Child = hGrid;
        dock.Children.Add(header);

        // mic list
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var scrollContent = new StackPanel { Margin = new Thickness(8, 8, 8, 12) };

        // Sits outside the row panel, so clearing the rows on rebuild never removes it;
        // RebuildList toggles its visibility.
        _emptyMsg = new TextBlock
        {
            Text       = "No active mics configured. Go to Soundboard settings and enable channels.",
            Style      = (Style)Application.Current.Resources["MetaStyle"],
            TextWrapping = TextWrapping.Wrap,
            Margin     = new Thickness(4, 8, 4, 0),
            Visibility = Visibility.Collapsed,
        };
        scrollContent.Children.Add(_emptyMsg);

        _micListPanel   = new StackPanel();
        scrollContent.Children.Add(_micListPanel);
        scroll.Content  = scrollContent;
        dock.Children.Add(scroll);

        Content = dock;
    }

    // --------- Public API ---------

    public void LoadCue(CompoundCue? cue)
    {
        // Switching cues discards any unsaved edits from the previous cue.
        _cue = cue;
        _workingDelta.Clear();

        // Only a cue whose mic effect is already active has a delta worth loading; otherwise
        // editing starts from an empty delta.
        if (cue is { FxActive: true })
        {
            foreach (var kv in cue.MicDelta)
                _workingDelta[kv.Key] = kv.Value;

            _saveBtn.Content   = "Update";
            _saveBtn.IsEnabled = true;
        }
        else
        {
            _saveBtn.Content   = "Add to Cue";
            // A null cue leaves the panel read-only: rows still show cached states, but nothing
            // can be saved.
            _saveBtn.IsEnabled = cue is not null;
        }

        RebuildList();
    }

    // Replaces the cross-cue cache with the given state.
    public void SyncGlobalState(IReadOnlyDictionary<string, bool> computedState)
    {
        // Clearing first means channels missing from computedState fall back to muted in
        // GetEffectiveState. Rows on screen are not rebuilt here, so they show the new state only
        // after the next rebuild.
        _globalState.Clear();
        foreach (var kv in computedState)
            _globalState[kv.Key] = kv.Value;
    }

    // --------- List construction ---------

    private void RebuildList()
    {
        _micListPanel.Children.Clear();

        // With no show loaded there are no channels, so only orphans from the working delta can
        // appear.
        var showMics    = App.Current.CurrentShow?.X32Mics ?? new();
        var activeMics  = showMics.Where(m => m.Active).ToList();
        var settingsIds = new HashSet<string>(activeMics.Select(m => m.ChannelId), StringComparer.OrdinalIgnoreCase);

        // mics in the working delta that are no longer enabled in settings — synthesise stubs
        // so the user can still see and toggle them without re-enabling in Settings first
        var orphanMics = _workingDelta.Keys
            .Where(id => !settingsIds.Contains(id))
            .Select(id => showMics.FirstOrDefault(m => string.Equals(m.ChannelId, id, StringComparison.OrdinalIgnoreCase))
                          ?? new X32MicChannel { ChannelId = id, Active = false })
            .ToList();

        // Active channels come first in show order, then orphans after them.
        var mics = activeMics.Concat(orphanMics).ToList();

        // The old rows were already cleared above, so an empty result leaves just the message with
        // no header row.
        if (mics.Count == 0)
        {
            _emptyMsg.Visibility = Visibility.Visible;
            return;
        }
        _emptyMsg.Visibility = Visibility.Collapsed;

        // Column header row
        var hdrRow = new Grid { Height = 28, Background = (Brush)Application.Current.Resources["SubtleSurfaceBrush"] };
        SetRowColumns(hdrRow);
        AddHeaderCell(hdrRow, "Name", 0);
        AddHeaderCell(hdrRow, "On",   1);
        AddHeaderCell(hdrRow, "Mute", 2);
        _micListPanel.Children.Add(hdrRow);

        // Flips per row to give every second row a faint translucent shade.
        bool alt = false;
        foreach (var mic in mics)
        {
            _micListPanel.Children.Add(BuildMicRow(mic, alt));
            alt = !alt;
        }
    }

    private static void AddHeaderCell(Grid row, string text, int col)
    {
        var cell = new TextBlock
        {
            Text              = text,
            Style             = (Style)Application.Current.Resources["MetaStyle"],
            VerticalAlignment = VerticalAlignment.Center,
            Padding           = new Thickness(6, 0, 6, 0),
            FontWeight        = FontWeights.SemiBold,
        };
        Grid.SetColumn(cell, col);
        row.Children.Add(cell);
    }

    /// <summary>
    /// Header and data rows share this layout so their cells line up: a stretching name column and
    /// two 70-pixel button columns.
    /// </summary>
    private static void SetRowColumns(Grid g)
    {
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
    }

    private Grid BuildMicRow(X32MicChannel mic, bool alt)
    {
        var row = new Grid { Height = 38, Background = alt
            ? new SolidColorBrush(Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF))
            : Brushes.Transparent };
        SetRowColumns(row);

        // Unnamed channels are labelled from their ID, so "ch/05" shows as "Ch 05".
        var label = string.IsNullOrWhiteSpace(mic.Name) ? FormatChannelId(mic.ChannelId) : mic.Name;
        row.Children.Add(new TextBlock
        {
            Text              = label,
            Style             = (Style)Application.Current.Resources["LabelStyle"],
            VerticalAlignment = VerticalAlignment.Center,
            Padding           = new Thickness(8, 0, 8, 0),
        });

        var effectiveState = GetEffectiveState(mic.ChannelId);

        // The two flags are opposite, so exactly one button per row is highlighted: On when the
        // effective state is true, Mute when false.
        var onBtn   = MakeStateBtn("On",   true,  mic.ChannelId, effectiveState);
        var muteBtn = MakeStateBtn("Mute", false, mic.ChannelId, !effectiveState);

        Grid.SetColumn(onBtn,   1);
        Grid.SetColumn(muteBtn, 2);
        row.Children.Add(onBtn);
        row.Children.Add(muteBtn);

        // Right-click → Remove from cue.
        var removeItem = new MenuItem { Header = "Remove from cue" };
        removeItem.Click += (_, _) =>
        {
            // Dropping the entry leaves the shared cache untouched, so the row then shows the
            // cached state, and an orphan row disappears entirely.
            _workingDelta.Remove(mic.ChannelId);
            _saveBtn.IsEnabled = _cue is not null;
            RebuildList();
        };
        var ctxMenu = new ContextMenu();
        ctxMenu.Items.Add(removeItem);
        row.ContextMenu = ctxMenu;

        return row;
    }

    private Button MakeStateBtn(string label, bool setsOn, string channelId, bool active)
    {
        Color normalColor, hoverColor;
        // One color pair for Mute and another for On; the first of each pair fills an active
        // button and the second draws its border.
        if (!setsOn) { normalColor = Color.FromRgb(0xbf, 0x36, 0x0c); hoverColor = Color.FromRgb(0xe6, 0x4a, 0x19); }
        else         { normalColor = Color.FromRgb(0x2e, 0x7d, 0x32); hoverColor = Color.FromRgb(0x4c, 0xaf, 0x50); }

        // Inactive buttons use the theme's neutral surface, border and secondary text brushes
        // instead.
        Brush bgBrush     = active ? new SolidColorBrush(normalColor) : (Brush)Application.Current.Resources["SurfaceBrush"];
        Brush borderBrush = active ? new SolidColorBrush(hoverColor)  : (Brush)Application.Current.Resources["BorderDefaultBrush"];
        Brush fgBrush     = active ? new SolidColorBrush(Colors.White) : (Brush)Application.Current.Resources["TextSecondaryBrush"];

        var btn = new Button
        {
            Content                 = label,
            Margin                  = new Thickness(4, 5, 4, 5),
            FontSize                = (double)Application.Current.Resources["FontSizeLabel"],
            FontFamily              = (FontFamily)Application.Current.Resources["DefaultFont"],
            BorderThickness         = new Thickness(1),
            Padding                 = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment   = VerticalAlignment.Center,
            Background              = bgBrush,
            Foreground              = fgBrush,
            BorderBrush             = borderBrush,
        };

        // A custom template replaces the default button chrome so the Background, BorderBrush and
        // BorderThickness set above actually show, bound through TemplatedParent inside a rounded
        // border.
        var tpl = new ControlTemplate(typeof(Button));
        var bf  = new FrameworkElementFactory(typeof(Border));
        bf.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        bf.SetBinding(Border.BackgroundProperty,    new System.Windows.Data.Binding("Background")    { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        bf.SetBinding(Border.BorderBrushProperty,   new System.Windows.Data.Binding("BorderBrush")   { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        bf.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty,   VerticalAlignment.Center);
        bf.AppendChild(cp); tpl.VisualTree = bf;
        // Hovering overrides background, border and text with one fixed color set, hiding the
        // on/off colors while the pointer is over the button; pressing only lowers opacity.
        var trig = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        trig.Setters.Add(new Setter(Control.BackgroundProperty,  new SolidColorBrush(Color.FromRgb(0x00, 0x77, 0xFF))));
        trig.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(0x00, 0x77, 0xFF))));
        trig.Setters.Add(new Setter(Control.ForegroundProperty,  new SolidColorBrush(Colors.White)));
        tpl.Triggers.Add(trig);
        var trigP = new Trigger { Property = Button.IsPressedProperty, Value = true };
        trigP.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85)); tpl.Triggers.Add(trigP);
        btn.Template = tpl;

        // The click rebuilds the whole list, so this button is discarded and replaced right after
        // its own click.
        btn.Click += (_, _) => SetMicState(channelId, setsOn);

        return btn;
    }

    // Returns the effective display state: working delta first, then the cross-cue cache.
    private bool GetEffectiveState(string channelId) =>
        _workingDelta.TryGetValue(channelId, out var v)
            ? v
            : _globalState.GetValueOrDefault(channelId, false);

    private void SetMicState(string channelId, bool on)
    {
        _workingDelta[channelId] = on;
        _globalState[channelId]  = on;   // live-update cache so other cue editors see this immediately
        // Any change makes the cue saveable, as long as a cue is loaded.
        _saveBtn.IsEnabled = _cue is not null;
        RebuildList();
    }

    private void AllOff_Click(object sender, RoutedEventArgs e)
    {
        // Writing an explicit false for each active channel means saving will mute them, rather
        // than leaving them to follow the cache.
        foreach (var m in App.Current.CurrentShow?.X32Mics.Where(m => m.Active) ?? Enumerable.Empty<X32MicChannel>())
        {
            _workingDelta[m.ChannelId] = false;
            _globalState[m.ChannelId]  = false;
        }
        // ToList takes a snapshot of the keys before the loop writes values into the same
        // dictionary.
        foreach (var id in _workingDelta.Keys.ToList())   // mics since disabled in settings, still listed
            _globalState[id] = _workingDelta[id] = false;
        _saveBtn.IsEnabled = _cue is not null;
        RebuildList();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_cue is null) return;

        // The cue's MicDelta is replaced wholesale and changed in place, so channels removed here
        // vanish from the cue as well.
        _cue.MicDelta.Clear();
        foreach (var kv in _workingDelta)
            _cue.MicDelta[kv.Key] = kv.Value;
        // Marking the cue active makes the next LoadCue of this cue load the saved delta and show
        // Update.
        _cue.FxActive = true;
        _saveBtn.Content = "Update";

        CueMicUpdated?.Invoke(_cue);
        DoneEditing?.Invoke(this, EventArgs.Empty);
    }

    // --------- Helpers ---------

    private static string FormatChannelId(string channelId)
    {
        // ch/01 → "Ch 01", auxin/01 → "Aux 1"
        if (channelId.StartsWith("ch/", StringComparison.OrdinalIgnoreCase))
            return $"Ch {channelId[3..]}";
        // The part after "auxin/" is parsed as a number, so "auxin/01" gives "Aux 1" while a
        // non-numeric part throws FormatException; "ch/" IDs keep their leading zeros, and any
        // other ID is shown as is.
        if (channelId.StartsWith("auxin/", StringComparison.OrdinalIgnoreCase))
            return $"Aux {int.Parse(channelId[6..])}";
        return channelId;
    }
}
