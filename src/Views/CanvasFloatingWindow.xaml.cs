/*
 * Hosts the canvas panel in a separate always-on-top window. The panel docks back into the main
 * window when the detach toggle is clicked, when this window closes, or when a toolbar drag ends
 * over the cue list. While the window moves, it checks overlap with the cue list's screen
 * rectangle and shows a dock overlay on both windows.
 */
using System;
using System.Windows;
using System.Windows.Markup;

namespace CueDirector.Views;

public partial class CanvasFloatingWindow : Window
{
	private readonly MainWindow _mainWindow;

	public CanvasFloatingWindow(MainWindow mainWindow)
	{
		InitializeComponent();
		_mainWindow = mainWindow;

		// The window opens 40 units inside the main window's right edge and 80 below its top. For
		// example, with Left 100, ActualWidth 1200 and Width 400, it opens at Left 860. Negative
		// results are reset to 20.
		Left = mainWindow.Left + mainWindow.ActualWidth - Width - 40;
		Top = mainWindow.Top + 80;

		if (Left < 0) Left = 20;
		if (Top < 0) Top = 20;

		FloatingCanvas.SetDetachButtonMode(detached: true);
		FloatingCanvas.DetachToggleRequested += (_, _) => _mainWindow.DockCanvasPanel();
		FloatingCanvas.ToolbarDragRequested += OnToolbarDrag;

		Topmost = true;
		LocationChanged += OnLocationChanged;
		Closed += (_, _) => _mainWindow.DockCanvasPanel();
	}

	private bool IsOverCueList()
	{
		try
		{
			// The cue list origin is converted to screen coordinates so it can be compared with
			// this window's Left and Top. Any failure counts as no overlap.
			var cueListPos = _mainWindow.CueListPanel.TransformToAncestor(_mainWindow).Transform(new Point(0, 0));
			var cueListScreenPos = _mainWindow.PointToScreen(cueListPos);
			var cueListRect = new Rect(
				cueListScreenPos.X, cueListScreenPos.Y,
				_mainWindow.CueListPanel.ActualWidth,
				_mainWindow.CueListPanel.ActualHeight);

			var floatingRect = new Rect(Left, Top, ActualWidth, ActualHeight);
			return floatingRect.IntersectsWith(cueListRect);
		}
		catch
		{
			return false;
		}
	}

	private void OnLocationChanged(object? sender, EventArgs e)
	{
		var over = IsOverCueList();
		_mainWindow.ShowDockOverlay(over);
		DockOverlay.Visibility = over ? Visibility.Visible : Visibility.Collapsed;
	}

	private void OnToolbarDrag(object? sender, EventArgs e)
	{
		// DragMove returns only when the mouse is released, so the overlap check below tests the
		// drop position.
		DragMove();

		if (IsOverCueList())
		{
			Dispatcher.InvokeAsync(() => _mainWindow.DockCanvasPanel());
		}
	}
}
