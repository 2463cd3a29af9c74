/*
 * Builds a borderless WPF login window entirely in code, with a draggable title bar, a logo, a
 * dropdown of usernames taken from the supplied account list, a digit-only PIN box, a hidden error
 * line and a rounded Login button. Pressing Enter in the PIN box and clicking the button both lead
 * to AttemptLogin. AttemptLogin finds the chosen account in the same list and passes the typed PIN
 * to UserService.VerifyPassword. On success it stores the account in AuthenticatedUser and closes
 * with DialogResult true. On failure it shows the error, clears the PIN and leaves the dialog open
 * for another try.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Views
{
    /// <summary>
    /// Simple login dialog with a user dropdown and a PIN field of up to 8 digits.
    /// Populates <see cref="AuthenticatedUser"/> on success.
    /// </summary>
    public sealed class LoginDialog : Window
    {
        // ── Palette ───────────────────────────────────────────────────────────
        private static readonly SolidColorBrush BgBrush     = Brush(0x18, 0x18, 0x18);
        private static readonly SolidColorBrush HeaderBrush = Brush(0x12, 0x12, 0x12);
        /// <summary>
        /// The trailing underscore keeps this field's name distinct from the BorderBrush property
        /// the window inherits.
        /// </summary>
        private static readonly SolidColorBrush BorderBrush_ = Brush(0x33, 0x33, 0x33);
        private static readonly SolidColorBrush TextPrimary  = Brush(0xE0, 0xE0, 0xE0);
        private static readonly SolidColorBrush TextMuted    = Brush(0x88, 0x88, 0x88);
        private static readonly SolidColorBrush InputBg      = Brush(0x28, 0x28, 0x28);
        private static readonly SolidColorBrush AccentBrush  = Brush(0x00, 0x77, 0xFF);

        /// <summary>
        /// Each call creates a new brush, so the hover colour built later is separate from the
        /// palette brushes above.
        /// </summary>
        private static SolidColorBrush Brush(byte r, byte g, byte b)
            => new(Color.FromRgb(r, g, b));

        /// <summary>
        /// The list is kept by reference: the dropdown is filled from it once in the constructor,
        /// and AttemptLogin later searches this same list by the selected name.
        /// </summary>
        private readonly List<UserAccount> _users;
        private readonly ComboBox          _userCombo;
        private readonly PasswordBox       _pwBox;
        private readonly TextBlock         _errorLabel;

        /// <summary>The successfully authenticated user, or null.</summary>
        public UserAccount? AuthenticatedUser { get; private set; }

        public LoginDialog(List<UserAccount> users)
        {
            _users = users;

            Title                 = "CueDirector — Login";
            Width                 = 400;
            Height                = 470;
            ResizeMode            = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // With no system chrome the window has no native title bar, so the custom title bar
            // below provides dragging.
            WindowStyle           = WindowStyle.None;
            AllowsTransparency    = false;
            Background            = BgBrush;

            // ── Root grid: title bar + content ─────────────────────────────
            var grid = new Grid();
            // Row 0 sizes to the title bar; row 1 takes all remaining height for the form.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // ── Title bar ──────────────────────────────────────────────────
            var titleBar = new Border
            {
                Background      = HeaderBrush,
                BorderBrush     = BorderBrush_,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding         = new Thickness(24, 14, 12, 14),
            };
            // DragMove works only while the left button is held, which is why it is called from
            // this event.
            titleBar.MouseLeftButtonDown += (_, _) => DragMove();

            titleBar.Child = new TextBlock
            {
                Text       = "CueDirector — Login",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize   = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = TextPrimary,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(titleBar, 0);
            grid.Children.Add(titleBar);

            var panel = new StackPanel
            {
                Margin = new Thickness(40, 8, 40, 16),
                VerticalAlignment = VerticalAlignment.Top,
            };

            var logo = new Image
            {
                Source = new BitmapImage(new Uri("pack://application:,,,/Images/CueDirector.png")),
                Width = 300,
                HorizontalAlignment = HorizontalAlignment.Center,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 0, 12),
            };
            panel.Children.Add(logo);

            panel.Children.Add(FieldLabel("User"));
            _userCombo = new ComboBox
            {
                Margin           = new Thickness(0, 6, 0, 20),
                Background       = InputBg,
                Foreground       = TextPrimary,
                BorderBrush      = BorderBrush_,
                FontFamily       = new FontFamily("Segoe UI"),
                FontSize         = 14,
            };
            // The dropdown holds username strings, not the accounts, so AttemptLogin has to map
            // the selected string back to an account.
            foreach (var u in _users)
                _userCombo.Items.Add(u.Username);
            // The first user starts preselected, so a user can type a PIN straight away.
            _userCombo.SelectedIndex = 0;
            panel.Children.Add(_userCombo);

            panel.Children.Add(FieldLabel("PIN Code"));
            _pwBox = new PasswordBox
            {
                Margin          = new Thickness(0, 6, 0, 8),
                Background      = InputBg,
                Foreground      = TextPrimary,
                BorderBrush     = BorderBrush_,
                FontFamily      = new FontFamily("Segoe UI"),
                FontSize        = 14,
                Padding         = new Thickness(8, 6, 8, 6),
                MaxLength       = 8,
            };
            // Enter submits from the PIN box without needing the button.
            _pwBox.KeyDown += PwBox_KeyDown;
            // Typed text that is not all digits is marked handled and so is not inserted: "7"
            // passes, "a" is dropped. Together with MaxLength this keeps typed PINs to at most 8
            // digits.
            _pwBox.PreviewTextInput += (_, e) =>
                e.Handled = !Regex.IsMatch(e.Text, @"^\d+$");
            panel.Children.Add(_pwBox);

            _errorLabel = new TextBlock
            {
                Foreground = Brushes.OrangeRed,
                FontSize   = 12,
                FontFamily = new FontFamily("Segoe UI"),
                Margin     = new Thickness(0, 0, 0, 16),
                Visibility = Visibility.Collapsed,
                TextWrapping = TextWrapping.Wrap,
            };
            panel.Children.Add(_errorLabel);

            var loginBtn = new Button
            {
                Content             = "Login",
                Height              = 38,
                Background          = AccentBrush,
                Foreground          = Brushes.White,
                BorderThickness     = new Thickness(0),
                FontFamily          = new FontFamily("Segoe UI"),
                FontSize            = 14,
                FontWeight          = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Cursor              = Cursors.Hand,
            };
            loginBtn.Click += Login_Click;

            // The template replaces the button's default look with a Border named "Bd" with
            // 6-pixel corners. That Border takes its Background from the button, so it shows
            // AccentBrush normally. The trigger's setter targets "Bd" by name and switches it to a
            // darker blue while the mouse is over the button.
            var hoverTemplate = new ControlTemplate(typeof(Button));
            var cornerBorder  = new FrameworkElementFactory(typeof(Border), "Bd");
            cornerBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            cornerBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            cornerBorder.SetValue(Border.PaddingProperty, new Thickness(0));
            var hoverTrigger  = new Trigger { Property = IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Brush(0x00, 0x66, 0xDD), "Bd"));
            var cpFactory     = new FrameworkElementFactory(typeof(ContentPresenter));
            cpFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cpFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            cornerBorder.AppendChild(cpFactory);
            hoverTemplate.VisualTree = cornerBorder;
            hoverTemplate.Triggers.Add(hoverTrigger);
            loginBtn.Template = hoverTemplate;

            panel.Children.Add(loginBtn);

            Grid.SetRow(panel, 1);
            grid.Children.Add(panel);
            Content = grid;

            // Focus is set once the window has loaded, so the caret is in the PIN box when the
            // dialog opens.
            Loaded += (_, _) => _pwBox.Focus();
        }

        private static TextBlock FieldLabel(string text) => new()
        {
            Text       = text,
            Foreground = TextMuted,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize   = 12,
            Margin     = new Thickness(0, 0, 0, 0),
        };

        private void PwBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) AttemptLogin();
        }

        private void Login_Click(object sender, RoutedEventArgs e) => AttemptLogin();

        private void AttemptLogin()
        {
            // Any error from a previous attempt is hidden before the new check.
            _errorLabel.Visibility = Visibility.Collapsed;

            // If nothing is selected, or the name no longer matches any account, the method
            // returns with no message and the dialog stays open.
            var selectedName = _userCombo.SelectedItem as string;
            if (selectedName is null) return;

            // The match ignores case, so a selected "Admin" finds an account named "admin". If two
            // accounts differ only by case, Find returns the first one in list order.
            var user = _users.Find(u => string.Equals(u.Username, selectedName, StringComparison.OrdinalIgnoreCase));
            if (user is null) return;

            // The PIN check itself is delegated to UserService.VerifyPassword, which receives the
            // account and the raw typed text.
            if (!UserService.VerifyPassword(user, _pwBox.Password))
            {
                _errorLabel.Text       = "Incorrect password. Please try again.";
                _errorLabel.Visibility = Visibility.Visible;
                // Clearing the box and refocusing it lets the user retype the PIN without
                // clicking.
                _pwBox.Password        = string.Empty;
                _pwBox.Focus();
                return;
            }

            // AuthenticatedUser is set before the dialog closes, so the caller can read it once
            // ShowDialog returns true. Setting DialogResult works only on a window opened with
            // ShowDialog.
            AuthenticatedUser = user;
            DialogResult      = true;
            Close();
        }
    }
}
