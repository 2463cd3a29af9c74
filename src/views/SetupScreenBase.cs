using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CueDirector.Views
{
    public class SetupScreenBase : UserControl
    {
        protected SetupScreenBase(string title, string subtitle)
        {
            Background = (Brush)Application.Current.Resources["AppBackgroundBrush"];

            var root = new Grid();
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

            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(32, 24, 32, 24)
            };

            var content = new StackPanel();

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

            scrollViewer.Content = content;
            Grid.SetRow(scrollViewer, 1);

            root.Children.Add(header);
            root.Children.Add(scrollViewer);

            Content = root;
        }
    }
}
