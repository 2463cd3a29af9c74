/*
 * Lays out a WPF editor whose three StackPanels are cleared and refilled from the shared
 * CreditsProfile rather than patched in place. Two fields, the selected section and role, decide
 * what the middle column shows. Only SelectRole sets them, and they are cleared together when the
 * selected category or role is deleted. Most edit handlers mutate the profile, rebuild the panels
 * that display the changed data, then call NotifyChanged, which raises ProfileChanged at once and
 * restarts a 300 ms timer that refills the preview. Selection checks compare objects by reference,
 * so renaming an item keeps it selected.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Views;

/// <summary>
/// Builds/edits a CreditsProfile through three columns — Categories &amp; Roles, Add Person,
/// Preview — then appends a Thank-You message band pinned to the very bottom of the panel,
/// below the three columns.
/// Mutations write straight onto the profile object; ProfileChanged lets the host react to
/// edits. Structural changes (category/role/person add or remove, selection) rebuild the
/// affected columns; typing into the thank-you field never rebuilds its own box — a
/// debounced timer only refreshes the preview column.
/// </summary>
public sealed class CreditsEditorPanel : UserControl
{
	/// <summary>
	/// The same instance the caller passed in; every edit writes into it, and GetProfile hands it
	/// back.
	/// </summary>
	private readonly CreditsProfile _profile;
	private readonly StackPanel _rolesPanel = new();
	private readonly StackPanel _formPanel = new();
	private readonly StackPanel _previewPanel = new();
	/// <summary>
	/// Created lazily on the first NotifyChanged and reused afterwards; null until then.
	/// </summary>
	private DispatcherTimer? _previewDebounce;
	/// <summary>
	/// Set together with _selectedRole in SelectRole; RebuildForm shows its placeholder unless both
	/// are non-null.
	/// </summary>
	private CreditsSection? _selectedSection;
	private CreditsRole? _selectedRole;

	public event EventHandler? ProfileChanged;

	public CreditsEditorPanel(CreditsProfile profile)
	{
		_profile = profile;
		// Resource lookups through Application.Current assume these keys are defined in the
		// application's resources; the indexer throws if a key is missing.
		Background = (Brush)Application.Current.Resources["AppBackgroundBrush"];

		var columns = new Grid();
		// Column widths are 280 px, a 1 px divider, 320 px, another 1 px divider, then the
		// remaining width for the preview.
		columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
		columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
		columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
		columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
		columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

		var rolesColumn = BuildColumn("CATEGORIES & ROLES", _rolesPanel, BuildAddCategoryFooter());
		Grid.SetColumn(rolesColumn, 0);
		columns.Children.Add(rolesColumn);
		// Divider(1) and Divider(3) fill the two 1 px columns, so their indices must track the
		// column definitions above.
		columns.Children.Add(Divider(1));

		var formColumn = BuildColumn("ADD PERSON", _formPanel);
		Grid.SetColumn(formColumn, 2);
		columns.Children.Add(formColumn);
		columns.Children.Add(Divider(3));

		var previewColumn = BuildColumn("PREVIEW", _previewPanel);
		Grid.SetColumn(previewColumn, 4);
		columns.Children.Add(previewColumn);

		var outer = new Grid();
		// The columns take all spare height and the band row sizes to its content, which keeps the
		// band at the bottom as the window grows.
		outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		Grid.SetRow(columns, 0);
		outer.Children.Add(columns);
		var thankYouBand = BuildThankYouMessageBand();
		Grid.SetRow(thankYouBand, 1);
		outer.Children.Add(thankYouBand);
		Content = outer;

		// Initial fill; the preview is built immediately here instead of going through the
		// debounce timer.
		RebuildRoles();
		RebuildForm();
		RebuildPreviewNow();
	}

	private Border BuildThankYouMessageBand()
	{
		var band = new Border
		{
			Background = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
			BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"],
			BorderThickness = new Thickness(0, 1, 0, 0),
			Padding = new Thickness(20, 12, 20, 14),
		};
		var content = new StackPanel();
		content.Children.Add(new TextBlock
		{
			Text = "THANK YOU MESSAGE — always shown last, after every other category",
			Style = (Style)Application.Current.Resources["LabelStyle"],
			Margin = new Thickness(0, 0, 0, 6),
		});
		// This box is created once, and nothing rebuilds it, so the caret is never disturbed while
		// typing.
		var box = new TextBox
		{
			Text = _profile.ThankYouMessage ?? "",
			Style = (Style)Application.Current.Resources["NumericBoxStyle"],
			FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
			FontSize = 13,
			AcceptsReturn = true,
			TextWrapping = TextWrapping.Wrap,
			Height = 64,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
		};
		box.TextChanged += (_, _) =>
		{
			// Whitespace-only text is stored as null; otherwise the text is kept untrimmed, and
			// only the preview trims it.
			_profile.ThankYouMessage = string.IsNullOrWhiteSpace(box.Text) ? null : box.Text;
			NotifyChanged();
		};
		content.Children.Add(box);
		band.Child = content;
		return band;
	}

	/// <summary>
	/// A bare Border with no size set, so it stretches to fill its 1 px grid column.
	/// </summary>
	private static Border Divider(int column)
	{
		var divider = new Border
		{
			Background = (Brush)Application.Current.Resources["BorderDefaultBrush"],
		};
		Grid.SetColumn(divider, column);
		return divider;
	}

	/// <summary>Header + scrollable body + optional footer-below-the-scroller, e.g. the
	/// "Add Category" button that sits under the scrolling category list, not inside it.</summary>
	private static Grid BuildColumn(string heading, StackPanel content, UIElement? footer = null)
	{
		// Rows: heading (auto), scroller (star), and a third auto row only when a footer is
		// supplied.
		var column = new Grid();
		column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		column.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		if (footer is not null)
			column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

		var headingLabel = new TextBlock
		{
			Text = heading,
			Style = (Style)Application.Current.Resources["LabelStyle"],
			Margin = new Thickness(12, 10, 12, 8),
		};
		Grid.SetRow(headingLabel, 0);
		column.Children.Add(headingLabel);

		var scroller = new ScrollViewer
		{
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			Content = new Border { Child = content, Margin = new Thickness(12, 0, 12, 12) },
		};
		Grid.SetRow(scroller, 1);
		column.Children.Add(scroller);

		if (footer is not null)
		{
			Grid.SetRow(footer, 2);
			column.Children.Add(footer);
		}
		return column;
	}

	/// <summary>
	/// Returns the live, mutated profile rather than a snapshot.
	/// </summary>
	public CreditsProfile GetProfile() => _profile;

	private void NotifyChanged()
	{
		// Raised synchronously, before the preview has caught up; host handlers see the profile
		// but not a refreshed preview.
		ProfileChanged?.Invoke(this, EventArgs.Empty);
		RebuildPreviewDebounced();
	}

	// ---------------------------------------------------------------- Column 1: roles

	private UIElement BuildAddCategoryFooter()
	{
		var button = new Button
		{
			Content = "+ Add Category",
			Style = (Style)Application.Current.Resources["SecondaryButtonStyle"],
			Padding = new Thickness(12, 6, 12, 6),
			Margin = new Thickness(12, 8, 12, 12),
			HorizontalAlignment = HorizontalAlignment.Stretch,
		};
		button.Click += (_, _) =>
		{
			// Every click appends another section with this same default name; names are not
			// required to be unique.
			var section = new CreditsSection { Name = "New Category" };
			_profile.Sections.Add(section);
			RebuildRoles();
			NotifyChanged();
		};
		return button;
	}

	private void RebuildRoles()
	{
		_rolesPanel.Children.Clear();
		// Display order comes from OrderSections, so it may differ from the order of
		// _profile.Sections.
		foreach (var section in CreditsRenderService.OrderSections(_profile.Sections))
			_rolesPanel.Children.Add(BuildCategoryBlock(section));
	}

	private Border BuildCategoryBlock(CreditsSection section)
	{
		var block = new Border { Margin = new Thickness(0, 0, 0, 16) };
		var stack = new StackPanel();

		// An editable TextBox, not a TextBlock — renaming the category needs to be obvious,
		// not an undiscovered double-click. LostFocus (not TextChanged) so typing doesn't
		// rebuild the whole list and fight the caret out from under the user.
		var headerRow = new Grid();
		// Name box takes the spare width; the + and ✕ buttons size to content on the right.
		headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		var nameBox = new TextBox
		{
			Text = section.Name,
			Style = (Style)Application.Current.Resources["NumericBoxStyle"],
			FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
			TextAlignment = TextAlignment.Left,
			FontWeight = FontWeights.SemiBold,
			FontSize = 14,
			BorderThickness = new Thickness(0),
			Background = Brushes.Transparent,
			Padding = new Thickness(0, 2, 0, 2),
		};
		nameBox.LostFocus += (_, _) =>
		{
			// NotifyChanged fires on every focus loss, even when the name is unchanged; only the
			// form rebuild depends on an actual change.
			bool renamed = section.Name != nameBox.Text;
			// Stored exactly as typed, without trimming; an empty name is accepted.
			section.Name = nameBox.Text;
			NotifyChanged();
			// The form header shows the upper-cased section name, so it must be redrawn when the
			// selected category is renamed.
			if (renamed && ReferenceEquals(_selectedSection, section)) RebuildForm();
		};
		Grid.SetColumn(nameBox, 0);
		headerRow.Children.Add(nameBox);

		var actions = new StackPanel { Orientation = Orientation.Horizontal };
		actions.Children.Add(MakeSmallButton("+", "Add role to this category", () =>
		{
			section.Roles.Add(new CreditsRole { Name = "New Role" });
			RebuildRoles();
			NotifyChanged();
		}));
		actions.Children.Add(MakeSmallButton("✕", "Delete category", () =>
		{
			// The selection is cleared before removal so the form stops showing a role that is
			// about to disappear.
			if (ReferenceEquals(_selectedSection, section)) { _selectedSection = null; _selectedRole = null; RebuildForm(); }
			_profile.Sections.Remove(section);
			RebuildRoles();
			NotifyChanged();
		}));
		Grid.SetColumn(actions, 1);
		headerRow.Children.Add(actions);
		stack.Children.Add(headerRow);

		var rolesStack = new StackPanel { Margin = new Thickness(4, 6, 0, 0) };
		// Roles are shown in list order, unlike sections.
		for (int i = 0; i < section.Roles.Count; i++)
			rolesStack.Children.Add(BuildRoleRow(section, section.Roles[i], i));
		stack.Children.Add(rolesStack);

		block.Child = stack;
		return block;
	}

	private Border BuildRoleRow(CreditsSection section, CreditsRole role, int index)
	{
		// Reference comparison, so after RebuildRoles recreates every row the same role object is
		// highlighted again.
		bool selected = ReferenceEquals(_selectedRole, role);
		var border = new Border
		{
			Background = selected ? (Brush)Application.Current.Resources["AccentBrush"] : Brushes.Transparent,
			CornerRadius = new CornerRadius(4),
			Padding = new Thickness(8, 5, 4, 5),
			Margin = new Thickness(0, 0, 0, 2),
			Cursor = System.Windows.Input.Cursors.Hand,
			Focusable = true,
		};
		// Taking focus first commits a category name still being edited (its LostFocus).
		border.MouseLeftButtonDown += (_, _) => { border.Focus(); SelectRole(section, role); };

		var row = new Grid();
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		var label = new TextBlock
		{
			Text = role.People.Count > 0 ? $"{role.Name}  ({role.People.Count})" : role.Name,
			Foreground = selected ? Brushes.White : (Brush)Application.Current.Resources["TextPrimaryBrush"],
			FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
			FontSize = 13,
			VerticalAlignment = VerticalAlignment.Center,
		};
		Grid.SetColumn(label, 0);
		row.Children.Add(label);

		var actions = new StackPanel { Orientation = Orientation.Horizontal };
		actions.Children.Add(MakeSmallButton("✎", "Rename role", () => PromptRename(section, role)));
		actions.Children.Add(MakeSmallButton("✕", "Delete role", () =>
		{
			// Mirrors category deletion: both selection fields are cleared so the form falls back
			// to its placeholder.
			if (ReferenceEquals(_selectedRole, role)) { _selectedRole = null; _selectedSection = null; RebuildForm(); }
			section.Roles.Remove(role);
			RebuildRoles();
			NotifyChanged();
		}));
		Grid.SetColumn(actions, 1);
		row.Children.Add(actions);

		border.Child = row;
		return border;
	}

	private void PromptRename(CreditsSection section, CreditsRole role)
	{
		// Owner ties the modal dialog to the window hosting this panel.
		var prompt = new SimpleTextPromptWindow(
			"Rename Role", "Role name", role.Name)
		{ Owner = Window.GetWindow(this) };
		// ShowDialog returns a nullable bool, so only an explicit true counts; cancelling or
		// entering blank text leaves the name unchanged.
		if (prompt.ShowDialog() == true && !string.IsNullOrWhiteSpace(prompt.Value))
		{
			// Trimmed here, unlike category names, e.g. "  Editor " becomes "Editor".
			role.Name = prompt.Value.Trim();
			RebuildRoles();
			// The form header includes the role name, so it is redrawn only when this role is the
			// selected one.
			if (ReferenceEquals(_selectedRole, role)) RebuildForm();
			NotifyChanged();
		}
	}

	private void SelectRole(CreditsSection section, CreditsRole role)
	{
		_selectedSection = section;
		_selectedRole = role;
		// Roles are rebuilt to move the highlight; the form is rebuilt to target the new role.
		RebuildRoles();
		RebuildForm();
	}

	// ---------------------------------------------------------------- Column 2: add form

	private void RebuildForm()
	{
		// The whole form is recreated on every call, so any text typed into the old boxes is
		// discarded.
		_formPanel.Children.Clear();
		if (_selectedRole is null || _selectedSection is null)
		{
			_formPanel.Children.Add(new TextBlock
			{
				Text = "Click a role on the left to add people to it.",
				Style = (Style)Application.Current.Resources["MetaStyle"],
				TextWrapping = TextWrapping.Wrap,
			});
			return;
		}

		// Locals captured by AddPerson and the row buttons, so those closures keep acting on this
		// role even if the selection changes later.
		var section = _selectedSection;
		var role = _selectedRole;

		_formPanel.Children.Add(new TextBlock
		{
			Text = $"{section.Name.ToUpperInvariant()} → {role.Name}",
			Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
			FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
			FontSize = 11,
			Margin = new Thickness(0, 0, 0, 14),
			TextWrapping = TextWrapping.Wrap,
		});

		// MakeFormField appends to _formPanel as it goes, so the call order here is the on-screen
		// order.
		var nameBox = MakeFormField(_formPanel, "Person Name");
		var partBox = MakeFormField(_formPanel, "Part (optional — e.g. a character name)");

		var addButton = new Button
		{
			Content = "Add to Credits",
			Style = (Style)Application.Current.Resources["PrimaryButtonStyle"],
			Padding = new Thickness(14, 7, 14, 7),
			Margin = new Thickness(0, 4, 0, 20),
			HorizontalAlignment = HorizontalAlignment.Left,
		};

		void AddPerson()
		{
			string name = nameBox.Text.Trim();
			// A blank or whitespace-only name adds nothing and returns focus to the name box.
			if (name.Length == 0) { nameBox.Focus(); return; }
			role.People.Add(new CreditPerson
			{
				Name = name,
				Part = string.IsNullOrWhiteSpace(partBox.Text) ? null : partBox.Text.Trim(),
			});
			nameBox.Text = "";
			partBox.Text = "";
			nameBox.Focus();
			// Roles are rebuilt to update the people count in the label; the form is rebuilt to
			// list the new person and focus a fresh name box.
			RebuildRoles();
			RebuildForm();
			NotifyChanged();
		}

		addButton.Click += (_, _) => AddPerson();
		// Enter only submits from the part box; the name box has no key handler.
		partBox.KeyDown += (_, e) =>
		{
			if (e.Key == System.Windows.Input.Key.Enter) AddPerson();
		};
		_formPanel.Children.Add(addButton);

		_formPanel.Children.Add(new TextBlock
		{
			Text = role.People.Count > 0 ? "ALREADY ADDED" : "",
			Style = (Style)Application.Current.Resources["LabelStyle"],
			Margin = new Thickness(0, 0, 0, 6),
		});
		// Iterates over a copy, so the list being walked is separate from the one the remove
		// buttons change.
		foreach (var person in role.People.ToList())
			_formPanel.Children.Add(BuildAddedPersonRow(role, person));
		// Runs on every rebuild, including selecting a role, so the name box is ready for typing
		// straight away.
		nameBox.Focus();
	}

	/// <summary>
	/// Adds an upper-cased caption and an empty TextBox to the parent and returns the box for the
	/// caller to read.
	/// </summary>
	private static TextBox MakeFormField(StackPanel parent, string label)
	{
		parent.Children.Add(new TextBlock
		{
			Text = label.ToUpperInvariant(),
			Style = (Style)Application.Current.Resources["LabelStyle"],
			Margin = new Thickness(0, 0, 0, 4),
		});
		var box = new TextBox
		{
			Style = (Style)Application.Current.Resources["NumericBoxStyle"],
			FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
			TextAlignment = TextAlignment.Left,
			FontSize = 13,
			Margin = new Thickness(0, 0, 0, 12),
		};
		parent.Children.Add(box);
		return box;
	}

	private Border BuildAddedPersonRow(CreditsRole role, CreditPerson person)
	{
		var border = new Border
		{
			Background = (Brush)Application.Current.Resources["SurfaceBrush"],
			BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"],
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(4),
			Padding = new Thickness(8, 5, 6, 5),
			Margin = new Thickness(0, 0, 0, 4),
		};
		var row = new Grid();
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		// E.g. Name "Ana" and Part "Lady Macbeth" show "Ana — Lady Macbeth"; a blank part shows
		// just "Ana".
		string displayText = string.IsNullOrWhiteSpace(person.Part) ? person.Name : $"{person.Name} — {person.Part}";
		row.Children.Add(new TextBlock
		{
			Text = displayText,
			Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
			FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
			FontSize = 12,
			VerticalAlignment = VerticalAlignment.Center,
			TextWrapping = TextWrapping.Wrap,
		});

		var remove = new Button
		{
			Content = "✕",
			Width = 18,
			Height = 18,
			Padding = new Thickness(0),
			FontSize = 9,
			Background = Brushes.Transparent,
			Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
			BorderThickness = new Thickness(0),
			Cursor = System.Windows.Input.Cursors.Hand,
			VerticalAlignment = VerticalAlignment.Top,
		};
		remove.Click += (_, _) =>
		{
			// Removes by the captured person object; both columns are rebuilt so the count and the
			// list agree.
			role.People.Remove(person);
			RebuildRoles();
			RebuildForm();
			NotifyChanged();
		};
		Grid.SetColumn(remove, 1);
		row.Children.Add(remove);

		border.Child = row;
		return border;
	}

	// ---------------------------------------------------------------- Column 3: preview

	// A DispatcherTimer keeps the debounced preview rebuild on the UI thread — it's a plain
	// WPF control tree, not something safe to build from a background thread.
	private void RebuildPreviewDebounced()
	{
		// Stop followed by Start restarts the 300 ms interval, so a burst of edits leads to one
		// rebuild, 300 ms after the last edit.
		_previewDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
		_previewDebounce.Stop();
		// Removing before adding keeps exactly one Tick subscription however often this method
		// runs.
		_previewDebounce.Tick -= OnPreviewDebounceTick;
		_previewDebounce.Tick += OnPreviewDebounceTick;
		_previewDebounce.Start();
	}

	private void OnPreviewDebounceTick(object? sender, EventArgs e)
	{
		// Stopped on the first tick so the rebuild runs once per burst rather than every 300 ms.
		_previewDebounce?.Stop();
		RebuildPreviewNow();
	}

	private void RebuildPreviewNow()
	{
		_previewPanel.Children.Clear();
		// Preview content comes from BuildEffectiveSections, not straight from _profile.Sections.
		var effectiveSections = CreditsRenderService.BuildEffectiveSections(_profile);
		string? thankYou = string.IsNullOrWhiteSpace(_profile.ThankYouMessage) ? null : _profile.ThankYouMessage!.Trim();
		// The placeholder appears only when there are no effective sections and no thank-you text;
		// either one alone is enough to show content.
		if (effectiveSections.Count == 0 && thankYou is null)
		{
			_previewPanel.Children.Add(new TextBlock
			{
				Text = "Nothing to show yet — add at least one person to a role.",
				Style = (Style)Application.Current.Resources["MetaStyle"],
				TextWrapping = TextWrapping.Wrap,
			});
			return;
		}

		foreach (var section in effectiveSections)
		{
			_previewPanel.Children.Add(new TextBlock
			{
				Text = section.Name,
				Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
				FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
				FontWeight = FontWeights.Bold,
				FontSize = 15,
				TextAlignment = TextAlignment.Center,
				Margin = new Thickness(0, 14, 0, 6),
			});
			foreach (var role in section.Roles)
			{
				foreach (var person in role.People)
				{
					// The part takes precedence over the role name, e.g. a person in role "Cast"
					// with Part "Hamlet" shows "Hamlet", and without a part shows "Cast".
					string displayPosition = string.IsNullOrWhiteSpace(person.Part) ? role.Name : person.Part!;
					_previewPanel.Children.Add(BuildPreviewPersonRow(person.Name, displayPosition));
				}
			}
		}

		// Appended after the loop, so the thank-you block always comes after every section.
		if (thankYou is not null)
		{
			_previewPanel.Children.Add(new TextBlock
			{
				Text = "Thank You",
				Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
				FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
				FontWeight = FontWeights.Bold,
				FontSize = 15,
				TextAlignment = TextAlignment.Center,
				Margin = new Thickness(0, 14, 0, 6),
			});
			_previewPanel.Children.Add(new TextBlock
			{
				Text = thankYou,
				Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
				FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
				FontSize = 12,
				TextAlignment = TextAlignment.Center,
				TextWrapping = TextWrapping.Wrap,
			});
		}
	}

	private Grid BuildPreviewPersonRow(string name, string position)
	{
		var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		// Two equal star columns give name and position half the width each; long text wraps
		// inside its half.
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

		var nameBlock = new TextBlock
		{
			Text = name,
			Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
			FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
			FontSize = 12,
			TextWrapping = TextWrapping.Wrap,
		};
		Grid.SetColumn(nameBlock, 0);
		grid.Children.Add(nameBlock);

		var positionBlock = new TextBlock
		{
			Text = position,
			Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
			FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
			FontSize = 12,
			TextAlignment = TextAlignment.Right,
			TextWrapping = TextWrapping.Wrap,
		};
		Grid.SetColumn(positionBlock, 1);
		grid.Children.Add(positionBlock);

		return grid;
	}

	// ---------------------------------------------------------------- Shared bits

	private static Button MakeSmallButton(string glyph, string tooltip, Action onClick)
	{
		var button = new Button
		{
			Content = glyph,
			Width = 22,
			Height = 22,
			Padding = new Thickness(0),
			FontSize = 10,
			Margin = new Thickness(2, 0, 0, 0),
			Style = (Style)Application.Current.Resources["SecondaryButtonStyle"],
			ToolTip = tooltip,
		};
		// Marking the routed Click handled stops it from bubbling to handlers on ancestor elements
		// such as the surrounding row.
		button.Click += (_, e) => { e.Handled = true; onClick(); };
		return button;
	}
}
