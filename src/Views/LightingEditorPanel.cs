/*
 * Edits one cue's lighting by rebuilding the whole body of controls from the cue and App settings
 * on LoadCue and after structural changes. Each control writes into the cue through
 * CueLightingService and then calls Changed. Changed refreshes the cue's active state, then either
 * rebuilds or replays the _sync actions so the live controls show the new values, and raises
 * CueLightingUpdated. Levels and colours are read from the cue's own values together with
 * _inherited, the DMX state worked out from the cues before it. _channels holds each fixture's
 * profile channels as (type, DMX key) pairs, which every level and colour call takes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Views;

// Editor for a cue's lighting: fixtures, levels and colours (DmxDelta), saved scenes / groups / colours,
// pixel looks per strand (PixelDelta), strobe FX and dimmer fade.
// Every change is written into the cue at once and announced through CueLightingUpdated.
public sealed class LightingEditorPanel : UserControl
{
    /// <summary>
    /// Raised only by the Done button; what happens next is up to the host.
    /// </summary>
    public event EventHandler?        DoneEditing;
    /// <summary>
    /// Raised with the edited cue after every change.
    /// </summary>
    public event Action<CompoundCue>? CueLightingUpdated;

    private CompoundCue? _cue;
    /// <summary>
    /// Recomputed only in LoadCue, so it reflects the show's cue order at load time.
    /// </summary>
    private Dictionary<string, byte> _inherited = new();   // DMX state the cue starts from
    /// <summary>
    /// Refilled on each Rebuild. A fixture whose profile cannot be resolved gets an empty list,
    /// which FixtureRow shows as a missing profile.
    /// </summary>
    private readonly Dictionary<Guid, List<(ChannelType Type, string Key)>> _channels = new();
    /// <summary>
    /// Cleared on each Rebuild, because its closures point at controls that are thrown away.
    /// </summary>
    private readonly List<Action> _sync = new();            // re-read the live controls after a change
    /// <summary>
    /// True while Sync runs. Sync setting slider.Value fires ValueChanged, and this flag keeps that
    /// from writing levels back into the cue.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Content area that Rebuild clears and fills.
    /// </summary>
    private readonly StackPanel _body;

    public LightingEditorPanel()
    {
        Background = Res<Brush>("AppBackgroundBrush");

        var dock = new DockPanel { LastChildFill = true };

        // header
        var header = new Border
        {
            Background      = Res<Brush>("SubtleSurfaceBrush"),
            BorderBrush     = Res<Brush>("BorderDefaultBrush"),
            BorderThickness = new Thickness(0, 1, 0, 1),
            Padding         = new Thickness(12, 7, 8, 7),
        };
        DockPanel.SetDock(header, Dock.Top);

        var hPanel = new DockPanel();
        var doneBtn = new Button { Content = "Done", Style = Res<Style>("PrimaryButtonStyle") };
        doneBtn.Click += (_, _) => DoneEditing?.Invoke(this, EventArgs.Empty);
        var clearBtn = new Button { Content = "Clear Lights", Style = Res<Style>("SecondaryButtonStyle"), Margin = new Thickness(0, 0, 6, 0) };
        clearBtn.Click += (_, _) =>
        {
            if (_cue is null) return;
            CueLightingService.Clear(_cue);
            // Rebuild rather than Sync, so every section is redrawn from the cleared cue.
            Changed(rebuild: true);
        };
        // Right-docked children are added first: Done sits at the far right and Clear to its left.
        // The title, added last, fills what is left because LastChildFill defaults to true.
        DockPanel.SetDock(doneBtn, Dock.Right);
        DockPanel.SetDock(clearBtn, Dock.Right);
        hPanel.Children.Add(doneBtn);
        hPanel.Children.Add(clearBtn);
        hPanel.Children.Add(new TextBlock
        {
            Text              = "Lights",
            Style             = Res<Style>("CardHeadingStyle"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        header.Child = hPanel;
        dock.Children.Add(header);

        _body = new StackPanel { Margin = new Thickness(8, 8, 8, 12) };
        // Last child, so the scroll area fills the space under the header.
        dock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _body });

        Content = dock;
    }

    // --------- Public API ---------

    public void LoadCue(CompoundCue cue)
    {
        _cue = cue;
        // IndexOf gives -1 when no show is open or the cue is not in it; that index is passed on
        // unchanged.
        var cues = App.Current.CurrentShow?.Cues ?? new List<CompoundCue>();
        _inherited = DmxStateService.ComputeEffectiveState(cues, cues.IndexOf(cue));
        Rebuild();
    }

    // --------- Building ---------

    private void Rebuild()
    {
        // Cleared before the null check, so a null cue leaves an empty panel with no stale sync
        // actions.
        _body.Children.Clear();
        _sync.Clear();
        _channels.Clear();
        if (_cue is not { } cue) return;
        var s = App.Current.Settings;

        // Every patched fixture gets an entry, even one without a profile, so the _channels[f.Id]
        // lookups below never miss for a fixture in settings.
        foreach (var fi in s.Fixtures)
            _channels[fi.Id] = DmxStateService.ResolveProfile(fi)?.Channels
                .Select(ch => (ch.ChannelType, DmxStateService.Key(fi.Universe, DmxStateService.AbsAddress(fi, ch))))
                .ToList() ?? new();

        Section("Fixtures");
        if (s.Fixtures.Count == 0)
            _body.Children.Add(Meta("No fixtures patched. Add them under Fixtures."));
        else
        {
            // The null row acts on every selected fixture and sits above the individual fixture
            // rows.
            _body.Children.Add(FixtureRow(null));
            foreach (var fi in s.Fixtures) _body.Children.Add(FixtureRow(fi));
        }

        // Scenes and groups share ApplyPreset. ButtonSection skips a list with no items, so its
        // heading is not shown.
        ButtonSection("Scenes", s.LightingScenes, p => p.Name, null, p => CueLightingService.ApplyPreset(cue, p));
        ButtonSection("Groups", s.LightingGroups, p => p.Name, null, p => CueLightingService.ApplyPreset(cue, p));
        ButtonSection("Colours", s.LightingColors, c => c.Label, c => new SolidColorBrush(c.ChipColor), c =>
        {
            // A colour that stored fixture ids first replaces the cue's selection, so Selected()
            // then returns those fixtures. A colour with no ids applies to the current selection.
            // ButtonSection's click handler calls Changed afterwards.
            if (c.FixtureIds.Count > 0) cue.LightingFixtureIds = new List<Guid>(c.FixtureIds);
            SetColor(Selected(), c.R, c.G, c.B, c.W);
        });

        // Save the look, the selection or a colour for other cues (scenes light the room when no script is open).
        Section("Save");
        var save = new WrapPanel();
        // The snapshot covers the selected fixtures' channels, or every patched fixture's when
        // nothing is selected. Values include the inherited state. DistinctBy keeps the first of
        // any shared keys so ToDictionary cannot hit a duplicate.
        save.Children.Add(SaveButton("Save as Scene", s.LightingScenes, name => new LightingPreset
        {
            Name = name,
            FixtureIds = Selected().Select(f => f.Id).ToList(),
            ChannelSnapshot = (Selected() is { Count: > 0 } sel ? sel : s.Fixtures)
                .SelectMany(f => _channels[f.Id]).DistinctBy(c => c.Key)
                .ToDictionary(c => c.Key, c => CueLightingService.Value(cue, _inherited, c.Key)),
        }));
        // A group stores only the selection, not channel values.
        save.Children.Add(SaveButton("Save Group", s.LightingGroups, name => new LightingPreset
        {
            Name = name, FixtureIds = Selected().Select(f => f.Id).ToList(),
        }));
        // Takes the colour of the first selected fixture that has colour channels. It returns null
        // when there is no such fixture, and SaveButton then shows the "select a colour fixture"
        // message.
        save.Children.Add(SaveButton("Save Colour", s.LightingColors, name =>
            Selected().FirstOrDefault(f => CueLightingService.HasColor(_channels[f.Id])) is not { } first ? null :
            CueLightingService.Color(cue, _inherited, _channels[first.Id]) is var (r, g, b, w)
                ? new LightingColor { Name = name, R = r, G = g, B = b, W = w, FixtureIds = Selected().Select(f => f.Id).ToList() }
                : null));
        _body.Children.Add(save);

        // The pixel section appears only when strands are patched.
        if (s.PixelStrands.Count > 0)
        {
            Section("Pixel looks");
            foreach (var strand in s.PixelStrands) _body.Children.Add(PixelRow(cue, strand));
        }

        Section("FX and fade");
        var fx = new WrapPanel();
        var strobe = new CheckBox
        {
            Content           = "Strobe selected fixtures",
            IsChecked         = cue.LightingFxEnabled,
            Foreground        = Res<Brush>("TextPrimaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin            = new Thickness(4, 0, 8, 0),
        };
        strobe.Click += (_, _) =>
        {
            // Checking also sets the FX type to Strobe; unchecking leaves the type as it is.
            cue.LightingFxEnabled = strobe.IsChecked == true;
            cue.LightingFxType    = LightingFxType.Strobe;
            Changed();
        };
        fx.Children.Add(strobe);
        // NumBox passes on only valid, non-negative numbers.
        fx.Children.Add(NumBox("for (s)", cue.LightingFxDurationSeconds, v => cue.LightingFxDurationSeconds = v));
        _body.Children.Add(fx);

        var fade = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        fade.Children.Add(FadeBox("Dimmer fade", cue.DimmerFadeDirection, d => cue.DimmerFadeDirection = d));
        fade.Children.Add(NumBox("over (s)", cue.DimmerFadeDurationSeconds, v => cue.DimmerFadeDurationSeconds = v));
        _body.Children.Add(fade);
        // Loads the new controls with the current values; _syncing stops the slider from writing
        // them back.
        Sync();
    }

    /// <summary>
    /// Returns fixtures in settings order whose ids are in the cue's list. Ids with no patched
    /// fixture are skipped, and a null list gives none.
    /// </summary>
    private List<FixtureInstance> Selected() =>
        App.Current.Settings.Fixtures.Where(f => _cue?.LightingFixtureIds?.Contains(f.Id) == true).ToList();

    // One fixture (checkbox = part of the cue's fixtures, level, colour), or with fi null
    // the same controls acting on all selected fixtures.
    private Grid FixtureRow(FixtureInstance? fi)
    {
        // Rows are built only by Rebuild, after its null check, so _cue is set here.
        var cue = _cue!;
        // Evaluated at each use, so the "Selected fixtures" row follows selection changes without
        // a rebuild.
        List<FixtureInstance> Targets() => fi is null ? Selected() : new List<FixtureInstance> { fi };

        var row = new Grid { Height = 36 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        // Columns hold the name or checkbox, the level slider, the level number and the colour
        // button.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        if (fi is null)
            row.Children.Add(new TextBlock
            {
                Text = "Selected fixtures", Style = Res<Style>("LabelStyle"), FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 8, 0),
            });
        else
        {
            var check = new CheckBox
            {
                Content           = $"{fi.InstanceName} · U{fi.Universe}·{fi.StartAddress:D3}",
                Foreground        = Res<Brush>("TextPrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(8, 0, 8, 0),
            };
            check.Click += (_, _) => { CueLightingService.SetSelected(cue, fi.Id, check.IsChecked == true); Changed(); };
            _sync.Add(() => check.IsChecked = cue.LightingFixtureIds?.Contains(fi.Id) == true);
            row.Children.Add(check);
            // With no resolved profile, the message spans the slider, number and colour columns,
            // and the row gets no level or colour controls. Only the checkbox sync is registered.
            if (_channels[fi.Id].Count == 0)
            {
                var missing = Meta($"Profile \"{fi.ProfileName}\" not found");
                Grid.SetColumn(missing, 1);
                Grid.SetColumnSpan(missing, 3);
                row.Children.Add(missing);
                return row;
            }
        }

        var slider = new Slider
        {
            Minimum = 0, Maximum = 255, TickFrequency = 1, IsSnapToTickEnabled = true,
            VerticalAlignment = VerticalAlignment.Center, IsMoveToPointEnabled = true,
        };
        var value  = new TextBlock { Style = Res<Style>("MetaStyle"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        // Writes the rounded value only to targets that have a level channel. Snapping to ticks
        // keeps it a whole number from 0 to 255.
        slider.ValueChanged += (_, e) =>
        {
            if (_syncing) return;
            foreach (var f in Targets().Where(f => CueLightingService.HasLevel(_channels[f.Id])))
                CueLightingService.SetLevel(cue, _inherited, _channels[f.Id], (byte)Math.Round(e.NewValue));
            Changed();
        };
        Grid.SetColumn(slider, 1);
        Grid.SetColumn(value, 2);
        row.Children.Add(slider);
        row.Children.Add(value);

        // For one fixture this is a bare swatch painted by the sync below; for the selection row
        // it is a labelled button.
        var swatch = new Button
        {
            Content         = fi is null ? "Colour…" : null,
            Style           = fi is null ? Res<Style>("SecondaryButtonStyle") : null,
            MinWidth        = 44,
            Margin          = new Thickness(6, 6, 4, 6),
            BorderBrush     = Res<Brush>("BorderDefaultBrush"),
            ToolTip         = "Pick colour",
        };
        swatch.Click += (_, _) => PickColor(Targets());
        Grid.SetColumn(swatch, 3);
        row.Children.Add(swatch);

        _sync.Add(() =>
        {
            var targets = Targets();
            // Shows the highest level among the targets, and 0 when there are none. Example:
            // selected levels 40 and 200 show 200, and moving the slider sets both to the new
            // value.
            byte level = targets.Select(f => CueLightingService.Level(cue, _inherited, _channels[f.Id])).DefaultIfEmpty().Max();
            slider.Value = level;
            value.Text   = level.ToString();
            slider.IsEnabled = targets.Any(f => CueLightingService.HasLevel(_channels[f.Id]));
            var colored = targets.FirstOrDefault(f => CueLightingService.HasColor(_channels[f.Id]));
            swatch.IsEnabled = colored is not null;
            if (fi is null) return;
            // Hidden rather than Collapsed keeps the column's space, so rows without colour stay
            // aligned.
            swatch.Visibility = colored is null ? Visibility.Hidden : Visibility.Visible;
            if (colored is null) return;
            // The painted colour adds white to each channel, capped at 255: r = 200 with w = 100
            // shows red as 255.
            var (r, g, b, w) = CueLightingService.Color(cue, _inherited, _channels[fi.Id]);
            swatch.Background = new SolidColorBrush(Color.FromRgb(
                (byte)Math.Min(255, r + w), (byte)Math.Min(255, g + w), (byte)Math.Min(255, b + w)));
        });
        return row;
    }

    private void PickColor(List<FixtureInstance> targets)
    {
        // The dialog opens on the current colour of the first target that has colour channels.
        // With no such target nothing happens.
        var first = targets.FirstOrDefault(f => CueLightingService.HasColor(_channels[f.Id]));
        if (_cue is null || first is null) return;
        var (r, g, b, w) = CueLightingService.Color(_cue, _inherited, _channels[first.Id]);
        var dlg = new LightingColorPickerDialog(r, g, b, w) { Owner = Window.GetWindow(this) };
        // Cancelling leaves the cue unchanged.
        if (dlg.ShowDialog() != true) return;
        SetColor(targets, dlg.PickedR, dlg.PickedG, dlg.PickedB, dlg.PickedW);
        Changed();
    }

    /// <summary>
    /// Does not call Changed; each caller does that itself after it returns.
    /// </summary>
    private void SetColor(List<FixtureInstance> targets, byte r, byte g, byte b, byte w)
    {
        foreach (var f in targets)
            CueLightingService.SetColor(_cue!, _channels[f.Id], r, g, b, w);
    }

    /// <summary>
    /// chip is given only for colours, and it tints the button border.
    /// </summary>
    private void ButtonSection<T>(string title, List<T> items, Func<T, string> label, Func<T, Brush>? chip, Action<T> apply)
    {
        if (items.Count == 0) return;
        Section(title);
        var wrap = new WrapPanel();
        foreach (var item in items)
        {
            var btn = new Button { Content = label(item), Style = Res<Style>("SecondaryButtonStyle"), Margin = new Thickness(0, 0, 6, 6) };
            if (chip is not null) btn.BorderBrush = chip(item);
            btn.Click += (_, _) => { apply(item); Changed(); };
            wrap.Children.Add(btn);
        }
        _body.Children.Add(wrap);
    }

    /// <summary>
    /// make returns null to reject the input. Cancelling the prompt or giving a blank name does
    /// nothing. After adding, the item is saved, the app-wide event is raised, and the panel
    /// rebuilds so the new button appears in its section.
    /// </summary>
    private Button SaveButton<T>(string text, List<T> list, Func<string, T?> make) where T : class
    {
        var btn = new Button { Content = text, Style = Res<Style>("SecondaryButtonStyle"), Margin = new Thickness(0, 0, 6, 6) };
        btn.Click += async (_, _) =>
        {
            var prompt = new SimpleTextPromptWindow(text, "Name", "") { Owner = Window.GetWindow(this) };
            if (prompt.ShowDialog() != true || string.IsNullOrWhiteSpace(prompt.Value)) return;
            if (make(prompt.Value.Trim()) is not { } item)
            {
                MessageBox.Show(Window.GetWindow(this), "Select a colour fixture first.", text, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            list.Add(item);
            await App.Current.SaveSettingsAsync();
            App.RaiseLightingScenesChanged();
            Rebuild();
        };
        return btn;
    }

    // A strand's look: "No change" leaves the strand on its inherited look (no PixelDelta entry).
    private WrapPanel PixelRow(CompoundCue cue, PixelStrand strand)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        row.Children.Add(new TextBlock
        {
            Text = strand.Name, Style = Res<Style>("LabelStyle"), Width = 140,
            VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 8, 0),
        });

        // look is null when the strand has no entry. The handlers below hold this reference, which
        // stays current because adding or removing the entry rebuilds the row.
        cue.PixelDelta.TryGetValue(strand.Id, out var look);
        var mode = Styled(new ComboBox { Width = 130, Margin = new Thickness(0, 0, 8, 0) });
        mode.Items.Add("No change");
        foreach (var m in Enum.GetNames<PixelEffectMode>()) mode.Items.Add(m);
        // Index 0 is "No change", and each mode sits one place later. The mapping holds while the
        // enum's values run 0, 1, 2… in name order.
        mode.SelectedIndex = look is null ? 0 : (int)look.Mode + 1;
        mode.SelectionChanged += (_, _) =>
        {
            // A new entry starts with one white colour. Adding or removing an entry rebuilds so
            // the swatch and number controls appear or go; changing the mode of an existing look
            // only syncs.
            if (mode.SelectedIndex <= 0) cue.PixelDelta.Remove(strand.Id);
            else if (look is null) cue.PixelDelta[strand.Id] = new PixelLook { Mode = (PixelEffectMode)(mode.SelectedIndex - 1), Colors = { "#FFFFFF" } };
            else look.Mode = (PixelEffectMode)(mode.SelectedIndex - 1);
            Changed(rebuild: look is null || mode.SelectedIndex <= 0);
        };
        row.Children.Add(mode);
        // Without a look, the row is just the name and the mode box.
        if (look is null) return row;

        // Colour swatches: click to change, right-click to remove, + to add.
        for (int i = 0; i < look.Colors.Count; i++)
        {
            // A per-swatch copy of the index for the closures below.
            int idx = i;
            var (r, g, b) = FromHex(look.Colors[i]);
            var sw = new Button
            {
                Width = 26, Height = 26, Margin = new Thickness(0, 0, 4, 0),
                Background = new SolidColorBrush(Color.FromRgb(r, g, b)),
                BorderBrush = Res<Brush>("BorderDefaultBrush"), ToolTip = look.Colors[i],
            };
            // The picker writes the new hex into this slot and rebuilds, which repaints the
            // swatches.
            sw.Click += (_, _) => PickPixelColor(r, g, b, hex => look.Colors[idx] = hex);
            sw.MouseRightButtonUp += (_, _) =>
            {
                // A look always keeps at least one colour.
                if (look.Colors.Count < 2) return;
                look.Colors.RemoveAt(idx);
                Changed(rebuild: true);
            };
            row.Children.Add(sw);
        }
        var add = new Button { Content = "+", Style = Res<Style>("SecondaryButtonStyle"), Margin = new Thickness(0, 0, 8, 0), ToolTip = "Add colour" };
        add.Click += (_, _) => PickPixelColor(255, 255, 255, hex => look.Colors.Add(hex));
        row.Children.Add(add);

        // Values are cut to whole numbers for these fields, so 2.7 becomes 2.
        row.Children.Add(NumBox("Speed",    look.Speed,        v => look.Speed        = (int)v));
        row.Children.Add(NumBox("Width",    look.ColorWidth,   v => look.ColorWidth   = (int)v));
        row.Children.Add(NumBox("Sparkles", look.SparkleCount, v => look.SparkleCount = (int)v));
        row.Children.Add(FadeBox("Fade", look.FadeDirection, d => look.FadeDirection = d));
        row.Children.Add(NumBox("over (s)", look.FadeDurationSeconds, v => look.FadeDurationSeconds = v));
        return row;
    }

    private void PickPixelColor(byte r, byte g, byte b, Action<string> set)
    {
        var dlg = new PixelColorPaletteDialog(r, g, b) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        set($"#{dlg.PickedR:X2}{dlg.PickedG:X2}{dlg.PickedB:X2}");
        Changed(rebuild: true);
    }

    // --------- Change handling ---------

    private void Changed(bool rebuild = false)
    {
        // UpdateActive runs first, so the refreshed controls and the listeners both see the
        // updated cue.
        if (_cue is null) return;
        CueLightingService.UpdateActive(_cue);
        if (rebuild) Rebuild();
        else Sync();
        CueLightingUpdated?.Invoke(_cue);
    }

    private void Sync()
    {
        _syncing = true;
        foreach (var a in _sync) a();
        _syncing = false;
    }

    // --------- Helpers ---------

    private static T Res<T>(string key) => (T)Application.Current.Resources[key];

    /// <summary>
    /// Returns the same control so it can be styled inline while it is built.
    /// </summary>
    private static T Styled<T>(T c) where T : Control
    {
        c.Background  = Res<Brush>("SurfaceBrush");
        c.Foreground  = Res<Brush>("TextSecondaryBrush");
        c.BorderBrush = Res<Brush>("BorderDefaultBrush");
        c.VerticalAlignment = VerticalAlignment.Center;
        return c;
    }

    private void Section(string title) => _body.Children.Add(new TextBlock
    {
        Text = title, Style = Res<Style>("MetaStyle"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(4, 12, 4, 6),
    });

    private static TextBlock Meta(string text) => new()
    {
        Text = text, Style = Res<Style>("MetaStyle"), TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0),
    };

    // Labelled number box; a valid non-negative number is written through set.
    private StackPanel NumBox(string label, double value, Action<double> set)
    {
        // Every keystroke that gives a valid number is written at once. Invalid or negative text
        // is ignored, which keeps the last valid value.
        var box = Styled(new TextBox { Text = value.ToString(), Width = 50, Padding = new Thickness(4, 2, 4, 2) });
        box.TextChanged += (_, _) =>
        {
            if (!double.TryParse(box.Text, out var v) || v < 0) return;
            set(v);
            Changed();
        };
        return Labelled(label, box);
    }

    /// <summary>
    /// Same order as the combo's item texts, so a selected index maps straight to a direction.
    /// </summary>
    private static readonly DimmerFadeDirection[] FadeDirections =
        { DimmerFadeDirection.None, DimmerFadeDirection.FadeUp, DimmerFadeDirection.FadeDown };

    private StackPanel FadeBox(string label, DimmerFadeDirection value, Action<DimmerFadeDirection> set)
    {
        var combo = Styled(new ComboBox { Width = 100, ItemsSource = new[] { "None", "Fade up", "Fade down" } });
        // A value not in the array gives -1, which leaves the combo with no selection.
        combo.SelectedIndex = Array.IndexOf(FadeDirections, value);
        // Math.Max turns -1 into index 0, None.
        combo.SelectionChanged += (_, _) => { set(FadeDirections[Math.Max(0, combo.SelectedIndex)]); Changed(); };
        return Labelled(label, combo);
    }

    private static StackPanel Labelled(string label, FrameworkElement control)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 10, 0) };
        p.Children.Add(Meta(label));
        p.Children.Add(control);
        return p;
    }

    /// <summary>
    /// Reads "#RRGGBB" as bytes, so "#FF8000" gives (255, 128, 0). Text that does not parse gives
    /// black.
    /// </summary>
    private static (byte R, byte G, byte B) FromHex(string hex) =>
        uint.TryParse(hex.Trim().TrimStart('#'), System.Globalization.NumberStyles.HexNumber, null, out var v)
            ? ((byte)(v >> 16), (byte)(v >> 8), (byte)v)
            : ((byte)0, (byte)0, (byte)0);
}
