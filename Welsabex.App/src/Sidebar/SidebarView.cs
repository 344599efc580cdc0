using System;
using System.Collections.Generic;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Welsabex.App.Shell;
using Windows.System;

namespace Welsabex.App.Sidebar;

/// <summary>
/// Where the artwork finishes and the navigation begins.
///
/// The artwork's space sits at the top, then the project title, then the
/// navigation rows, and the signed-in person stays at the very bottom.
/// </summary>
internal sealed class SidebarView
{
    /// <summary>The sidebar's fixed width.</summary>
    internal const double Width = 196;

    internal event Action<NavigationSection>? SectionChosen;
    internal event Action? BriefChosen;
    internal event Action? SwitcherRequested;
    internal event Action? SignOutRequested;
    internal event Action<string>? RenameRequested;
    internal event Action? RenameRefusalDismissed;

    internal SidebarView()
    {
        _projectName = new TextBlock
        {
            FontSize = 21,
            FontWeight = FontWeights.Medium,
            CharacterSpacing = -29,
            Foreground = Palette.Brush("WelsabexInk"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            MaxLines = 1,
        };
        var projectKind = new TextBlock
        {
            Text = "Protecting momentum",
            FontSize = 12.5,
            Foreground = Palette.Brush("WelsabexInkSoft"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            MaxLines = 1,
        };
        _rename = new Button
        {
            Content = new FontIcon { Glyph = "\uE70F", FontFamily = new FontFamily("Segoe Fluent Icons"), FontSize = 11.5 },
            Width = 22,
            Height = 22,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(0),
            Foreground = Palette.Brush("WelsabexAccent"),
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0,
        };
        // The button hides through Opacity rather than Visibility, so it stays focusable by
        // keyboard and keeps its column width. The title therefore does not shift when it appears.
        Chrome.MakeQuiet(_rename, rest: null, hover: "WelsabexInset");
        AutomationProperties.SetName(_rename, "Rename project");
        ToolTipService.SetToolTip(_rename, "Rename project");
        _rename.Click += (_, _) => BeginRename();
        _rename.GotFocus += (_, _) => _rename.Opacity = 1;
        // Losing focus hides the button only if the pointer has also left the title row.
        _rename.LostFocus += (_, _) => _rename.Opacity = _titleHovered ? 1 : 0;

        _renameField = Chrome.Field(new TextBox { FontSize = 21, Visibility = Visibility.Collapsed });
        _renameField.MinHeight = 0;
        _renameField.Padding = new Thickness(6, 3, 6, 3);
        AutomationProperties.SetName(_renameField, "Project name");
        _renameField.KeyDown += OnRenameKey;
        _renameField.LostFocus += (_, _) => CommitRename();

        var titleRow = new Grid { ColumnSpacing = 6 };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_projectName, 0);
        Grid.SetColumn(_rename, 1);
        titleRow.Children.Add(_projectName);
        titleRow.Children.Add(_rename);
        // A transparent background makes the empty parts of the row hit-testable, so
        // PointerEntered and PointerExited fire across the whole row rather than only over the
        // text.
        titleRow.Background = Chrome.Transparent;
        titleRow.PointerEntered += (_, _) => SetTitleHovered(true);
        titleRow.PointerExited += (_, _) => SetTitleHovered(false);

        var titleCell = new Grid();
        titleCell.Children.Add(titleRow);
        titleCell.Children.Add(_renameField);
        _titleRow = titleRow;

        _renameRefusal = new TextBlock
        {
            FontSize = 12,
            Foreground = Palette.Brush("WelsabexCritical"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetLiveSetting(_renameRefusal, AutomationLiveSetting.Assertive);

        var title = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(4, 0, 4, 18),
            Children = { titleCell, projectKind, _renameRefusal },
        };

        _items = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(4, 8, 4, 26),
            XYFocusKeyboardNavigation = XYFocusKeyboardNavigationMode.Enabled,
        };
        AutomationProperties.SetLandmarkType(_items, AutomationLandmarkType.Navigation);
        foreach (var section in NavigationSections.Sidebar)
        {
            var row = new SidebarItem(section);
            row.Invoked += () => SectionChosen?.Invoke(section);
            // Brief is not stored here. Update drives it separately, and RowFor never returns it.
            _sections[section] = row;
            _items.Children.Add(row.Root);
            // Brief sits directly under "Tasks" rather than owning a
            // slot of its own, and stays hidden until it is offered.
            if (section == NavigationSection.Work)
            {
                _brief.Invoked += () => BriefChosen?.Invoke();
                // Brief is inserted straight after the Tasks row so it appears beneath it, and it
                // stays collapsed until offersBrief is true.
                _brief.Root.Visibility = Visibility.Collapsed;
                _items.Children.Add(_brief.Root);
            }
        }

        _accountName = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            CharacterSpacing = -25,
            Foreground = Palette.Brush("WelsabexInk"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            MaxLines = 1,
        };
        _accountKind = new TextBlock
        {
            FontSize = 14,
            Foreground = Palette.Brush("WelsabexInkSoft"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            MaxLines = 1,
        };
        var labels = new StackPanel { Spacing = 4, Children = { _accountName, _accountKind } };
        _account = new Button
        {
            Content = labels,
            Padding = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            BorderThickness = new Thickness(0),
        };
        Chrome.MakeQuiet(_account, rest: null, hover: "WelsabexInset");
        ToolTipService.SetToolTip(_account, "Switch project");
        _account.Click += (_, _) => SwitcherRequested?.Invoke();

        _signOut = new Button
        {
            Content = new FontIcon { Glyph = "\uF3B1", FontFamily = new FontFamily("Segoe Fluent Icons"), FontSize = 14 },
            Width = 32,
            Height = 32,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(0),
            Foreground = Palette.Brush("WelsabexInkMeta"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Chrome.MakeQuiet(_signOut, rest: "WelsabexQuiet", hover: "WelsabexInset");
        AutomationProperties.SetName(_signOut, "Log out");
        ToolTipService.SetToolTip(_signOut, "Log out");
        _signOut.Click += (_, _) => SignOutRequested?.Invoke();

        var accountRow = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 0, 0, 12) };
        accountRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        accountRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_account, 0);
        Grid.SetColumn(_signOut, 1);
        accountRow.Children.Add(_account);
        accountRow.Children.Add(_signOut);

        _artwork = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
        _root = new Grid { Width = Width, VerticalAlignment = VerticalAlignment.Stretch };
        _root.RowDefinitions.Add(_artwork);
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(title, 1);
        Grid.SetRow(_items, 2);
        Grid.SetRow(accountRow, 3);
        _root.Children.Add(title);
        _root.Children.Add(_items);
        _root.Children.Add(accountRow);
        // The artwork row is star-sized and takes whatever height is left, but ArtworkSpace sets a
        // floor so the title never rides up against the top edge on short windows.
        _root.SizeChanged += (_, e) => _artwork.MinHeight = ArtworkSpace(e.NewSize.Height);
    }

    internal FrameworkElement Root => _root;

    /// <summary>
    /// The row for a section, or null when the sidebar holds none for it.
    /// </summary>
    internal FrameworkElement? RowFor(NavigationSection section) =>
        _sections.TryGetValue(section, out var row) ? row.Root : null;

    /// <summary>
    /// Brings the title, the rename refusal, the account row and the
    /// navigation rows in line with the shell's current state.
    /// </summary>
    internal void Update(
        string? projectName,
        string accountName,
        string accountKind,
        NavigationSection selected,
        int? headsUpBadge,
        bool canSignOut,
        FailurePresentation? renameRefusal,
        bool offersBrief = false,
        bool showsBrief = false)
    {
        var name = projectName ?? "Momentum";
        if (_projectName.Text != name)
        {
            _projectName.Text = name;
            // The title trims with an ellipsis, so the tooltip carries the full name.
            ToolTipService.SetToolTip(_projectName, name);
        }
        // With no project name the title shows the "Momentum" fallback, which offers nothing to
        // rename.
        _rename.Visibility = projectName is null ? Visibility.Collapsed : Visibility.Visible;
        var refusal = renameRefusal?.Body ?? string.Empty;
        // Measured before the text is replaced, so a refusal is announced only when its wording
        // changes and not on every Update.
        var refusalChanged = _renameRefusal.Text != refusal;
        if (renameRefusal is null)
        {
            _renameRefusal.Visibility = Visibility.Collapsed;
            // The text is cleared as well as hidden, so the same refusal arriving again later
            // counts as a change and is read out again.
            _renameRefusal.Text = refusal;
        }
        else
        {
            _renameRefusal.Visibility = Visibility.Visible;
            // The text is set before the announcement so the live region reads the new wording.
            _renameRefusal.Text = refusal;
            if (refusalChanged)
            {
                Announce(_renameRefusal);
            }
        }
        _accountName.Text = accountName;
        _accountKind.Text = accountKind;
        // An empty account kind collapses its line and is also left out of the button's spoken
        // name.
        _accountKind.Visibility = accountKind.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(
            _account,
            accountKind.Length > 0
                ? "Switch project. " + accountName + ", " + accountKind
                : "Switch project. " + accountName);
        _signOut.IsEnabled = canSignOut;
        foreach (var (section, row) in _sections)
        {
            // While Brief is shown, no section row is marked as selected.
            var isSelected = section == selected && !showsBrief;
            // Only the HeadsUp row carries a badge. Every other row is passed null.
            row.Update(isSelected: isSelected, badge: section == NavigationSection.HeadsUp ? headsUpBadge : null);
        }
        _brief.Root.Visibility = offersBrief ? Visibility.Visible : Visibility.Collapsed;
        _brief.Update(isSelected: showsBrief);
    }

    private static void Announce(UIElement element)
    {
        // No automation event is raised when no peer can be created for the element.
        FrameworkElementAutomationPeer.CreatePeerForElement(element)?
            .RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private void SetTitleHovered(bool hovered)
    {
        _titleHovered = hovered;
        // Hidden while out of reach, visible once the pointer is there or the
        // control has taken focus: the keyboard never moves the pointer.
        _rename.Opacity = hovered || _rename.FocusState != FocusState.Unfocused ? 1 : 0;
    }

    private void BeginRename()
    {
        // Starting an edit clears any earlier refusal before the field opens.
        RenameRefusalDismissed?.Invoke();
        _renaming = true;
        _renameField.Text = _projectName.Text;
        _renameField.Visibility = Visibility.Visible;
        _titleRow.Visibility = Visibility.Collapsed;
        // The whole name is selected so typing replaces it, and focus then moves into the field.
        _renameField.SelectAll();
        _renameField.Focus(FocusState.Programmatic);
    }

    private void OnRenameKey(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key == VirtualKey.Enter)
        {
            // Marked handled so Enter and Escape stop at the field.
            args.Handled = true;
            CommitRename();
        }
        else if (args.Key == VirtualKey.Escape)
        {
            args.Handled = true;
            CancelRename();
        }
    }

    private void CommitRename()
    {
        // LostFocus also calls this, including after Enter or Escape has already ended the edit.
        // The flag makes a second call a no-op, so an Escape is never turned into a commit.
        if (!_renaming)
        {
            return;
        }
        // Cleared before EndRename, because collapsing the focused field can raise LostFocus and
        // re-enter this method.
        _renaming = false;
        var name = _renameField.Text.Trim();
        EndRename();
        // A blank or unchanged name raises nothing. The field is trimmed first, so "  Apollo "
        // counts as "Apollo".
        if (name.Length > 0 && name != _projectName.Text)
        {
            RenameRequested?.Invoke(name);
        }
    }

    private void CancelRename()
    {
        _renaming = false;
        EndRename();
    }

    private void EndRename()
    {
        _renameField.Visibility = Visibility.Collapsed;
        _titleRow.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Under 900 tall the gap is 7% with a floor of 32: 800 gives 56, 400 gives 32. From 900 up it
    /// is 9%, clamped to 72..118: 1000 gives 90, 1400 gives 118. The step at the boundary is
    /// deliberate: 899 gives about 63, 900 gives 81.
    /// </summary>
    private static double ArtworkSpace(double height) =>
        height < 900 ? Math.Max(32, height * 0.07) : Math.Min(Math.Max(72, height * 0.09), 118);

    private readonly Grid _root;
    private readonly RowDefinition _artwork;
    private readonly TextBlock _projectName;
    private readonly StackPanel _items;
    private readonly Button _account;
    private readonly TextBlock _accountName;
    private readonly TextBlock _accountKind;
    private readonly Button _signOut;
    private readonly Button _rename;
    private readonly TextBox _renameField;
    private readonly Grid _titleRow;
    private bool _titleHovered;
    private bool _renaming;
    private readonly TextBlock _renameRefusal;
    private readonly Dictionary<NavigationSection, SidebarItem> _sections = new();
    private readonly SidebarItem _brief = new SidebarItem("Brief", "\uE8A5");
}
