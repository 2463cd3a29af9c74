using CueDirector.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CueDirector.Views
{
    /// <summary>
    /// Credits screen — view and edit the current show's show-wide CreditsProfile.
    ///
    /// The visual tree is built entirely in code-behind, wired straight to the live data.
    /// </summary>
    public sealed class CreditsScreen : UserControl
    {
        public CreditsScreen()
        {
            Background = (Brush)Application.Current.Resources["AppBackgroundBrush"];

            var show = App.Current.CurrentShow;
            // Content is chosen once, at construction, so opening a show after this screen exists
            // does not switch it to the editor.
            Content = (show == null) ? BuildNoShowState() : BuildEditor(show);
        }

        private static UIElement BuildNoShowState()
        {
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Header band (same shape as the edit view, without the save button)
            var header = BuildHeader(null, null);
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            var msg = new TextBlock {
                Text = "Open a show to create or edit its credits.",
                Style = (Style)Application.Current.Resources["MetaStyle"],
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetRow(msg, 1);
            root.Children.Add(msg);

            return root;
        }

        private static UIElement BuildEditor(ShowFile show)
        {
            // A missing profile is created on the show itself, before the panel is built, so the
            // panel edits the same instance that the save below writes out.
            show.Credits ??= CreditsProfile.CreateDefaultTemplate();

            var panel = new CreditsEditorPanel(show.Credits);

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Save button lives IN the header band's trailing slot rather than
            // floating over the panel below it.
            var saveBtn = new Button {
                Content = "Save",
                Style = (Style)Application.Current.Resources["PrimaryButtonStyle"],
                Padding = new Thickness(16, 8, 16, 8)
            };
            saveBtn.Click += async (_, _) =>
            {
                // Disabling the button blocks a second save from starting while this one is still
                // running.
                saveBtn.IsEnabled = false;
                var original = saveBtn.Content;
                try
                {
                    await App.Current.SaveShowAsync();
                    saveBtn.Content = "\u2713 Saved";
                    // The button stays disabled for the 1.5 s that the confirmation text is shown.
                    await System.Threading.Tasks.Task.Delay(1500);
                }
                finally
                {
                    // This also runs when the save throws, so the button is restored and enabled
                    // again even though the exception still escapes the handler.
                    saveBtn.Content = original;
                    saveBtn.IsEnabled = true;
                }
            };

            var header = BuildHeader(show.Name, saveBtn);
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            Grid.SetRow(panel, 1);
            root.Children.Add(panel);

            return root;
        }

        /// <summary>
        /// Builds the screen's header band: title on the left, and an optional
        /// trailing control (<paramref name="trailing"/>) that is placed in the
        /// header's own band area (never floating over scrollable content below it).
        /// </summary>
        private static Border BuildHeader(string showName, UIElement trailing)
        {
            var band = new Border {
                Background = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
                BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"],
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(32, 16, 32, 16)
            };

            var row = new Grid();
            // The star column takes all the width the trailing control leaves free, which keeps
            // the control pinned to the right edge.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var title = new TextBlock {
                Text = showName == null ? "Credits" : $"Credits — {showName}",
                Style = (Style)Application.Current.Resources["HeadingStyle"],
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetColumn(title, 0);
            row.Children.Add(title);

            // With no trailing control, the Auto column has nothing in it and collapses to zero
            // width.
            if (trailing != null)
            {
                Grid.SetColumn(trailing, 1);
                row.Children.Add(trailing);
            }

            band.Child = row;
            return band;
        }
    }
}
