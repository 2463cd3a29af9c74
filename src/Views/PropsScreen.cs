/*
 * Builds, in code, a screen with two collapsible cards: a list of named prop locations, and a
 * table of props where each prop has a name, a chosen location and a crew note. Both lists are
 * read from and written straight into App.Current.Settings, and every edit, add or delete starts
 * SaveSettingsAsync without awaiting it. Each list is redrawn from scratch by its Rebuild method
 * rather than patched, so any change to the locations also rebuilds the prop rows to refresh their
 * location dropdowns. The two list panels are fields filled in while the cards are built, so the
 * rebuild methods work only once both cards exist.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CueDirector.Models;

namespace CueDirector.Views;

/// <summary>
/// Props screen — two collapsible cards:
///   1. Locations  — user-managed location names shown in the column 2 dropdown
///   2. Props      — each row: Prop Name | Location dropdown | Crew Note
/// </summary>
public sealed class PropsScreen : UserControl
{
    /// <summary>
    /// EnsureDefaults copies these into settings whenever the saved location list is empty.
    /// </summary>
    private static readonly string[] DefaultLocations =
    {
        "Up Stage",
        "Down Stage",
        "Center Stage",
        "Stage Right",
        "Stage Left",
        "Full Stage",
        "With Actor",
    };

    /// <summary>
    /// The rebuild methods clear and refill these containers. They stay null until
    /// BuildLocationsCard and BuildPropsCard assign them.
    /// </summary>
    private StackPanel? _locationListPanel;
    private StackPanel? _propListPanel;
    private TextBox?    _newLocationBox;

    public PropsScreen()
    {
        Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AppBackgroundBrush"];

        // This runs before the cards are built, so the first RebuildLocationList and the prop
        // dropdowns already see the seeded names.
        EnsureDefaults();

        var root = new Grid();
        // The header row sizes to its content, and the scrolling card area takes the remaining
        // height.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Header bar
        var header = new Border
        {
            Background      = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SubtleSurfaceBrush"],
            BorderBrush     = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding         = new Thickness(32, 20, 32, 20),
            Child = new TextBlock
            {
                Text  = "Props",
                Style = (Style)System.Windows.Application.Current.Resources["HeadingStyle"]
            }
        };
        Grid.SetRow(header, 0);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        var stack = new StackPanel
        {
            Margin = new Thickness(32, 24, 32, 32)
        };

        // The Locations card is built first. Its add and delete handlers call RebuildPropList,
        // which needs _propListPanel, and BuildPropsCard creates that panel before the constructor
        // returns and before any click can happen.
        stack.Children.Add(BuildLocationsCard());
        stack.Children.Add(BuildPropsCard());

        scroll.Content = stack;
        Grid.SetRow(scroll, 1);

        root.Children.Add(header);
        root.Children.Add(scroll);
        Content = root;
    }

    // ── Defaults ──────────────────────────────────────────────────
    private static void EnsureDefaults()
    {
        var settings = App.Current.Settings;
        // Only an empty list is seeded. If every location is deleted and the screen is built
        // again, the seven defaults come back; a list with even one entry is left as it is.
        if (settings.PropLocations.Count == 0)
        {
            foreach (var name in DefaultLocations)
            {
                settings.PropLocations.Add(new PropLocation
                {
                    Name      = name,
                    IsDefault = true
                });
            }
        }
    }

    // ── Locations card ────────────────────────────────────────────
    private StackPanel BuildLocationsCard()
    {
        var card = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 40)
        };

        // The card starts collapsed. The click handler below toggles this captured flag, the
        // body's visibility and the arrow glyph together, and each card keeps its own flag.
        bool expanded = false;
        var body = new StackPanel { Visibility = Visibility.Collapsed };

        var arrowLabel = new TextBlock
        {
            Text              = "►",
            FontSize          = 10,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground        = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextMutedBrush"],
            Margin            = new Thickness(0, 0, 8, 0)
        };

        var heading = new StackPanel { Orientation = Orientation.Horizontal };
        heading.Children.Add(arrowLabel);
        heading.Children.Add(new TextBlock
        {
            Text  = "Locations",
            Style = (Style)System.Windows.Application.Current.Resources["CardHeadingStyle"]
        });

        var headerBtn = new Button
        {
            Content                 = heading,
            Background              = System.Windows.Media.Brushes.Transparent,
            BorderThickness         = new Thickness(0),
            Cursor                  = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment     = System.Windows.HorizontalAlignment.Left,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            Margin                  = new Thickness(0, 0, 0, 4),
            Padding                 = new Thickness(0)
        };
        headerBtn.Click += delegate
        {
            expanded            = !expanded;
            body.Visibility     = expanded ? Visibility.Visible : Visibility.Collapsed;
            arrowLabel.Text     = expanded ? "▼" : "►";
        };

        card.Children.Add(headerBtn);

        // ── Location rows ─────────────────────────────────────────
        _locationListPanel = new StackPanel();
        // The rows sit in their own panel so RebuildLocationList can clear them without removing
        // the add-location row below.
        body.Children.Add(_locationListPanel);

        // ── Add-location input row ────────────────────────────────
        var addRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin      = new Thickness(0, 8, 0, 0)
        };

        _newLocationBox = MakeInlineTextBox("", 60);
        _newLocationBox.Width  = 220;
        _newLocationBox.Margin = new Thickness(0, 0, 8, 0);
        // Pressing Enter in the box does the same as the Add Location button.
        _newLocationBox.KeyDown += delegate(object _, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter) AddLocation();
        };

        var btnAdd = new Button
        {
            Content = "Add Location",
            Style   = (Style)System.Windows.Application.Current.Resources["SecondaryButtonStyle"],
        };
        btnAdd.Click += delegate { AddLocation(); };

        addRow.Children.Add(_newLocationBox);
        addRow.Children.Add(btnAdd);
        body.Children.Add(addRow);

        card.Children.Add(body);
        // This fills the rows now that _locationListPanel exists.
        RebuildLocationList();
        return card;
    }

    private void RebuildLocationList()
    {
        _locationListPanel!.Children.Clear();
        // The flag flips after each row and starts false, so the first row is transparent and the
        // second, fourth and so on get the tint.
        bool alt = false;
        foreach (var loc in App.Current.Settings.PropLocations)
        {
            _locationListPanel.Children.Add(BuildLocationRow(loc, alt));
            alt = !alt;
        }
    }

    private Grid BuildLocationRow(PropLocation loc, bool alt)
    {
        var row = new Grid { Height = 36 };
        // White at alpha 15 of 255 gives a faint stripe over the screen background.
        row.Background = alt
            ? new SolidColorBrush(Color.FromArgb(15, 255, 255, 255))
            : System.Windows.Media.Brushes.Transparent;

        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var nameLabel = new TextBlock
        {
            Text    = loc.Name,
            Style   = (Style)System.Windows.Application.Current.Resources["LabelStyle"],
            FontSize = (double)System.Windows.Application.Current.Resources["FontSizeBody"],
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Padding = new Thickness(4, 0, 4, 0)
        };

        var del = MakeDeleteBtn();
        del.Click += delegate
        {
            // The location object is removed by reference. Any prop whose LocationName equals the
            // removed name is then reset to empty, so if two locations share a name, deleting one
            // also clears props placed at the other.
            App.Current.Settings.PropLocations.Remove(loc);
            foreach (var prop in App.Current.Settings.PropItems)
                if (prop.LocationName == loc.Name) prop.LocationName = "";
            _ = App.Current.SaveSettingsAsync();
            RebuildLocationList();
            RebuildPropList();  // update combos
        };

        Grid.SetColumn(del, 1);
        row.Children.Add(nameLabel);
        row.Children.Add(del);
        return row;
    }

    private void AddLocation()
    {
        // Input is trimmed, and blank input returns with nothing saved. The name is not checked
        // against the list, so a repeated name becomes another entry.
        string name = _newLocationBox!.Text.Trim();
        if (string.IsNullOrEmpty(name)) return;

        App.Current.Settings.PropLocations.Add(new PropLocation
        {
            Name      = name,
            IsDefault = false
        });
        _ = App.Current.SaveSettingsAsync();
        _newLocationBox.Clear();
        RebuildLocationList();
        // The prop list is rebuilt because every prop row's dropdown lists the locations as they
        // were when the row was built.
        RebuildPropList();  // update combos
    }

    // ── Props card ────────────────────────────────────────────────
    private StackPanel BuildPropsCard()
    {
        var card = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 40)
        };

        bool expanded = false;
        // The card starts collapsed and toggles exactly like the Locations card, with its own
        // captured flag.
        var body = new StackPanel { Visibility = Visibility.Collapsed };

        var arrowLabel = new TextBlock
        {
            Text              = "►",
            FontSize          = 10,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground        = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextMutedBrush"],
            Margin            = new Thickness(0, 0, 8, 0)
        };

        var heading = new StackPanel { Orientation = Orientation.Horizontal };
        heading.Children.Add(arrowLabel);
        heading.Children.Add(new TextBlock
        {
            Text  = "Props",
            Style = (Style)System.Windows.Application.Current.Resources["CardHeadingStyle"]
        });

        var headerBtn = new Button
        {
            Content                    = heading,
            Background                 = System.Windows.Media.Brushes.Transparent,
            BorderThickness            = new Thickness(0),
            Cursor                     = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment        = System.Windows.HorizontalAlignment.Left,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            Margin                     = new Thickness(0, 0, 0, 4),
            Padding                    = new Thickness(0)
        };
        headerBtn.Click += delegate
        {
            expanded        = !expanded;
            body.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            arrowLabel.Text = expanded ? "▼" : "►";
        };

        card.Children.Add(headerBtn);

        // ── Column header ─────────────────────────────────────────
        body.Children.Add(BuildPropColumnHeader());

        // Only the prop rows live in this panel, so the column header above and the add button
        // below survive RebuildPropList.
        _propListPanel = new StackPanel();
        body.Children.Add(_propListPanel);

        // ── Add Prop button ───────────────────────────────────────
        var addBtn = new Button
        {
            Content             = "+ Add Prop",
            Style               = (Style)System.Windows.Application.Current.Resources["SecondaryButtonStyle"],
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin              = new Thickness(0, 8, 0, 0)
        };
        addBtn.Click += delegate
        {
            // The new item is added to the settings list, and the whole table is redrawn to show
            // it.
            App.Current.Settings.PropItems.Add(new PropItem());
            _ = App.Current.SaveSettingsAsync();
            RebuildPropList();
        };

        body.Children.Add(addBtn);

        card.Children.Add(body);
        RebuildPropList();
        return card;
    }

    private static Grid BuildPropColumnHeader()
    {
        var g = new Grid { Height = 28 };
        g.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SubtleSurfaceBrush"];
        // The header and every row call SetPropColumns, so the same fixed widths keep the header
        // text aligned with the row cells. The fourth column stays empty here; in each row it
        // holds the delete button.
        SetPropColumns(g);

            void Hdr(string text, int col)
            {
                var tb = new TextBlock
                {
                    Text              = text,
                    Style             = (Style)System.Windows.Application.Current.Resources["MetaStyle"],
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Padding           = new Thickness(6, 0, 6, 0),
                    FontSize          = (double)System.Windows.Application.Current.Resources["FontSizeBody"],
                    FontWeight        = FontWeights.SemiBold
                };
                Grid.SetColumn(tb, col);
                g.Children.Add(tb);
            }

        Hdr("Prop Name",  0);
        Hdr("Location",   1);
        Hdr("Crew Note",  2);
        return g;
    }

    private static void SetPropColumns(Grid g)
    {
        // The name and location get fixed 180 and 160 pixel columns. The note column takes the
        // leftover width, and the last column sizes itself to the delete button.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    }

    private void RebuildPropList()
    {
        _propListPanel!.Children.Clear();
        bool alt = false;
        foreach (var item in App.Current.Settings.PropItems)
        {
            _propListPanel.Children.Add(BuildPropRow(item, alt));
            alt = !alt;
        }
    }

    private Grid BuildPropRow(PropItem item, bool alt)
    {
        var row = new Grid { Height = 42 };
        row.Background = alt
            ? new SolidColorBrush(Color.FromArgb(15, 255, 255, 255))
            : System.Windows.Media.Brushes.Transparent;
        SetPropColumns(row);

        var nameBox = MakeInlineTextBox(item.Name, 120);
        // This is one point above the body size that MakeInlineTextBox sets.
        nameBox.FontSize = (double)System.Windows.Application.Current.Resources["FontSizeBody"] + 1;
        // The handler is attached after the box is created with item.Name, so the initial text
        // causes no write. After that, every keystroke copies the text into the item and starts a
        // save.
        nameBox.TextChanged += delegate
        {
            item.Name = nameBox.Text;
            _ = App.Current.SaveSettingsAsync();
        };

        var locBox = new ComboBox
        {
            Margin            = new Thickness(4, 3, 4, 3),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        ApplyComboStyle(locBox);
        // The dropdown is filled and its selection set before SelectionChanged is attached, so the
        // initial selection does not write back to the item.
        PopulateLocationCombo(locBox, item.LocationName);
        locBox.SelectionChanged += delegate
        {
            if (locBox.SelectedItem is ComboBoxItem ci)
            {
                // The Tag carries the location name, and the (None) entry's Tag is empty, so
                // choosing (None) clears the prop's location.
                item.LocationName = ci.Tag as string ?? "";
                _ = App.Current.SaveSettingsAsync();
            }
        };

        var noteBox = MakeInlineTextBox(item.CrewNote, 500);
        noteBox.FontSize = (double)System.Windows.Application.Current.Resources["FontSizeBody"] + 1;
        noteBox.TextChanged += delegate
        {
            item.CrewNote = noteBox.Text;
            _ = App.Current.SaveSettingsAsync();
        };

        var del = MakeDeleteBtn();
        del.Click += delegate
        {
            // The prop is removed by reference, so only this row's prop goes, even if another prop
            // has the same name.
            App.Current.Settings.PropItems.Remove(item);
            _ = App.Current.SaveSettingsAsync();
            RebuildPropList();
        };

        Grid.SetColumn(locBox,   1);
        Grid.SetColumn(noteBox,  2);
        Grid.SetColumn(del,      3);
        row.Children.Add(nameBox);
        row.Children.Add(locBox);
        row.Children.Add(noteBox);
        row.Children.Add(del);
        return row;
    }

    // ── Shared helpers ────────────────────────────────────────────

    /// <summary>
    /// Populates a location ComboBox with None + all saved locations,
    /// then selects the previously saved location name.
    /// </summary>
    private static void PopulateLocationCombo(ComboBox cb, string selected)
    {
        cb.Items.Clear();

        // (None) always comes first, with an empty Tag that matches an empty LocationName.
        var none = new ComboBoxItem { Content = "(None)", Tag = "" };
        cb.Items.Add(none);

        bool found = false;
        foreach (var loc in App.Current.Settings.PropLocations)
        {
            var item = new ComboBoxItem { Content = loc.Name, Tag = loc.Name };
            cb.Items.Add(item);
            // When names repeat, each match overwrites the selection, so the last matching entry
            // ends up selected.
            if (loc.Name == selected) { cb.SelectedItem = item; found = true; }
        }

        // A stored name that matches no location shows (None), but the stored LocationName is left
        // unchanged until the user picks an entry.
        if (!found) cb.SelectedItem = none;
    }

    /// <summary>
    /// Each call returns a new button, because a WPF element can have only one parent and every row
    /// needs its own.
    /// </summary>
    private static Button MakeDeleteBtn() => new Button
    {
        Content         = new TextBlock
        {
            Text       = "✕",
            Foreground = new SolidColorBrush(Color.FromRgb(229, 62, 62)),
            FontSize   = 14,
            FontWeight = FontWeights.Bold
        },
        Background      = System.Windows.Media.Brushes.Transparent,
        BorderThickness = new Thickness(0),
        Padding         = new Thickness(6, 0, 6, 0),
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        Cursor          = System.Windows.Input.Cursors.Hand
    };

    /// <summary>
    /// The bottom-only border makes the box look like an underlined field. maxLength limits typing,
    /// to 120 for prop names and 500 for notes; text assigned through Text is not cut to it.
    /// </summary>
    private static TextBox MakeInlineTextBox(string value, int maxLength) => new TextBox
    {
        Text            = value,
        MaxLength       = maxLength,
        Background      = System.Windows.Media.Brushes.Transparent,
        BorderThickness = new Thickness(0, 0, 0, 1),
        BorderBrush     = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["BorderDefaultBrush"],
        Foreground      = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"],
        FontFamily      = (System.Windows.Media.FontFamily)System.Windows.Application.Current.Resources["DefaultFont"],
        FontSize        = (double)System.Windows.Application.Current.Resources["FontSizeBody"],
        Padding         = new Thickness(6, 4, 6, 4),
        Margin          = new Thickness(4, 3, 4, 3),
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        CaretBrush      = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"],
        SelectionBrush  = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AccentBrush"]
    };

    /// <summary>
    /// This sets only colours and font from the app resources and leaves the control template as it
    /// is.
    /// </summary>
    private static void ApplyComboStyle(ComboBox cb)
    {
        cb.Background  = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SurfaceBrush"];
        cb.Foreground  = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"];
        cb.BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["BorderDefaultBrush"];
        cb.FontFamily  = (System.Windows.Media.FontFamily)System.Windows.Application.Current.Resources["DefaultFont"];
        cb.FontSize    = (double)System.Windows.Application.Current.Resources["FontSizeBody"];
    }
}
