/*
 * Builds a user-management screen entirely in code: a list of stored accounts, each with a Remove
 * button, and a form that adds an account with a role and a numeric PIN. _users caches the list
 * last loaded from UserService. Adding and removing both edit this cache, save the whole list back
 * and then rebuild the view through RefreshUserList, which also runs on Loaded. Validation
 * problems appear in one error label that is hidden again at the start of each add attempt.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Views;

public class UsersScreen : UserControl
{
    private readonly StackPanel _userListPanel;
    private readonly TextBox    _nameBox;
    private readonly ComboBox   _roleCombo;
    private readonly PasswordBox _pwBox;
    private readonly PasswordBox _confirmPwBox;
    private readonly TextBlock  _errorLabel;

    /// <summary>
    /// Empty until the first Loaded event runs RefreshUserList. After that it holds the accounts as
    /// last read from UserService.
    /// </summary>
    private List<UserAccount> _users = [];

    public UsersScreen()
    {
        Background = (Brush)System.Windows.Application.Current.Resources["AppBackgroundBrush"];

        var root = new Grid();
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Border
        {
            Background      = (Brush)System.Windows.Application.Current.Resources["SubtleSurfaceBrush"],
            BorderBrush     = (Brush)System.Windows.Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding         = new Thickness(32, 20, 32, 20)
        };
        header.Child = new TextBlock { Text = "Users", Style = (Style)System.Windows.Application.Current.Resources["HeadingStyle"] };
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var container = new StackPanel
        {
            MaxWidth            = 700,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin              = new Thickness(32, 24, 32, 24)
        };

        // Existing users
        container.Children.Add(Heading("Current Users"));

        // Cleared and refilled on every refresh, so it never keeps rows for users that no longer
        // exist.
        _userListPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
        container.Children.Add(_userListPanel);

        // Add new user card
        var addCard = new Border
        {
            Style  = (Style)System.Windows.Application.Current.Resources["CardStyle"],
            Margin = new Thickness(0, 0, 0, 0)
        };
        var addStack = new StackPanel();
        addStack.Children.Add(Heading("Add New User"));

        addStack.Children.Add(Label("Username"));
        _nameBox = new TextBox { Margin = new Thickness(0, 4, 0, 12), MaxLength = 64 };
        addStack.Children.Add(_nameBox);

        addStack.Children.Add(Label("Role"));
        _roleCombo = new ComboBox { Margin = new Thickness(0, 4, 0, 12), MinWidth = 200 };
        _roleCombo.Items.Add(new ComboBoxItem { Content = "Can Edit (full access)",          Tag = UserRole.CanEdit });
        _roleCombo.Items.Add(new ComboBoxItem { Content = "Operator Only (open script + run show)", Tag = UserRole.OperatorOnly });
        // Index 0 is the CanEdit item, so new accounts default to full access unless another role
        // is picked.
        _roleCombo.SelectedIndex = 0;
        addStack.Children.Add(_roleCombo);

        addStack.Children.Add(Label("PIN Code (4–8 digits)"));
        // MaxLength caps the PIN at 8 characters in the box itself. AddUser_Click checks only the
        // lower bound of 4, so together they give the 4–8 range shown in the label.
        _pwBox = new PasswordBox { Margin = new Thickness(0, 4, 0, 12), MaxLength = 8 };
        // Filters typed characters to digits. AddUser_Click checks the value again with the same
        // pattern before saving.
        _pwBox.PreviewTextInput += PinBox_PreviewTextInput;
        addStack.Children.Add(_pwBox);

        addStack.Children.Add(Label("Confirm PIN Code"));
        _confirmPwBox = new PasswordBox { Margin = new Thickness(0, 4, 0, 16), MaxLength = 8 };
        _confirmPwBox.PreviewTextInput += PinBox_PreviewTextInput;
        addStack.Children.Add(_confirmPwBox);

        _errorLabel = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.OrangeRed,
            FontSize   = 13,
            Margin     = new Thickness(0, 0, 0, 10),
            Visibility = Visibility.Collapsed,
            TextWrapping = TextWrapping.Wrap
        };
        addStack.Children.Add(_errorLabel);

        var addBtn = new System.Windows.Controls.Button
        {
            Content             = "Add User",
            Style               = (Style)System.Windows.Application.Current.Resources["PrimaryButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Left,
            Width               = 130
        };
        addBtn.Click += AddUser_Click;
        addStack.Children.Add(addBtn);

        addCard.Child = addStack;
        container.Children.Add(addCard);

        scroll.Content = container;
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        Content = root;

        // Loaded can fire each time the control is placed back in the visual tree, so the list is
        // re-read from storage on every return to this screen.
        Loaded += (_, _) => RefreshUserList();
    }

    private static TextBlock Heading(string text) =>
        new()
        {
            Text       = text,
            FontSize   = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"],
            Margin     = new Thickness(0, 0, 0, 10)
        };

    private static TextBlock Label(string text) =>
        new()
        {
            Text   = text,
            Style  = (Style)System.Windows.Application.Current.Resources["LabelStyle"],
            Margin = new Thickness(0, 0, 0, 2)
        };

    private void RefreshUserList()
    {
        // Replaces the cached list wholesale. Any later add or remove works on this fresh copy.
        _users = UserService.LoadUsers();
        _userListPanel.Children.Clear();

        if (_users.Count == 0)
        {
            _userListPanel.Children.Add(new TextBlock
            {
                Text      = "No users configured — everyone has full access.",
                Style     = (Style)System.Windows.Application.Current.Resources["MetaStyle"],
                FontStyle = FontStyles.Italic,
                Margin    = new Thickness(0, 0, 0, 4)
            });
            // Returns early, so an empty store shows only the notice and no rows.
            return;
        }

        foreach (var user in _users)
        {
            var row = new Border
            {
                Background      = (Brush)System.Windows.Application.Current.Resources["SubtleSurfaceBrush"],
                BorderBrush     = (Brush)System.Windows.Application.Current.Resources["BorderDefaultBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(16, 10, 16, 10),
                Margin          = new Thickness(0, 0, 0, 6)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

            var nameText = new TextBlock
            {
                Text              = user.Username,
                Foreground        = (Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"],
                FontSize          = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nameText, 0);
            grid.Children.Add(nameText);

            // The badge colours and text depend on the role. Any role other than CanEdit gets the
            // second colour set and the "Operator Only" text.
            var roleBadge = new Border
            {
                Background      = user.Role == UserRole.CanEdit
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1a, 0x50, 0x1a))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2a, 0x2a, 0x60)),
                BorderBrush     = user.Role == UserRole.CanEdit
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2d, 0xa4, 0x4e))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x44, 0x44, 0xcc)),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(4),
                Padding         = new Thickness(8, 3, 8, 3),
                Margin          = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            roleBadge.Child = new TextBlock
            {
                Text       = user.Role == UserRole.CanEdit ? "Can Edit" : "Operator Only",
                FontSize   = 11,
                Foreground = user.Role == UserRole.CanEdit
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6d, 0xd4, 0x6d))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x88, 0x88, 0xff))
            };
            Grid.SetColumn(roleBadge, 1);
            grid.Children.Add(roleBadge);

            var removeBtn = new System.Windows.Controls.Button
            {
                Content           = "Remove",
                Style             = (Style)System.Windows.Application.Current.Resources["SecondaryButtonStyle"],
                Padding           = new Thickness(12, 4, 12, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Tag               = user.Username
            };
            removeBtn.Click += RemoveUser_Click;
            Grid.SetColumn(removeBtn, 2);
            grid.Children.Add(removeBtn);

            row.Child = grid;
            _userListPanel.Children.Add(row);
        }
    }

    private void RemoveUser_Click(object sender, RoutedEventArgs e)
    {
        // Ignores any sender that is not a Button with a string Tag.
        if (sender is not Button { Tag: string username }) return;
        var result = MessageBox.Show(
            $"Remove user \"{username}\"?",
            "Remove User",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        // The match ignores case, so every stored entry whose name differs only in case is removed
        // as well.
        _users.RemoveAll(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
        // Saves first and then reloads, so the list on screen reflects what UserService read back,
        // not just the edited cache.
        UserService.SaveUsers(_users);
        RefreshUserList();
    }

    private void AddUser_Click(object sender, RoutedEventArgs e)
    {
        // Clears the previous error, so a stale message never stays visible after a successful
        // add.
        _errorLabel.Visibility = Visibility.Collapsed;

        // The name is trimmed, so " bob " is checked and stored as "bob".
        var username = _nameBox.Text.Trim();
        var password = _pwBox.Password;
        var confirm  = _confirmPwBox.Password;

        if (string.IsNullOrWhiteSpace(username))
        {
            ShowError("Username is required.");
            return;
        }

        // The duplicate check ignores case and runs against the cached list. For example, "Bob" is
        // rejected when "bob" already exists.
        if (_users.Exists(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)))
        {
            ShowError("A user with that name already exists.");
            return;
        }

        // The checks run in order and report only the first failure. For example, "12a" fails the
        // length check before the digits-only check is reached.
        if (string.IsNullOrEmpty(password))
        {
            ShowError("PIN Code is required.");
            return;
        }

        if (password.Length < 4)
        {
            ShowError("PIN Code must be at least 4 digits.");
            return;
        }

        if (!Regex.IsMatch(password, @"^\d+$"))
        {
            ShowError("PIN Code must contain numbers only.");
            return;
        }

        // An ordinal comparison requires the two entries to match exactly, character for
        // character.
        if (!string.Equals(password, confirm, StringComparison.Ordinal))
        {
            ShowError("PIN Codes do not match.");
            return;
        }

        // Falls back to CanEdit when nothing is selected or the selected item's Tag is not a
        // UserRole.
        var role = (_roleCombo.SelectedItem as ComboBoxItem)?.Tag is UserRole r ? r : UserRole.CanEdit;
        // Only the hash and salt returned here are placed on the account. The PIN text itself is
        // not stored in UserAccount.
        var (hash, salt) = UserService.HashPassword(password);

        _users.Add(new UserAccount
        {
            Username     = username,
            Role         = role,
            PasswordHash = hash,
            PasswordSalt = salt
        });
        // The whole list, including the new entry, is written back in one call.
        UserService.SaveUsers(_users);

        // Clears the form and resets the role to the first item only after a successful save. A
        // failed validation leaves the entered values in place for correction.
        _nameBox.Text        = string.Empty;
        _pwBox.Password      = string.Empty;
        _confirmPwBox.Password = string.Empty;
        _roleCombo.SelectedIndex = 0;
        RefreshUserList();
    }

    private void ShowError(string message)
    {
        _errorLabel.Text       = message;
        _errorLabel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Handled set to true swallows the input. For example, "7" passes through and "a" is blocked,
    /// and empty text also fails the pattern and is swallowed.
    /// </summary>
    private static void PinBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !Regex.IsMatch(e.Text, @"^\d+$");
}
