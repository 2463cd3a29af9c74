/*
 * Runs a channel-by-channel sACN loopback check. For each channel it sends a probe on two
 * universes, holds it, then zeroes it. Meanwhile an SacnReceiver reports incoming frames, and
 * their non-zero slots are latched green. The test loop (RunTestAsync) and the receiver callback
 * (OnDataReceived) both switch to the UI dispatcher before touching the shared cell arrays, latch
 * arrays and counters, so those change only on the UI thread. A run starts in StartBtn_Click,
 * which resets state and starts the receiver before the loop begins. The loop's finally block
 * turns unanswered cells red, restores the buttons, stops the receiver and sends a blackout.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using CueDirector.Services;

namespace CueDirector.Views;

// Loopback verification for two sACN universes.
//
// Steps through channels 1–512, sending a probe value on the same channel of
// both universes at once, holding it for 500 ms and then sending 0. A local
// receiver listens on both universes (on the configured sACN network adapter,
// if any) and latches every channel it sees with a non-zero value.
//
// Cell colours:
//   Idle     — not yet probed
//   Sending  — probe sent, nothing heard back yet
//   Received — a non-zero value for the channel arrived on that universe
//   Missed   — still Sending when the run ends or is stopped
//
// A blackout is sent when the run ends and when the window closes.
public sealed class SacnLoopbackWindow : Window
{
    // ── Colours ──────────────────────────────────────────────────────────────
    private static readonly SolidColorBrush IdleBrush     = new(Color.FromRgb(0x1E, 0x1E, 0x1E));
    private static readonly SolidColorBrush SendingBrush  = new(Color.FromRgb(0xFF, 0xCC, 0x44));
    private static readonly SolidColorBrush ReceivedBrush = new(Color.FromRgb(0x14, 0x99, 0x14));
    private static readonly SolidColorBrush MissedBrush   = new(Color.FromRgb(0xCC, 0x33, 0x33));
    private static readonly SolidColorBrush CellBorderBrush = new(Color.FromRgb(0x2A, 0x2A, 0x2A));

    // ── State ────────────────────────────────────────────────────────────────
    private readonly int _u1Num;
    private readonly int _u2Num;
    /// <summary>
    /// One Border per channel, where index i shows channel i+1. The same objects sit in the section
    /// grids, so changing a Background here repaints the grid directly.
    /// </summary>
    private readonly Border[] _u1Cells;
    private readonly Border[] _u2Cells;
    // Latched-ON state for the channels each region has heard from the wire.
    // A received channel is never demoted back to Idle during a run.
    // Reset between runs by ResetCells.
    private readonly bool[] _u1Received;
    private readonly bool[] _u2Received;
    /// <summary>
    /// _sentCount counts channels marked Sending in this run, which also makes it the last channel
    /// started, as the stopped status reports. The receive counts rise at most once per channel
    /// because of the latch arrays.
    /// </summary>
    private int _sentCount;
    private int _u1RecvCount;
    private int _u2RecvCount;

    // ── Network ──────────────────────────────────────────────────────────────
    private SacnReceiver? _receiver;
    /// <summary>
    /// Created fresh for each run. Stop and window close cancel it, which ends RunTestAsync at its
    /// next loop check or during its 500 ms hold.
    /// </summary>
    private CancellationTokenSource? _testCts;

    // ── UI refs ──────────────────────────────────────────────────────────────
    private TextBlock _statusLine = null!;
    private TextBlock _statsLine  = null!;
    private Border    _progressFill = null!;
    /// <summary>
    /// Actual pixel width of the progress track, captured from SizeChanged. It stays 0 until the
    /// first layout, and UpdateStats does not size the fill until then.
    /// </summary>
    private double    _trackWidth;

    // ── Buttons ──────────────────────────────────────────────────────────────
    private Button _startBtn = null!;
    private Button _stopBtn  = null!;

    /// <summary>
    /// Freezing makes the shared brushes immutable, so one instance can back every cell. The two
    /// text brushes are declared further down, but all static field initializers run before this
    /// body, so they already exist here.
    /// </summary>
    static SacnLoopbackWindow()
    {
        IdleBrush.Freeze();
        SendingBrush.Freeze();
        ReceivedBrush.Freeze();
        MissedBrush.Freeze();
        CellBorderBrush.Freeze();
        CellTextDarkBrush.Freeze();
        CellTextLightBrush.Freeze();
    }

    /// <summary>
    /// All 1024 cells are built up front so the section grids and the state helpers work on the
    /// same Border objects. Closed is hooked so that closing mid-run still cancels the loop and
    /// blacks out.
    /// </summary>
    public SacnLoopbackWindow(int u1Num, int u2Num)
    {
        _u1Num = u1Num;
        _u2Num = u2Num;
        _u1Cells = new Border[512];
        _u2Cells = new Border[512];
        _u1Received = new bool[512];
        _u2Received = new bool[512];

        Title  = $"sACN Loopback Test — U{u1Num} / U{u2Num}";
        Width  = 810;
        Height = 820;
        MinWidth  = 700;
        MinHeight = 700;
        Background = new SolidColorBrush(Color.FromRgb(0x0A, 0x0A, 0x0A));
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.CanResize;

        for (int i = 0; i < 512; i++)
        {
            _u1Cells[i] = MakeCell(i + 1);
            _u2Cells[i] = MakeCell(i + 1);
        }

        Content = BuildUI();
        Closed += OnWindowClosed;
    }

    // ── UI construction ───────────────────────────────────────────────────────

    private UIElement BuildUI()
    {
        // LastChildFill gives the last child added, the ScrollViewer, whatever space the docked
        // status card and footer leave. Those two must therefore be added before it.
        var root = new DockPanel { LastChildFill = true };

        // --- Top status bar ---
        var statusCard = BuildStatusCard();
        DockPanel.SetDock(statusCard, Dock.Top);
        root.Children.Add(statusCard);

        // --- Bottom button bar ---
        var footer = BuildFooter();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // --- Scrollable cell grid ---
        var scroll = new ScrollViewer
        {
            Padding                     = new Thickness(24, 16, 24, 16),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        var stack = new StackPanel();
        stack.Children.Add(BuildUniverseSection($"UNIVERSE 1  —  sACN {_u1Num}", _u1Cells));
        stack.Children.Add(new Border { Height = 20 });           // section gap
        stack.Children.Add(BuildUniverseSection($"UNIVERSE 2  —  sACN {_u2Num}", _u2Cells));

        scroll.Content = stack;
        root.Children.Add(scroll);
        return root;
    }

    private UIElement BuildStatusCard()
    {
        _statusLine = new TextBlock
        {
            Text       = "Ready — press “Start Test” to begin.",
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            FontFamily = new FontFamily("Segoe UI"),
            FontSize   = 14,
            FontWeight = FontWeights.SemiBold,
        };

        _statsLine = new TextBlock
        {
            Text       = $"Sent: 0 / 512    U{_u1Num} received: 0    U{_u2Num} received: 0",
            Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
            FontFamily = new FontFamily("Segoe UI"),
            FontSize   = 12,
            Margin     = new Thickness(0, 4, 0, 8),
        };

        // Determinate progress bar (0 → 100% based on cells sent).
        var trackBg = new Grid { Height = 4 };
        trackBg.Children.Add(new Border
        {
            Background   = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A)),
            CornerRadius = new CornerRadius(2),
        });
        // The fill is left-aligned inside the track, and UpdateStats sets its Width in pixels. It
        // starts at 0.
        _progressFill = new Border
        {
            Background   = (Brush)Application.Current.Resources["ProgressFillBrush"],
            HorizontalAlignment = HorizontalAlignment.Left,
            Width        = 0,
            CornerRadius = new CornerRadius(2),
        };
        trackBg.Children.Add(_progressFill);
        // A width change from resizing reaches the fill only at the next UpdateStats call.
        trackBg.SizeChanged += (_, e) => _trackWidth = e.NewSize.Width;

        var inner = new StackPanel();
        inner.Children.Add(_statusLine);
        inner.Children.Add(_statsLine);
        inner.Children.Add(trackBg);

        return new Border
        {
            Background      = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
            BorderBrush     = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding         = new Thickness(24, 16, 24, 16),
            Child           = inner,
        };
    }

    private UIElement BuildFooter()
    {
        // Legend swatches list on the left.
        Border Swatch(SolidColorBrush bg) => new()
        {
            Width = 14, Height = 14,
            Background = bg,
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 0, 4, 0),
        };

        TextBlock SwatchLabel(string text) => new()
        {
            Text       = text,
            Foreground = new SolidColorBrush(Color.FromRgb(0xA0, 0xA0, 0xA0)),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize   = 11,
            Margin     = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var legend = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The legend uses the same shared brushes as the cells, so each swatch matches its cell
        // state exactly.
        legend.Children.Add(Swatch(IdleBrush));     legend.Children.Add(SwatchLabel("Idle"));
        legend.Children.Add(Swatch(SendingBrush));  legend.Children.Add(SwatchLabel("Sending"));
        legend.Children.Add(Swatch(ReceivedBrush)); legend.Children.Add(SwatchLabel("Received"));
        legend.Children.Add(Swatch(MissedBrush));   legend.Children.Add(SwatchLabel("Missed"));

        _startBtn = new Button
        {
            Content   = "Start Test",
            Style     = (Style)Application.Current.Resources["PrimaryButtonStyle"],
            Padding   = new Thickness(20, 8, 20, 8),
            Width     = 110,
        };
        _startBtn.Click += StartBtn_Click;

        // Stop starts disabled and dimmed to 0.45 opacity. StartBtn_Click and the run's finally
        // block always toggle IsEnabled and Opacity together.
        _stopBtn = new Button
        {
            Content   = "Stop",
            Style     = (Style)Application.Current.Resources["PrimaryButtonStyle"],
            Padding   = new Thickness(20, 8, 20, 8),
            Width     = 80,
            Margin    = new Thickness(8, 0, 0, 0),
            IsEnabled = false,
            Opacity   = 0.45,
        };
        _stopBtn.Click += StopBtn_Click;

        var closeBtn = new Button
        {
            Content = "Close",
            Style   = (Style)Application.Current.Resources["PrimaryButtonStyle"],
            Padding = new Thickness(20, 8, 20, 8),
            Width   = 80,
            Margin  = new Thickness(8, 0, 0, 0),
        };
        // Closing goes through OnWindowClosed, which cancels any run, stops the receiver and sends
        // a blackout.
        closeBtn.Click += (_, _) => Close();

        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        btnRow.Children.Add(_startBtn);
        btnRow.Children.Add(_stopBtn);
        btnRow.Children.Add(closeBtn);

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(legend,  0);
        Grid.SetColumn(btnRow,  1);
        row.Children.Add(legend);
        row.Children.Add(btnRow);

        return new Border
        {
            Background      = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
            BorderBrush     = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding         = new Thickness(24, 12, 24, 12),
            Child           = row,
        };
    }

    private static UIElement BuildUniverseSection(string label, Border[] cells)
    {
        var hdr = new TextBlock
        {
            Text       = label,
            Foreground = new SolidColorBrush(Color.FromRgb(0xB0, 0xB0, 0xB0)),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize   = 11,
            FontWeight = FontWeights.SemiBold,
            Margin     = new Thickness(0, 0, 0, 8),
        };

        // 32 columns by 16 rows gives exactly 512 slots, filled in channel order, so channel 33
        // starts the second row.
        var grid = new UniformGrid { Columns = 32, Rows = 16 };
        foreach (var c in cells) grid.Children.Add(c);

        var panel = new StackPanel();
        panel.Children.Add(hdr);
        panel.Children.Add(grid);
        return panel;
    }

    private static Border MakeCell(int channel)
    {
        var numText = new TextBlock
        {
            Text                = channel.ToString(),
            FontSize            = 7,
            FontFamily          = new FontFamily("Segoe UI"),
            Foreground          = new SolidColorBrush(Color.FromArgb(0x70, 0xAA, 0xAA, 0xAA)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
            TextAlignment       = TextAlignment.Center,
            IsHitTestVisible    = false,
        };
        // The number text starts with its own brush of the same colour as CellTextLightBrush. The
        // first SetCell call replaces it with the shared frozen brush.
        return new Border
        {
            Background      = IdleBrush,
            BorderBrush     = CellBorderBrush,
            BorderThickness = new Thickness(0.5),
            Width           = 23,
            Height          = 15,
            ToolTip         = $"CH {channel}",
            Child           = numText,
        };
    }

    // ── State helpers ─────────────────────────────────────────────────────────

    private static readonly SolidColorBrush CellTextDarkBrush  = new(Color.FromRgb(0x11, 0x11, 0x11));
    private static readonly SolidColorBrush CellTextLightBrush = new(Color.FromArgb(0x70, 0xAA, 0xAA, 0xAA));

    private void SetCell(Border[] cells, int channelIndex, CellState state)
    {
        // Every state except Idle uses dark text for contrast on the coloured backgrounds, and any
        // value not listed falls to the Idle pair.
        var (bg, fg) = state switch
        {
            CellState.Sending  => (SendingBrush,  CellTextDarkBrush),
            CellState.Received => (ReceivedBrush, CellTextDarkBrush),
            CellState.Missed   => (MissedBrush,   CellTextDarkBrush),
            _                  => (IdleBrush,     CellTextLightBrush),
        };
        cells[channelIndex].Background = bg;
        // The text colour changes only if the cell's child is a TextBlock, as MakeCell creates it.
        if (cells[channelIndex].Child is TextBlock tb)
            tb.Foreground = fg;
    }

    /// <summary>
    /// Clears both the visible states and the latch arrays and counters. This way a new run's
    /// received counts start from zero, and cells that were green can latch again.
    /// </summary>
    private void ResetCells()
    {
        for (int i = 0; i < 512; i++)
        {
            SetCell(_u1Cells, i, CellState.Idle);
            SetCell(_u2Cells, i, CellState.Idle);
            _u1Received[i] = false;
            _u2Received[i] = false;
        }
        _sentCount  = 0;
        _u1RecvCount = 0;
        _u2RecvCount = 0;
        UpdateStats();
        // Set directly because UpdateStats leaves the fill alone while the track width is still 0.
        _progressFill.Width = 0;
        _statusLine.Text    = "Ready — press “Start Test” to begin.";
    }

    private void UpdateStats()
    {
        _statsLine.Text =
            $"Sent: {_sentCount} / 512    " +
            $"U{_u1Num} received: {_u1RecvCount}    " +
            $"U{_u2Num} received: {_u2RecvCount}";

        // For example, with a 700 px track and 128 channels sent, the fill is 700 × 128/512 = 175
        // px.
        if (_trackWidth > 0)
            _progressFill.Width = _trackWidth * (_sentCount / 512.0);
    }

    // ── Test run ──────────────────────────────────────────────────────────────

    private void StartBtn_Click(object sender, RoutedEventArgs e)
    {
        // When unlicensed, only the status text changes: nothing is reset, no receiver starts and
        // no packets are sent.
        if (!App.Current.IsLicensed)
        { _statusLine.Text = "Unlicensed — output is disabled until a valid license key is entered."; return; }
        // Resetting first clears the latches before the new receiver can report frames. Start is
        // disabled so a second run cannot begin while this one is in flight.
        ResetCells();
        StartReceiver();
        _startBtn.IsEnabled = false;
        _stopBtn.IsEnabled  = true;
        _stopBtn.Opacity    = 1.0;
        _statusLine.Text    = "Testing…";

        _testCts = new CancellationTokenSource();
        // Not awaited: the task handles its own cancellation and does all cleanup in its finally
        // block.
        _ = RunTestAsync(_testCts.Token);
    }

    /// <summary>
    /// Cancelling only signals the loop. The cell marking, status text and button restore happen in
    /// RunTestAsync's finally.
    /// </summary>
    private void StopBtn_Click(object sender, RoutedEventArgs e) => _testCts?.Cancel();

    /// <summary>
    /// Sends a blackout whether or not a run was active. If a run was active, its finally block
    /// still runs after the cancel and sends its own blackout.
    /// </summary>
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        _testCts?.Cancel();
        _receiver?.Stop();
        _receiver = null;

        // Blackout so nothing stays lit on either universe.
        App.Current.Sacn.SendBlackout();
    }

    private void StartReceiver()
    {
        // Stops any previous receiver before replacing it, so repeated runs do not leave an old
        // one listening.
        _receiver?.Stop();
        _receiver = new SacnReceiver();
        _receiver.DataReceived += OnDataReceived;
        // An empty adapter setting leaves nic null. IPAddress.TryParse also sets it to null when
        // the text does not parse, so the receiver gets null in both cases.
        IPAddress? nic = null;
        string rawNic = App.Current.Settings.SacnNetworkAdapter;
        if (!string.IsNullOrWhiteSpace(rawNic))
            IPAddress.TryParse(rawNic.Trim(), out nic);
        // Listens on the sACN universe numbers themselves, while the sender is addressed by DMX
        // universe in RunTestAsync.
        _receiver.Start([_u1Num, _u2Num], nic);
    }

    // DataReceived may fire on the receiver's background loop thread; marshal
    // to the UI dispatcher before any control mutations.
    private void OnDataReceived(int universe, byte[] dmx512)
    {
        // Not awaited, so the receiver thread is never blocked, and frames are applied in the
        // order they were queued on the dispatcher.
        Dispatcher.InvokeAsync(() =>
        {
            // A frame on any other universe changes nothing but still refreshes the stats. If both
            // numbers are equal, only the first branch runs.
            if (universe == _u1Num)
                MarkReceivedChannels(_u1Cells, _u1Received, ref _u1RecvCount, dmx512);
            else if (universe == _u2Num)
                MarkReceivedChannels(_u2Cells, _u2Received, ref _u2RecvCount, dmx512);
            UpdateStats();
        });
    }

    // Latch each channel that reads non-zero as Received. The probe is set back
    // to 0 after 500 ms, so the latch is what keeps the green for review.
    private void MarkReceivedChannels(Border[] cells, bool[] received, ref int count, byte[] dmx)
    {
        // Index i is channel i+1, matching the cell arrays, so dmx must hold at least 512 slots.
        // Any non-zero slot latches, whether or not it has been probed yet. An already latched
        // channel is skipped, so count rises at most once per channel per run.
        for (int i = 0; i < 512; i++)
        {
            if (!received[i] && dmx[i] > 0)
            {
                received[i] = true;
                count++;
                cells[i].Background = ReceivedBrush;
            }
        }
    }

    private async Task RunTestAsync(CancellationToken ct)
    {
        // SacnService keys its state by DMX universe: probe the DMX universes patched to these sACN numbers.
        int d1 = DmxUniverseOf(_u1Num), d2 = DmxUniverseOf(_u2Num);
        try
        {
            // Cancellation is checked before each channel. A cancel during the hold is raised by
            // Task.Delay instead.
            for (int ch = 1; ch <= 512 && !ct.IsCancellationRequested; ch++)
            {
                int capturedCh = ch;
                // Awaited so the cells turn yellow and the counter advances before the probe is
                // sent.
                await Dispatcher.InvokeAsync(() =>
                {
                    SetCell(_u1Cells, capturedCh - 1, CellState.Sending);
                    SetCell(_u2Cells, capturedCh - 1, CellState.Sending);
                    _sentCount++;
                    _statusLine.Text = $"Sending CH {capturedCh} / 512…";
                    UpdateStats();
                });

                // Probe value cycles 1–10.
                byte v = (byte)(((ch - 1) % 10) + 1);
                // Keys have the form DMX universe, colon, three-digit channel: DMX universe 3,
                // channel 7 gives "3:007". If both sACN numbers map to the same DMX universe, the
                // indexer initializer overwrites the first entry, leaving one key.
                var probeState = new Dictionary<string, byte>
                {
                    [$"{d1}:{ch:D3}"] = v,
                    [$"{d2}:{ch:D3}"] = v,
                };
                App.Current.Sacn.SendState(probeState);
                // If cancelled here, the delay throws and this channel's off state is skipped. The
                // blackout in finally covers it.
                await Task.Delay(500, ct);

                var offState = new Dictionary<string, byte>
                {
                    [$"{d1}:{ch:D3}"] = 0,
                    [$"{d2}:{ch:D3}"] = 0,
                };
                App.Current.Sacn.SendState(offState);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Runs on both full completion and cancellation, including a cancel from window close.
            await Dispatcher.InvokeAsync(() =>
            {
                // True for Stop or window close. A pass that reaches channel 512 uncancelled
                // reports Complete.
                bool stopped = ct.IsCancellationRequested;

                // Mark any still-yellow cells (Sending without a matching
                // received packet) as Missed so the user can see which
                // channels lost their loop.
                for (int i = 0; i < 512; i++)
                {
                    // Compared by reference, so only cells still holding the shared SendingBrush
                    // turn red. Received cells and never-probed Idle cells are left as they are.
                    if (_u1Cells[i].Background == SendingBrush)
                    {
                        _u1Cells[i].Background = MissedBrush;
                        if (_u1Cells[i].Child is TextBlock t)
                            t.Foreground = CellTextDarkBrush;
                    }
                    if (_u2Cells[i].Background == SendingBrush)
                    {
                        _u2Cells[i].Background = MissedBrush;
                        if (_u2Cells[i].Child is TextBlock t)
                            t.Foreground = CellTextDarkBrush;
                    }
                }

                // Derived from the totals: 512 sent with 509 latched on U1 gives 3 missed.
                int u1Missed = _sentCount - _u1RecvCount;
                int u2Missed = _sentCount - _u2RecvCount;

                _statusLine.Text = stopped
                    ? $"Stopped at CH {_sentCount}."
                    : $"Complete — U{_u1Num}: {_u1RecvCount} received / {u1Missed} missed    " +
                      $"U{_u2Num}: {_u2RecvCount} received / {u2Missed} missed";
                _startBtn.IsEnabled = true;
                _stopBtn.IsEnabled  = false;
                _stopBtn.Opacity    = 0.45;

                _receiver?.Stop();

                // Zeroes whatever is still lit, including a channel whose off state was skipped by
                // cancellation.
                App.Current.Sacn.SendBlackout();
            });
        }
    }

    /// <summary>
    /// Uses the DMX universe of the first patched entry with this sACN number. With no match, the
    /// sACN number itself is used, so an unpatched sACN 5 probes DMX 5.
    /// </summary>
    private static int DmxUniverseOf(int sacnNum) =>
        App.Current.Settings.SacnUniverses.FirstOrDefault(u => u.SacnUniverseNumber == sacnNum)?.DmxUniverse ?? sacnNum;

    // States a cell shows during a test pass.
    private enum CellState { Idle, Sending, Received, Missed }
}
