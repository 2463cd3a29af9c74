/*
 * Builds the common frame for setup screens: a fixed header band showing the title above a scroll
 * viewer whose content subclasses supply through SetBody, plus a static Card helper that stacks a
 * heading, a description and a control. Brushes and styles are read by key from the running
 * application's resources while each control is built.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CueDirector.Views
{
    public class SetupScreenBase : UserControl
    {
        /// <summary>
        /// Host for the screen body in grid row 1; assigned only in the one-argument constructor.
        /// </summary>
        private readonly ScrollViewer _scrollViewer;

        /// <summary>
        /// Chaining to this(title) runs the header constructor first, so _scrollViewer exists
        /// before SetBody is called below.
        /// </summary>
        protected SetupScreenBase(string title, string subtitle) : this(title)
        {
            var content = new StackPanel { Margin = new Thickness(32, 24, 32, 24) };

            var subtitleText = new TextBlock
            {
                Text = subtitle,
                Style = (Style)Application.Current.Resources["LabelStyle"],
                Margin = new Thickness(0, 0, 0, 24)
            };
            content.Children.Add(subtitleText);

            var placeholderCard = new Border
            {
                Style = (Style)Application.Current.Resources["CardStyle"],
                MaxWidth = 700,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            var placeholderText = new TextBlock
            {
                Text = title + " — Setup screen coming in a future milestone.",
                Style = (Style)Application.Current.Resources["MetaStyle"],
                TextWrapping = TextWrapping.Wrap
            };
            placeholderCard.Child = placeholderText;
            content.Children.Add(placeholderCard);

            // A subclass that later calls SetBody replaces this whole stack, placeholder included.
            SetBody(content);
        }

        /// <summary>A setup screen's frame: the header band with its title over a scrolling body,
        /// which the screen hands to <see cref="SetBody"/>.</summary>
        protected SetupScreenBase(string title)
        {
            Background = (Brush)Application.Current.Resources["AppBackgroundBrush"];

            var root = new Grid();
            // The Auto row sizes to the header and the star row takes all remaining height, so
            // only the body scrolls while the header stays put.
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var header = new Border
            {
                Background = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
                BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"],
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(32, 20, 32, 20)
            };

            var headerText = new TextBlock
            {
                Text = title,
                Style = (Style)Application.Current.Resources["HeadingStyle"]
            };

            header.Child = headerText;
            Grid.SetRow(header, 0);

            // Auto shows the vertical scrollbar only when the body is taller than row 1.
            _scrollViewer = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetRow(_scrollViewer, 1);

            root.Children.Add(header);
            root.Children.Add(_scrollViewer);

            Content = root;
        }

        /// <summary>
        /// Replaces any earlier body rather than adding to it.
        /// </summary>
        protected void SetBody(UIElement body) => _scrollViewer.Content = body;

        /// <summary>A card on a setup screen: heading, description, then the card's own control.</summary>
        protected static StackPanel Card(string heading, string description, UIElement body)
        {
            // The 24-unit bottom margin spaces consecutive cards stacked in one panel.
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
            panel.Children.Add(new TextBlock
            {
                Text   = heading,
                Style  = (Style)Application.Current.Resources["CardHeadingStyle"],
                Margin = new Thickness(0, 0, 0, 4),
            });
            panel.Children.Add(new TextBlock
            {
                Text         = description,
                Style        = (Style)Application.Current.Resources["LabelStyle"],
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 0, 0, 12),
            });
            // The caller's control goes last, after the description's 12-unit gap.
            panel.Children.Add(body);
            return panel;
        }
    }
}
