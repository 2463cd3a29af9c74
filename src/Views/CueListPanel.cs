using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CueDirector.Models;

namespace CueDirector.Views;

public partial class CueListPanel : UserControl
{
    public event Action? RecButtonClicked;
    /// <summary>
    /// Fires with the cue-type name after a cue-type toggle on a row is used.
    /// The toggled row is selected first.
    /// </summary>
    public event Action<string>? CueTypeToggled;
    /// <summary>
    /// Fires when the user explicitly clears a flag via the cue's context
    /// menu.
    /// </summary>
    public event EventHandler<CompoundCue>? CueFlagsChanged;
    /// <summary>Fires when any cue field in the grid is edited directly.</summary>
    public event EventHandler? CueDataChanged;
    public event EventHandler<CompoundCue>? CueDeleteRequested;
    public event EventHandler<CompoundCue>? CueSelected;

    private bool _isProcessing;
    private bool _isRecording;
    private bool _editMode = true;
    // At most one cue-type drill-in may be open at a time. Enforced through
    // each CueListItemVm's CanToggleType delegate, which ignores every toggle
    // except the owning cue's own open one.
    private (Guid CueId, string Action)? _actionEditLock;

    /// <summary>Toggle the edit grid between editable (edit mode) and
    /// read-only playback status (live view).</summary>
    public void SetEditMode(bool editable)
    {
        foreach (var vm in CueListView.Items.OfType<CueListItemVm>())
            vm.IsEditable = editable;
        // The flag is stored so that rows added later by AddCue or RebuildList get the same
        // editability through MakeVm.
        _editMode = editable;
    }

    /// <summary>
    /// Locks cue-type chip toggles to one editor. Passing null clears the
    /// lock after the owning editor hides.
    /// </summary>
    public void LockCueTypeToggle(CompoundCue? cue, string? action)
    {
        // The lock is set only when both the cue and the action are given. If either is null, the
        // lock is cleared.
        _actionEditLock = (cue, action) is (not null, not null)
            ? (cue.Id, action)
            : null;
    }

    public CueListItemVm? SelectedVm => CueListView.SelectedItem as CueListItemVm;

    /// <summary>All cue view models currently in the grid, in display order.</summary>
    public IEnumerable<CueListItemVm> Items => CueListView.Items.OfType<CueListItemVm>();

    /// <summary>Highlights the cue with the given ID, if present.</summary>
    public void SelectCue(Guid cueId)
    {
        var match = Items.FirstOrDefault(v => v.Cue.Id == cueId);
        if (match != null) CueListView.SelectedItem = match;
    }

    /// <summary>Scrolls the cue with the given ID into view without changing selection.</summary>
    public void ScrollToCue(Guid cueId)
    {
        var match = Items.FirstOrDefault(v => v.Cue.Id == cueId);
        if (match != null) CueListView.ScrollIntoView(match);
    }

    /// <summary>Marks the given cue as the active one; null clears the marker.</summary>
    public void SetActiveCue(CompoundCue? cue)
    {
        foreach (var vm in CueListView.Items.OfType<CueListItemVm>())
            vm.IsActive = cue != null && vm.Cue.Id == cue.Id;
    }

    // Cache of media file name → resolved thumbnail for the Player icon
    // tooltips. Failed lookups are cached as null so they aren't retried
    // every time the tooltip opens.
    private readonly Dictionary<string, BitmapImage?> _thumbnailCache = new(StringComparer.OrdinalIgnoreCase);

    public CueListPanel()
    {
        InitializeComponent();
    }

    public void SetNdiActive(bool active)
    {
        // Don't hide the button mid-operation — let the in-progress cue finish first
        if (!active && (_isRecording || _isProcessing)) return;
        RecBtn.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        // Hiding the button also resets the recording visuals, so a hidden button never keeps
        // showing the STOP state.
        if (!active) SetRecording(false);
    }

