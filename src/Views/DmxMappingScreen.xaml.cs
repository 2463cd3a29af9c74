/*
 * Shows a 512-channel DMX patch grid for one universe at a time and lets the user place, select
 * and delete fixture instances in it. Profiles become colour-coded list items, and each grid cell
 * keeps a ChannelCellVM whose state is copied onto a hand-built Border by UpdateBorderAppearance.
 * A placement, by click or by drag-and-drop, is checked against the cells, added to
 * App.Current.Settings.Fixtures, painted, checked for overlaps and autosaved, and then
 * PatchUpdated is raised. Choosing a template in the list and selecting a placed instance in the
 * grid exclude each other. Mouse hover over the grid shows a green or red preview of where the
 * chosen template would land.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using CueDirector.Models;
using CueDirector.Services;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Linq;

namespace CueDirector.Views
{
    public partial class DmxMappingScreen : UserControl
    {
        /// <summary>
        /// Raised after a placement, a Clear All or a removal, right after SavePatch is started;
        /// because SavePatch is async void, the save may not be finished when handlers run.
        /// </summary>
        public event EventHandler? PatchUpdated;

        /// <summary>
        /// One item per loaded profile, in load order; cells point at these objects as their Owner,
        /// so reloading profiles must be followed by a cell refresh.
        /// </summary>
        private readonly ObservableCollection<FixtureItemVM> _fixtures = new();
        /// <summary>
        /// The three 512-element arrays run in parallel: index i is DMX channel i + 1, and
        /// _cells[i] drives the look of _borderCells[i].
        /// </summary>
        private readonly ChannelCellVM[] _cells = new ChannelCellVM[512];
        private readonly Border[] _borderCells = new Border[512];
        private readonly Border[] _stripeElements = new Border[512];
        /// <summary>
        /// Template chosen in the fixture list for placing; SelectPlacedInstance sets it back to
        /// null so that only one kind of selection is active at a time.
        /// </summary>
        private FixtureItemVM? _selectedFixture;
        /// <summary>
        /// One-based universe number, set from the combo's SelectedIndex + 1, and compared directly
        /// with FixtureInstance.Universe.
        /// </summary>
        private int _currentUniverse = 1;

        // Hover preview state
        private int _previewStart = -1;
        /// <summary>
        /// Number of cells covered by the preview starting at the zero-based index _previewStart;
        /// -1 in _previewStart means no preview.
        /// </summary>
        private int _previewCount;
        /// <summary>
        /// True only when the hovered template fits before channel 512 and none of its cells has an
        /// owner; chooses the green or the red preview brush.
        /// </summary>
        private bool _previewValid;

        /// <summary>
        /// Ten accent colours handed out by profile position modulo 10, so the eleventh profile
        /// reuses the first colour.
        /// </summary>
        private static readonly Color[] Palette =
        {
            Color.FromRgb(60, 210, 180),
            Color.FromRgb(80, 200, 80),
            Color.FromRgb(80, 140, 255),
            Color.FromRgb(255, 200, 55),
            Color.FromRgb(190, 80, 255),
            Color.FromRgb(60, 210, 220),
            Color.FromRgb(255, 140, 55),
            Color.FromRgb(255, 100, 200),
            Color.FromRgb(100, 255, 180),
            Color.FromRgb(255, 180, 100)
        };

        /// <summary>
        /// Alpha 80 keeps the preview tint see-through; the preview brush replaces the cell
        /// background while the cell's border brush stays.
        /// </summary>
        private static readonly SolidColorBrush PreviewValidBrush   = new SolidColorBrush(Color.FromArgb(80, 50, 200, 80));
        private static readonly SolidColorBrush PreviewInvalidBrush = new SolidColorBrush(Color.FromArgb(80, 200, 60, 60));

        public DmxMappingScreen() {
            InitializeComponent();
            // Needed so that Focus() in SelectPlacedInstance can take keyboard focus and
            // OnPreviewKeyDown sees Delete or Backspace.
            Focusable = true;
            // Self-build the 512-cell canvas with embedded TextBlock numbers (tight vertical alignment)
            var dFont = TryFindResource("DefaultFont") as FontFamily ?? new FontFamily("Segoe UI");
            var dimNum = new SolidColorBrush(Color.FromRgb(130, 130, 130));
            var cellBorderDefault = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            // Builds the grid in code, one Border per channel, added in channel order.
            for (int i = 0; i < 512; i++)
            {
                int chNum = i + 1;
                // Number is one-based, while the Border Tag set below is the zero-based array
                // index.
                _cells[i] = new ChannelCellVM { Number = chNum };

                // Channel number label — centered
                var numTb = new TextBlock
                {
                    Text = chNum.ToString(),
                    FontSize = 9.5,
                    FontFamily = dFont,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = dimNum,          // static ref is fine — only used when no fixture owns cell
                    IsHitTestVisible = false
                };

                // Colour stripe — thin bar at cell bottom
                var stripe = new Border
                {
                    Height             = 3,
                    VerticalAlignment  = VerticalAlignment.Bottom,
                    IsHitTestVisible   = false,
                    Visibility         = Visibility.Collapsed
                };
                _stripeElements[i] = stripe;   // stored for later use

                var cellGrid = new Grid();
                cellGrid.Children.Add(numTb);
                cellGrid.Children.Add(stripe);

                // A Transparent (not null) background keeps the whole Border hit-testable even
                // though its TextBlock and stripe have IsHitTestVisible turned off; the int Tag is
                // what Cell_MouseDown and FindCellAtPoint read back.
                var border = new Border
                {
                    Height = 23,
                    Background = Brushes.Transparent,
                    BorderBrush = cellBorderDefault,
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(0.5),
                    Cursor = Cursors.Hand,
                    Child = cellGrid,
                    Tag = i
                };

                // Push hit detection onto the outer Border
                border.MouseLeftButtonDown += Cell_MouseDown;

                _borderCells[i] = border;
                ChannelGrid.Children.Add(border);
            }

            // Populate the Universe dropdown: 64 universes when a network output
            // is enabled, otherwise 2.
            bool networkOn = App.Current.Settings.SacnEnabled || App.Current.Settings.ArtNetEnabled;
            int universeCount = networkOn ? 64 : 2;
            // List position maps to universe number: entry 0 is "Universe 1", turned back into a
            // number by UniverseCombo_SelectionChanged.
            UniverseCombo.ItemsSource = Enumerable.Range(1, universeCount).Select(i => $"Universe {i}").ToArray();
            UniverseCombo.SelectedIndex = 0;

            // Load all fixture profiles
            LoadAllProfiles();
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Patching Canvas — ViewModel Layer
        // ─────────────────────────────────────────────────────────────────────
        #region ViewModels

        public sealed class FixtureItemVM
        {
            /// <summary>
            /// Immutable list entry for one profile; ProfileName is the key matched
            /// case-insensitively against FixtureInstance.ProfileName when cells are filled.
            /// </summary>
            public string ProfileName { get; init; } = "";
            public int    ChannelCount { get; init; }
            public Brush  AccentBrush { get; init; } = System.Windows.Media.Brushes.Gray;
            public int    ColorIndex { get; init; }
            public Color  AccentColor { get; init; }
            /// <summary>
            /// For a profile named "X" with 6 channels this gives "X  -  6ch".
            /// </summary>
            public string DisplayName => $"{ProfileName}  -  {ChannelCount}ch";
        }

        /// <summary>
        /// Per-channel state for the visible universe: who owns the channel, which placed instance
        /// it belongs to, and whether it is highlighted as selected.
        /// </summary>
        public sealed class ChannelCellVM : INotifyPropertyChanged
        {
            public int Number { get; init; }

            private FixtureItemVM? _owner;
            public FixtureItemVM? Owner
            {
                get => _owner;
                // Also raises change notices for every property derived from the owner; the Border
                // itself is painted only by UpdateBorderAppearance, so callers must still repaint
                // that index after a change.
                set { _owner = value; Notify(nameof(Owner)); Notify(nameof(CellBackground)); Notify(nameof(CellBorderBrush)); Notify(nameof(NumberForeground)); Notify(nameof(ToolTip)); }
            }

            private Guid? _placedId;
            /// <summary>
            /// Id of the FixtureInstance covering this channel; when instances overlap, the one
            /// painted last wins.
            /// </summary>
            public Guid? PlacedId { get => _placedId; set { _placedId = value; Notify(nameof(PlacedId)); } }

            private bool _isMarkedForDelete;
            /// <summary>
            /// Marks the channel as part of the selected placed instance, the one Delete or
            /// Backspace removes; it does not delete anything itself.
            /// </summary>
            public bool IsMarkedForDelete  { get => _isMarkedForDelete; set { _isMarkedForDelete = value; Notify(nameof(IsMarkedForDelete)); Notify(nameof(CellBackground)); Notify(nameof(CellBorderBrush)); } }

            public Brush CellBackground
            {
                get
                {
                    // The selection red wins over the owner colour, and an owned channel gets the
                    // accent colour at alpha 110; a new brush is built on every read.
                    if (_isMarkedForDelete) return new SolidColorBrush(Color.FromArgb(90, 220, 50, 50));
                    if (_owner == null) return System.Windows.Media.Brushes.Transparent;
                    var c = _owner.AccentColor;
                    return new SolidColorBrush(Color.FromArgb(110, c.R, c.G, c.B));
                }
            }

            public Brush CellBorderBrush
            {
                get
                {
                    // Same order as CellBackground: selection red, then the default dark border
                    // for free channels, then the owner's accent brush.
                    if (_isMarkedForDelete) return new SolidColorBrush(Color.FromRgb(210, 50, 50));
                    if (_owner == null) return new SolidColorBrush(Color.FromRgb(30, 30, 30));
                    return _owner.AccentBrush;
                }
            }

            /// <summary>
            /// White numbers on owned or selected channels, grey on free ones, matching the grey
            /// the constructor sets.
            /// </summary>
            public Brush NumberForeground => (_owner != null || _isMarkedForDelete) ? System.Windows.Media.Brushes.White : new SolidColorBrush(Color.FromRgb(130, 130, 130));
            /// <summary>
            /// For channel 5 owned by profile "X" this gives "Ch 5 — X"; free channels have no
            /// tooltip.
            /// </summary>
            public string? ToolTip => _owner != null ? $"Ch {Number} — {_owner.ProfileName}" : null;

            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the calling property's name when no name is passed.
            /// </summary>
            private void Notify([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        #endregion

        // ─────────────────────────────────────────────────────────────────────
        //  Profile loading & cell refresh
        // ─────────────────────────────────────────────────────────────────────

        private void LoadAllProfiles()
        {
            // Rebuilds the list from built-in profiles first and custom ones after, so on a name
            // clash the built-in entry is the one FirstOrDefault finds.
            _fixtures.Clear();
            var profiles = BuiltInFixtures.All.Cast<FixtureProfile>().Concat(App.Current.CustomFixtures).ToList();
            int colorIdx = 0;
            foreach (var profile in profiles)
            {
                var color = Palette[colorIdx % Palette.Length];
                _fixtures.Add(new FixtureItemVM
                {
                    ProfileName  = profile.Name,
                    ChannelCount = profile.ChannelCount,
                    ColorIndex   = colorIdx,
                    AccentColor  = color,
                    AccentBrush  = new SolidColorBrush(color)
                });
                colorIdx++;
            }
            // Cells must be refilled after the list is rebuilt because their Owner references
            // point at the old items.
            FixtureList.ItemsSource = _fixtures;
            RefreshCellsForUniverse(_currentUniverse);
            RecalculateConflicts();
        }

        /// <summary>
        /// Clears all 512 cells, then paints every stored instance in this universe whose profile
        /// name is found in _fixtures; instances with unknown profiles are left off the grid.
        /// </summary>
        private void RefreshCellsForUniverse(int universe)
        {
            foreach (var cell in _cells)
            {
                cell.Owner = null;
                cell.PlacedId = null;
                cell.IsMarkedForDelete = false;
            }

            foreach (var fi in App.Current.Settings.Fixtures)
            {
                if (fi.Universe != universe) continue;
                var item = _fixtures.FirstOrDefault(f => string.Equals(f.ProfileName, fi.ProfileName, StringComparison.OrdinalIgnoreCase));
                if (item == null) continue;
                // Channels past 512 are clipped: an instance at 510 with 6 channels paints only
                // 510 to 512.
                for (int ch = fi.StartAddress; ch < fi.StartAddress + item.ChannelCount && ch <= 512; ch++)
                {
                    _cells[ch - 1].Owner    = item;
                    _cells[ch - 1].PlacedId = fi.Id;
                }
            }

            // Repaints every cell because ownership was set on the view models only.
            for (int i = 0; i < 512; i++)
                UpdateBorderAppearance(i);
        }

        /// <summary>
        /// Counts, per channel, how many stored instances in the current universe cover it, using
        /// the same name match as the cell refresh.
        /// </summary>
        private void RecalculateConflicts()
        {
            var usage = new int[512];
            foreach (var fi in App.Current.Settings.Fixtures)
            {
                if (fi.Universe != _currentUniverse) continue;
                // An instance whose profile is not found counts as one channel, so it can still
                // cause a conflict even though the grid does not show it.
                int count = _fixtures.FirstOrDefault(f => string.Equals(f.ProfileName, fi.ProfileName, StringComparison.OrdinalIgnoreCase))?.ChannelCount ?? 1;
                for (int ch = fi.StartAddress; ch < fi.StartAddress + count && ch <= 512; ch++)
                    usage[ch - 1]++;
            }
            // Any channel covered twice shows the banner; overlaps can come from stored data even
            // though PlaceFixture refuses occupied cells.
            bool hasConflict = usage.Any(n => n > 1);
            ConflictBanner.Visibility = hasConflict ? Visibility.Visible : Visibility.Collapsed;
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Event Handlers
        // ─────────────────────────────────────────────────────────────────────

        private void FixtureList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, as made by SelectPlacedInstance, is ignored here, so that a
            // placed-instance selection is not wiped when the list is cleared.
            if (FixtureList.SelectedItem is FixtureItemVM vm)
            {
                _selectedFixture = vm;
                // Clear placed-cell selection when picking a new fixture to place
                ClearPlacedSelection();
            }
        }

        /// <summary>
        /// _isDragging stops a second drag from starting while DoDragDrop is still running.
        /// </summary>
        private Point _dragStartPoint;
        private bool _isDragging = false;

        // Handle drag-and-drop from fixture list to grid
        private void FixtureList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Dragging needs the left button down, and both checks run before any distance maths.
            if (e.LeftButton != MouseButtonState.Pressed || _isDragging)
                return;

            // Both points are taken with GetPosition(null), so they share one coordinate space;
            // the drag starts once either axis moves past the system minimum.
            var diff = e.GetPosition(null) - _dragStartPoint;
            if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance)
                return;

            if (FixtureList.SelectedItem is not FixtureItemVM vm)
                return;

            _isDragging = true;

            // "FixtureItemVM" is the format key that ChannelGrid_DragOver and ChannelGrid_Drop
            // check for.
            var dataObject = new DataObject("FixtureItemVM", vm);

            // DoDragDrop blocks until the drop ends, so the flag is reset only after the drag is
            // over.
            DragDrop.DoDragDrop(FixtureList, dataObject, DragDropEffects.Copy);
            _isDragging = false;
        }

        // Track the drag start point for the fixture-list drag threshold
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            // Preview (tunnelling) stage, so the start point is recorded before the list or a cell
            // handles the press.
            _dragStartPoint = e.GetPosition(null);
        }

        // ── Cell click — place fixture or toggle selection ──

        private void Cell_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Tag holds the zero-based index set in the constructor.
            if (sender is not Border b || b.Tag is not int idx)
                return;
            var vm = _cells[idx];

            // With a template chosen, a free cell places it with the clicked cell as start
            // channel, and an owned cell selects the instance there instead.
            if (_selectedFixture != null)
            {
                // Template selection active — place new instance
                if (vm.Owner == null)
                    PlaceFixture(_selectedFixture, vm.Number);
                else if (vm.PlacedId.HasValue)
                    SelectPlacedInstance(vm.PlacedId.Value);
            }
            else
            {
                // With no template chosen, clicking an owned cell selects its instance and
                // clicking a free cell clears the selection.
                if (vm.Owner != null && vm.PlacedId.HasValue)
                    SelectPlacedInstance(vm.PlacedId.Value);
                else
                    ClearPlacedSelection();
            }
            // Marks the click as handled so that elements further up do not react to it.
            e.Handled = true;
        }

        // Expose DragOver event for the grid to show correct cursor
        private void ChannelGrid_DragOver(object sender, DragEventArgs e)
        {
            // Shows the copy cursor only for fixture-list drags.
            e.Effects = e.Data.GetDataPresent("FixtureItemVM")
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void ChannelGrid_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent("FixtureItemVM"))
                return;

            var vm = (FixtureItemVM)e.Data.GetData("FixtureItemVM");
            // The drop point is resolved to a cell by walking up the visual tree; a drop on a gap
            // between cells places nothing.
            var hitCell = FindCellAtPoint(e.GetPosition(ChannelGrid));
            if (hitCell == null) return;

            PlaceFixture(vm, hitCell.Number);
            e.Handled = true;
        }

        // ── Cell visual update ──

        private void UpdateBorderAppearance(int idx)
        {
            // Copies one cell's view-model state onto its Border; every path that changes cell
            // state or the preview range ends by calling it.
            var cell = _cells[idx];
            var b    = _borderCells[idx];

            // ── Preview highlights override the cell background during hover ──
            bool isPreviewed = _previewStart >= 0 && idx >= _previewStart && idx < _previewStart + _previewCount;
            // A cell inside [_previewStart, _previewStart + _previewCount) shows the preview tint
            // instead of its own background.
            b.Background = isPreviewed
                ? (_previewValid ? PreviewValidBrush : PreviewInvalidBrush)
                : cell.CellBackground;
            b.BorderBrush = cell.CellBorderBrush;
            b.ToolTip     = cell.ToolTip;

            // Grid is Child, Grid.Children[0] is the number TextBlock
            var grid = b.Child as Grid;
            // Children[0] is the number TextBlock because the constructor adds it before the
            // stripe.
            if (grid != null && grid.Children.Count > 0 && grid.Children[0] is TextBlock tb)
                tb.Foreground = cell.NumberForeground;
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Placement Logic
        // ─────────────────────────────────────────────────────────────────────

        private void PlaceFixture(FixtureItemVM vm, int startChannel)
        {
            // startChannel is one-based; the cells used are indices startChannel - 1 to
            // startChannel + count - 2.
            int count = vm.ChannelCount;
            // Rejects fixtures that would run past 512: start 510 with 4 channels ends at 513 and
            // is refused, while start 509 ends at 512 and fits.
            if (startChannel + count - 1 > 512) return;
            for (int ch = startChannel; ch < startChannel + count; ch++)
                if (_cells[ch - 1].Owner != null) return; // fully blocked

            // Ensure we have an active show (creates one silently if needed)
            if (App.Current.CurrentShow == null)
                _ = App.Current.NewShowAsync();
            // NewShowAsync is not awaited, so placement goes on only if CurrentShow is already set
            // when the call returns.
            if (App.Current.CurrentShow == null) return;

            // ── One-click placement: commit immediately ──
            ClearPlacedSelection();
            // Added to Settings.Fixtures before the cells are painted, and its Id is what links
            // those cells back to it for selection and deletion.
            var inst = new FixtureInstance
            {
                InstanceName  = vm.ProfileName,
                ProfileName   = vm.ProfileName,
                Universe      = _currentUniverse,
                StartAddress  = startChannel
            };
            App.Current.Settings.Fixtures.Add(inst);

            // Clear any leftover preview highlight
            UpdatePreview(-1);

            // Paints only the new range instead of refreshing the whole universe.
            for (int ch = startChannel; ch < startChannel + count; ch++)
            {
                _cells[ch - 1].Owner    = vm;
                _cells[ch - 1].PlacedId = inst.Id;
                UpdateBorderAppearance(ch - 1);
            }
            // Conflicts are counted before saving, and the event is raised last, once the stored
            // list and the cells agree.
            RecalculateConflicts();
            SavePatch();
            // Notify main window that patch changed
            PatchUpdated?.Invoke(this, EventArgs.Empty);
        }

        private void UniverseCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex 0 is universe 1; the selected-instance id is dropped because it may
            // belong to another universe.
            _currentUniverse = UniverseCombo.SelectedIndex + 1;
            _selectedPlacedId = null;
            RefreshCellsForUniverse(_currentUniverse);
            RecalculateConflicts();
        }

        /// <summary>
        /// Only instances in the displayed universe are removed; other universes keep their
        /// fixtures.
        /// </summary>
        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            // Remove instances that target the currently displayed universe only
            var toRemove = App.Current.Settings.Fixtures.Where(fi => fi.Universe == _currentUniverse).ToList();
            foreach (var fi in toRemove)
                App.Current.Settings.Fixtures.Remove(fi);

            // Resets every cell in place, since the whole universe is now empty.
            for (int i = 0; i < 512; i++)
            {
                _cells[i].Owner    = null;
                _cells[i].PlacedId = null;
                _cells[i].IsMarkedForDelete = false;
                UpdateBorderAppearance(i);
            }
            RecalculateConflicts();
            SavePatch();
            // notify that the patch changed
            PatchUpdated?.Invoke(this, EventArgs.Empty);
        }

        // ── Selection helpers ──

        private void SelectPlacedInstance(Guid id)
        {
            // Clears the old highlight before storing the new id, because ClearPlacedSelection
            // also sets the stored id to null.
            ClearPlacedSelection();
            _selectedPlacedId = id;
            // Clear fixture-list selection so there's only one active selection type
            _selectedFixture = null;
            // Setting the list selection to null leaves _selectedPlacedId in place, because
            // FixtureList_SelectionChanged ignores a null item.
            FixtureList.SelectedItem = null;
            // Clear any hover preview so move-highlight doesn't bleed through
            UpdatePreview(-1);
            // Highlights every cell linked to the instance by its id, which may be fewer cells
            // than its profile has if another instance overwrote some of them.
            for (int i = 0; i < 512; i++)
                if (_cells[i].PlacedId == id)
                {
                    _cells[i].IsMarkedForDelete = true;
                    UpdateBorderAppearance(i);
                }
            // Needs Focusable = true from the constructor to take keyboard focus.
            Focus(); // capture keyboard events for Delete/Backspace
        }

        // Track the last selected placed-instance id (for deletion)
        private Guid? _selectedPlacedId = null;

        /// <summary>
        /// Repaints only cells that were highlighted, so clearing an empty selection costs one pass
        /// over the flags.
        /// </summary>
        private void ClearPlacedSelection()
        {
            _selectedPlacedId = null;
            for (int i = 0; i < 512; i++)
                if (_cells[i].IsMarkedForDelete)
                {
                    _cells[i].IsMarkedForDelete = false;
                    UpdateBorderAppearance(i);
                }
        }

        /// <summary>
        /// Rebuilds the whole universe instead of freeing cells one by one, so that cells shared
        /// with an overlapping instance are painted by the instance that remains.
        /// </summary>
        private void RemovePlacedInstance(Guid id)
        {
            var inst = App.Current.Settings.Fixtures.FirstOrDefault(f => f.Id == id);
            if (inst != null)
                App.Current.Settings.Fixtures.Remove(inst);
            ClearPlacedSelection();
            RefreshCellsForUniverse(_currentUniverse);
            RecalculateConflicts();
            SavePatch();
            // notify that the patch changed
            PatchUpdated?.Invoke(this, EventArgs.Empty);
        }

        // ── Keyboard: Delete/Backspace → delete selected placed instance ──

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            // Acts only when a placed instance is selected; otherwise the key passes on.
            if ((e.Key == Key.Delete || e.Key == Key.Back) && _selectedPlacedId.HasValue)
            {
                RemovePlacedInstance(_selectedPlacedId.Value);
                e.Handled = true;
            }
        }

        // ── Autosave: silently save show + patch after every change so data
        //    is always crash-safe and never lost ──────────────────────────────
        private async void SavePatch()
        {
            // Runs the show save and then the patch export in order, and swallows exceptions from
            // either so that one failure does not stop the other; callers do not wait for it.
            try { await App.Current.SilentSaveAsync(); }
            catch (Exception) { }
            try
            {
                // The export gets the same combined built-in and custom profile list that
                // LoadAllProfiles uses.
                await DmxPatchExporter.ExportAsync(
                    BuiltInFixtures.All.Cast<FixtureProfile>().Concat(App.Current.CustomFixtures));
            }
            catch (Exception) { }
        }

        // ── Preview Hover ──────────────────────────────────────────────────────

        private void ChannelGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // Hover previews only while a template is chosen for placing.
            if (_selectedFixture == null) return;
            var hitCell = FindCellAtPoint(e.GetPosition(ChannelGrid));
            // Number - 1 turns the hovered cell into the zero-based index UpdatePreview expects,
            // and -1 clears the preview.
            UpdatePreview(hitCell == null ? -1 : hitCell.Number - 1);
        }

        private void ChannelGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            UpdatePreview(-1);
        }

        /// <summary>
        /// Saves and repaints the old range after resetting the fields, so those cells lose the
        /// tint, then works out and paints the new range; hoverIdx is zero-based and -1 just
        /// clears.
        /// </summary>
        private void UpdatePreview(int hoverIdx)
        {
            int prevStart = _previewStart;
            int prevCount = _previewCount;
            _previewStart = -1;
            _previewCount = 0;

            // Clear old preview
            for (int i = prevStart; i >= 0 && i < prevStart + prevCount && i < 512; i++)
                UpdateBorderAppearance(i);

            // Compute new preview
            if (hoverIdx >= 0 && _selectedFixture != null)
            {
                int count = _selectedFixture.ChannelCount;
                // hoverIdx 508 with 4 channels gives 512 and fits (channels 509 to 512), the same
                // limit PlaceFixture uses.
                bool canFit = hoverIdx + count <= 512;
                bool blocked = false;
                if (canFit)
                {
                    for (int ch = hoverIdx; ch < hoverIdx + count; ch++)
                        if (_cells[ch].Owner != null) { blocked = true; break; }
                }

                _previewStart = hoverIdx;
                // A template that does not fit is shown red from the hovered cell up to channel
                // 512.
                _previewCount = canFit ? count : 512 - hoverIdx;
                _previewValid = canFit && !blocked;

                for (int i = _previewStart; i < _previewStart + _previewCount && i < 512; i++)
                    UpdateBorderAppearance(i);
            }
        }

        // ── Channel-type stripe colour ──

        private Color? GetChannelStripeColor(int idx)
        {
            // Picks a colour by channel type for the channel at zero-based idx, and returns null
            // when the cell is free, no show is open, or the instance, profile or channel cannot
            // be found.
            var cell = _cells[idx];
            if (cell.Owner == null || !cell.PlacedId.HasValue) return null;
            if (App.Current.CurrentShow == null) return null;

            var fi = App.Current.Settings.Fixtures.FirstOrDefault(f => f.Id == cell.PlacedId.Value);
            if (fi == null) return null;

            // Zero-based position inside the fixture: channel 12 of an instance starting at 10
            // gives offset 2.
            int offset = cell.Number - fi.StartAddress;
            // Looks in built-in profiles first and then custom ones, matching names
            // case-insensitively like the rest of this screen.
            var profile = BuiltInFixtures.All.Cast<FixtureProfile>().FirstOrDefault(p => string.Equals(p.Name, fi.ProfileName, StringComparison.OrdinalIgnoreCase))
                       ?? App.Current.CustomFixtures.FirstOrDefault(p => string.Equals(p.Name, fi.ProfileName, StringComparison.OrdinalIgnoreCase));
            if (profile == null) return null;

            // ChannelOffset is compared with offset + 1, so profile channel offsets are one-based
            // here.
            var channel = profile.Channels.FirstOrDefault(c => c.ChannelOffset == offset + 1);
            if (channel == null) return null;

            // Channel types not listed below fall back to grey.
            return channel.ChannelType switch
            {
                ChannelType.Red       => Color.FromRgb(220, 50, 50),
                ChannelType.Green     => Color.FromRgb(50, 200, 50),
                ChannelType.Blue      => Color.FromRgb(50, 100, 255),
                ChannelType.White     => Color.FromRgb(220, 220, 220),
                ChannelType.WarmWhite => Color.FromRgb(255, 214, 170),
                ChannelType.ColdWhite => Color.FromRgb(200, 220, 255),
                ChannelType.Amber     => Color.FromRgb(255, 160, 20),
                ChannelType.Dimmer    => Color.FromRgb(220, 200, 60),
                ChannelType.Pan       => Color.FromRgb(180, 60, 220),
                ChannelType.Tilt      => Color.FromRgb(140, 60, 220),
                _                     => Color.FromRgb(140, 140, 140)
            };
        }

        // ── Hit testing: walk up from the hit visual to the tagged cell Border ──

        private ChannelCellVM? FindCellAtPoint(Point p)
        {
            // Used by drop and hover, which get a point rather than a sender; the hit usually
            // lands on the cell's inner Grid or its Border, because the TextBlock and stripe are
            // not hit-testable.
            var hit = VisualTreeHelper.HitTest(ChannelGrid, p);
            if (hit?.VisualHit == null) return null;

            // Walks up to the first Border with an int Tag, which is the cell Border; a point
            // between cells finds none and gives null.
            for (DependencyObject? d = hit.VisualHit; d != null; d = VisualTreeHelper.GetParent(d))
            {
                if (d is Border b && b.Tag is int idx)
                    return _cells[idx];
            }
            return null;
        }
    }
}