    public void SetRecording(bool recording)
    {
        _isRecording = recording;
        if (recording)
        {
            RecDot.Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0x30, 0x30));
            RecLabel.Text = "STOP";
            HeaderBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x30, 0x30));
            HeaderBorder.BorderThickness = new Thickness(0, 0, 0, 2);
        }
        else
        {
            RecDot.Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0x6b, 0x6b));
            RecLabel.Text = "REC";
            HeaderBorder.BorderBrush = (Brush)FindResource("BorderDefaultBrush");
            HeaderBorder.BorderThickness = new Thickness(0, 0, 0, 1);
        }
    }

    public void SetProcessing(bool processing, int progress = -1)
    {
        _isProcessing = processing;
        if (processing)
        {
            RecDot.Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0xAA, 0x00));
            RecBtn.Background = new SolidColorBrush(Color.FromRgb(0x33, 0x22, 0x00));
            RecBtn.BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xAA, 0x00));
            // A negative progress shows the text label, while 0 already shows "0%".
            RecLabel.Text = progress >= 0 ? $"{progress}%" : "Processing…";
            HeaderBorder.BorderBrush = (Brush)FindResource("BorderDefaultBrush");
            HeaderBorder.BorderThickness = new Thickness(0, 0, 0, 1);
        }
        else
        {
            RecDot.Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0x6b, 0x6b));
            RecBtn.Background = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A));
            RecBtn.BorderBrush = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
            RecLabel.Text = "REC";
        }
    }

    private void RecBtn_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while processing, so no new recording can start until processing is
        // cleared.
        if (_isProcessing) return;
        RecButtonClicked?.Invoke();
    }

    // ── Row view models ───────────────────────────────────────────────────

    /// <summary>
    /// Wraps a cue in a view model wired back to this panel's events.
    /// Every in-place edit goes back to the owner through the one
    /// <see cref="CueDataChanged"/> event.
    /// </summary>
    private CueListItemVm MakeVm(CompoundCue cue)
    {
        var vm = new CueListItemVm(cue);
        vm.IsEditable    = _editMode;
        // With no lock, every toggle is allowed. With a lock on (cue A, "Audio"), only cue A's
        // Audio toggle passes, and every other type on A and every type on other cues is refused.
        vm.CanToggleType = name => _actionEditLock is not { } l || (l.CueId == cue.Id && l.Action == name);
        // Selecting the row first makes the drill-in open within the same
        // logical interaction.
        vm.TypeToggled = name =>
        {
            // The row is selected before the event fires, so handlers reading SelectedVm see this
            // row.
            CueListView.SelectedItem = vm;
            CueTypeToggled?.Invoke(name);
        };
        vm.DataChanged   = () => CueDataChanged?.Invoke(this, EventArgs.Empty);
        return vm;
    }

    public void AddCue(CompoundCue cue)
    {
        CueListEmpty.Visibility = Visibility.Collapsed;
        CueListView.Items.Add(MakeVm(cue));
    }

    public void RemoveCue(CompoundCue cue)
    {
        var match = CueListView.Items.OfType<CueListItemVm>()
            .FirstOrDefault(i => i.Cue.Id == cue.Id);
        if (match != null) CueListView.Items.Remove(match);
        // The empty state is shown again only when the last row is gone.
        if (CueListView.Items.Count == 0)
            CueListEmpty.Visibility = Visibility.Visible;
    }

    // Removes all cues from the grid and shows the empty state
    public void Clear()
    {
        CueListView.Items.Clear();
        CueListEmpty.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds the grid to show exactly <paramref name="cues"/>, in their own
    /// order, discarding the old view wholesale. This does not persist anything.
    /// </summary>
    public void RebuildList(IEnumerable<CompoundCue> cues)
    {
        CueListView.Items.Clear();
        foreach (var cue in cues)
            CueListView.Items.Add(MakeVm(cue));
        CueListEmpty.Visibility = CueListView.Items.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CueListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection fires nothing, so listeners keep the last cue they were given.
        if (CueListView.SelectedItem is CueListItemVm vm)
            CueSelected?.Invoke(this, vm.Cue);
    }

    /// <summary>
    /// Moves selection to the next cue in the list (down). Clamps at last item.
    /// </summary>
    public void SelectNext()
    {
        int count = CueListView.Items.Count;
        if (count == 0) return;
        // With no selection the index is -1, so the next row is 0. For example, with 3 rows: -1
        // goes to 0, 1 goes to 2, and 2 stays at 2.
        int next = CueListView.SelectedIndex < count - 1
            ? CueListView.SelectedIndex + 1
            : CueListView.SelectedIndex;
        CueListView.SelectedIndex = next;
        CueListView.ScrollIntoView(CueListView.SelectedItem);
    }

    /// <summary>
    /// Moves selection to the previous cue in the list (up). Clamps at index 0.
    /// </summary>
    public void SelectPrev()
    {
        if (CueListView.Items.Count == 0) return;
        // With no selection the index is -1, which also lands on row 0.
        int prev = CueListView.SelectedIndex > 0
            ? CueListView.SelectedIndex - 1
            : 0;
        CueListView.SelectedIndex = prev;
        CueListView.ScrollIntoView(CueListView.SelectedItem);
    }

    /// <summary>
    /// Delete or Backspace on the selected row: after a confirmation prompt, fires
    /// <see cref="CueDeleteRequested"/> for the selected cue. Only fires while
    /// the list itself receives the key.
    /// </summary>
    private void CueListView_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete && e.Key != Key.Back) return;
        if (SelectedVm is not CueListItemVm vm) return;
        var prompt = string.IsNullOrWhiteSpace(vm.Cue.Label)
            ? vm.CueNumber : $"{vm.CueNumber} – {vm.Cue.Label}";
        // Cancel is the default button, so pressing Enter at the prompt does not delete.
        if (MessageBox.Show($"Delete cue {prompt}?", "Delete Cue",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK)
        {
            CueDeleteRequested?.Invoke(this, vm.Cue);
        }
        // The key is marked handled even when the delete is cancelled, so Delete and Backspace
        // never travel on to other handlers.
        e.Handled = true;
    }

    // ── Context menu: clear a single cue-type's payload for this cue ────

    private static CueListItemVm? VmFromSender(object sender)
    {
        if (sender is not FrameworkElement fe) return null;
        // The menu lives under the row's Border, whose DataContext is the
        // row's view model.
        return fe.DataContext as CueListItemVm;
    }

    private void ClearCue_MenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi) return;
        // Walk up from the menu item to reach the owning border/context menu,
        // and recover which cue-type tag was set to show this menu at all.
        var border = (mi.Parent as ContextMenu)?.PlacementTarget as FrameworkElement;
        if (border?.DataContext is not CueListItemVm vm) return;
        // The border's Tag names the cue type whose menu was opened.
        switch (border.Tag as string)
        {
            case "Lights":   vm.ClearLights();   break;
            case "Audio":    vm.ClearAudio();    break;
            case "Video":    vm.ClearVideo();    break;
            case "Timeline": vm.ClearTimeline(); break;
            case "Fx":       vm.ClearFx();       break;
            case "Ptz":      vm.ClearPtz();      break;
        }
        CueFlagsChanged?.Invoke(this, vm.Cue);
    }

    // ── Player thumbnail tooltip ────────────────────────────────────────

    private void PlayIcon_ToolTipOpening(object sender, ToolTipEventArgs e)
    {
        if (sender is not TextBlock tb || tb.DataContext is not CueListItemVm vm) return;
        if (tb.ToolTip is not ToolTip tt || tt.Content is not Image img) return;

        // The file name is stored without an extension and is matched by ResolveMediaFile against
        // any extension.
        var mediaFile = vm.Cue.VideoFileName;
        if (string.IsNullOrWhiteSpace(mediaFile))
        {
            e.Handled = true;  // no file assigned, suppress the empty tooltip
            return;
        }
        if (_thumbnailCache.TryGetValue(mediaFile, out var cached))
        {
            if (cached is null)
            {
                e.Handled = true;  // previously failed, don't retry every time
                return;
            }
            img.Source = cached;
            return;
        }

        var settings = App.Current.Settings;
        // The Screen 1 folder is searched first, and the library folder only when nothing is found
        // there.
        var resolved = ResolveMediaFile(mediaFile, settings.VideoScreen1Folder)
                    ?? ResolveMediaFile(mediaFile, settings.VideoLibraryFolder);
        if (resolved == null)
        {
            // Failures stay cached for the life of this panel, so a file added later won't show
            // until a new panel is made.
            _thumbnailCache[mediaFile] = null;
            e.Handled = true;
            return;
        }

        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(resolved, UriKind.Absolute);
            // Decode at a small preview width rather than full resolution.
            bmp.DecodePixelWidth = 200;
            // OnLoad reads the file completely during EndInit, so the file is not held open.
            // Freeze then makes the bitmap read-only so the cached copy can be reused.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            _thumbnailCache[mediaFile] = bmp;
            img.Source = bmp;
        }
        catch
        {
            // Any load or decode failure is cached the same way as a file that could not be found.
            _thumbnailCache[mediaFile] = null;
            e.Handled = true;
        }
    }

    private static string? ResolveMediaFile(string nameNoExt, string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder))
            return null;
        // Any I/O failure during enumeration counts as not found. When several files share the
        // name with different extensions, the first one enumerated wins.
        try
        {
            return System.IO.Directory.EnumerateFiles(folder)
                .FirstOrDefault(f => string.Equals(
                    System.IO.Path.GetFileNameWithoutExtension(f), nameNoExt,
                    StringComparison.OrdinalIgnoreCase));
        }
        catch { return null; }
    }
}
