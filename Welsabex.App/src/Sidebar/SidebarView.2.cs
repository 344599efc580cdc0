/*
 * Builds the sidebar's element tree in code and keeps it in step with state passed to Update; it
 * reports user intent only through its events and never changes navigation, account or project
 * state itself. The constructor assembles a four-row grid: the title area, a flexible artwork row,
 * the section list and the footer, and it resizes the artwork row on every size change. Update
 * receives the full state each time and rewrites the texts, visibilities, the enabled state and
 * each item's selection and badge. The in-place rename swaps the title row for a text field, and
 * its methods share the _renaming flag so that Enter, Escape or loss of focus ends one edit only
 * once.
 */
using Welsabex.App.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Welsabex.App.Sidebar;

/// <summary>
/// The sidebar: chrome title, the four destinations, and the account footer. It
/// consumes the shared navigation vocabulary rather than defining a fifth page set.
///
/// Keyboard navigation: items live in one container so arrow moves keyboard focus
/// between them; pointer hover is a separate state and never moves focus. The currently
/// open destination (AccessibilityState) remains distinguishable from keyboard focus.
/// Title edits are keyboard-completable.
/// </summary>
internal sealed class SidebarView
{
    /// <summary>
    /// Fixed pixel width applied to the root grid.
    /// </summary>
    internal const double Width = 196;
    internal event Action<NavigationSection>? SectionChosen;
    internal event Action? SwitcherRequested;
    internal event Action? SignOutRequested;
    /// <summary>
    /// Raised with the trimmed proposed name, only when it is non-empty and differs from the
    /// displayed title.
    /// </summary>
    internal event Action<string>? RenameRequested;
    /// <summary>
    /// Raised each time a rename begins, so the owner can clear a refusal it passed to Update.
    /// </summary>
    internal event Action? RenameRefusalDismissed;

    /// <summary>
    /// Asks screen readers to reread the element; the null-conditional call makes it do nothing
    /// when no automation peer is created.
    /// </summary>
    private static void Announce(UIElement element)
        => FrameworkElementAutomationPeer.CreatePeerForElement(element)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);

    private readonly Grid _root;
    private readonly RowDefinition _artwork;
    private readonly TextBlock _projectName;
    private readonly StackPanel _items;
    private readonly Button _account;
    private readonly TextBlock _accountName, _accountKind;
    private readonly Button _signOut, _rename;
    private readonly TextBox _renameField;
    private readonly Grid _titleRow;
    /// <summary>
    /// _titleHovered lets the pencil's LostFocus handler decide whether it stays visible; _renaming
    /// marks an edit in progress so it is committed or cancelled only once.
    /// </summary>
    private bool _titleHovered, _renaming;
    private readonly TextBlock _renameRefusal;

    internal FrameworkElement Root => _root;

    /// <summary>The UI element hosting a section, for focus holds.</summary>
    internal FrameworkElement? RowFor(NavigationSection section)
        => _sections.TryGetValue(section, out var item) ? item.Root : null;

    /// <summary>
    /// Filled once in the constructor; RowFor and Update look items up through it.
    /// </summary>
    private readonly Dictionary<NavigationSection, SidebarItem> _sections = [];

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
        var product = new TextBlock
        {
            Text = "Protecting momentum",
            FontSize = 12.5,
            Foreground = Palette.Brush("WelsabexInkSoft"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            MaxLines = 1,
        };
        // Opacity 0 hides the pencil but leaves it focusable and clickable; hover or focus brings
        // it to 1.
        var pencil = new Button
        {
            Content = new FontIcon
            {
                Glyph = "\uE70F",
                FontFamily = new FontFamily("Segoe Fluent Icons"),
                FontSize = 11.5,
            },
            Width = 22,
            Height = 22,
            Padding = new Microsoft.UI.Xaml.Thickness(0),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(7),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
            Foreground = Palette.Brush("WelsabexAccent"),
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0,
        };
        _rename = pencil;
        Chrome.MakeQuiet(pencil, null, "WelsabexInset");
        AutomationProperties.SetName(pencil, "Rename project");
        ToolTipService.SetToolTip(pencil, "Rename project");
        pencil.Click += (_, _) => BeginRename();
        pencil.GotFocus += (_, _) => pencil.Opacity = 1; // a keyboard user must always see it
        // On losing focus the pencil stays visible only while the pointer is still over the title
        // line.
        pencil.LostFocus += (_, _) => pencil.Opacity = _titleHovered ? 1 : 0;
        _renameField = Chrome.Field(new TextBox { FontSize = 21, Visibility = Visibility.Collapsed });
        _renameField.MinHeight = 0;
        _renameField.Padding = new Microsoft.UI.Xaml.Thickness(6, 3, 6, 3);
        AutomationProperties.SetName(_renameField, "Project name");
        _renameField.KeyDown += OnRenameKey;
        // Clicking elsewhere commits the edit; after Enter or Escape the _renaming guard turns
        // this into a no-op.
        _renameField.LostFocus += (_, _) => CommitRename();
        var titleLine = new Grid { ColumnSpacing = 6 };
        titleLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_projectName, 0);
        Grid.SetColumn(pencil, 1);
        titleLine.Children.Add(_projectName);
        titleLine.Children.Add(pencil);
        // A transparent background makes the whole grid hit-testable, so PointerEntered and
        // PointerExited fire over its empty space as well as over the text.
        titleLine.Background = Chrome.Transparent;
        titleLine.PointerEntered += (_, _) => SetTitleHovered(true);
        titleLine.PointerExited += (_, _) => SetTitleHovered(false);
        // The title line and the rename field share one cell, and only one of them is visible at a
        // time.
        var title = new Grid();
        title.Children.Add(titleLine);
        title.Children.Add(_renameField);
        _titleRow = titleLine;

        // A refusing or failed rename is announced, because its effect — the title
        // keeping its settled value — is silent by its nature.
        _renameRefusal = new TextBlock
        {
            FontSize = 12,
            Foreground = Palette.Brush("WelsabexCritical"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };
        // Assertive, so the announcement interrupts whatever the screen reader is saying.
        AutomationProperties.SetLiveSetting(_renameRefusal, AutomationLiveSetting.Assertive);

        var titleArea = new StackPanel
        {
            Spacing = 4,
            Margin = new Microsoft.UI.Xaml.Thickness(4, 0, 4, 18),
            Children = { title, product, _renameRefusal },
        };

        _items = new StackPanel
        {
            Spacing = 6,
            Margin = new Microsoft.UI.Xaml.Thickness(4, 8, 4, 26),
        };
        // Arrow keys move focus between the section items.
        _items.XYFocusKeyboardNavigation = Microsoft.UI.Xaml.Input.XYFocusKeyboardNavigationMode.Enabled;
        AutomationProperties.SetLandmarkType(_items, AutomationLandmarkType.Navigation);
        foreach (var section in NavigationSections.Sidebar)
        {
            var item = new SidebarItem(section);
            // The foreach variable is new on each iteration, so each item reports its own section.
            item.Invoked += () => SectionChosen?.Invoke(section);
            _sections[section] = item;
            _items.Children.Add(item.Root);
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
        var accountText = new StackPanel
        {
            Spacing = 4,
            Children = { _accountName, _accountKind },
        };
        _account = new Button
        {
            Content = accountText,
            Padding = new Microsoft.UI.Xaml.Thickness(10, 8, 10, 8),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
        };
        Chrome.MakeQuiet(_account, null, "WelsabexInset");
        ToolTipService.SetToolTip(_account, "Switch project");
        _account.Click += (_, _) => SwitcherRequested?.Invoke();

        _signOut = new Button
        {
            Content = new FontIcon
            {
                Glyph = "\uF3B1",
                FontFamily = new FontFamily("Segoe Fluent Icons"),
                FontSize = 14,
            },
            Width = 32,
            Height = 32,
            Padding = new Microsoft.UI.Xaml.Thickness(0),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(11),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
            Foreground = Palette.Brush("WelsabexInkMeta"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Chrome.MakeQuiet(_signOut, "WelsabexQuiet", "WelsabexInset");
        AutomationProperties.SetName(_signOut, "Log out");
        ToolTipService.SetToolTip(_signOut, "Log out");
        _signOut.Click += (_, _) => SignOutRequested?.Invoke();

        var footer = new Grid { Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 12), ColumnSpacing = 8 };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_account, 0);
        Grid.SetColumn(_signOut, 1);
        footer.Children.Add(_account);
        footer.Children.Add(_signOut);

        // Star height lets this row absorb the leftover space, pinning the title at the top and
        // pushing the items and footer down; its MinHeight comes from ArtworkSpace.
        _artwork = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
        _root = new Grid
        {
            Width = Width,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(_artwork);
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(titleArea, 0);
        Grid.SetRow(_items, 2);
        Grid.SetRow(footer, 3);
        _root.Children.Add(titleArea);
        _root.Children.Add(_items);
        _root.Children.Add(footer);
        // Example: a 600-tall sidebar gets max(32, 42) = 42; 400 gets the floor of 32; 1000 gets
        // min(max(72, 90), 118) = 90; 1400 is capped at 118.
        _root.SizeChanged += (_, e) => _artwork.MinHeight = ArtworkSpace(e.NewSize.Height);
    }

    /// <summary>
    /// A visually quiet internal artwork area between the title/product identity and
    /// the primary navigation, keeping the navigation centered when the window is taller.
    ///
    /// The first rows are pinned at the top and the footer at the bottom. This area's minimum
    /// height is a share of the window height: clamped between bounds on taller windows, and
    /// a smaller share with a floor on shorter ones.
    /// </summary>
    private static double ArtworkSpace(double height)
        => height < 900 ? Math.Max(32, height * 0.07) : Math.Min(Math.Max(72, height * 0.09), 118);

    /// <summary>
    /// Called with the complete state each time rather than with deltas, so every field is
    /// rewritten from its arguments.
    /// </summary>
    internal void Update(string? projectName, string accountName, string accountKind,
        NavigationSection selected, int? headsUpBadge, bool canSignOut, FailurePresentation? renameRefusal)
    {
        // With no project, the fallback title is shown and the pencil is collapsed (see below), so
        // there is nothing to rename.
        var title = projectName ?? "Momentum";
        // The tooltip is reset only when the text actually changes.
        if (_projectName.Text != title)
        {
            _projectName.Text = title;
            ToolTipService.SetToolTip(_projectName, title);
        }
        _rename.Visibility = projectName is null ? Visibility.Collapsed : Visibility.Visible;
        var message = renameRefusal?.Body ?? string.Empty;
        // Compared before the text is overwritten, so repeated Updates carrying the same refusal
        // announce it only once.
        var words = _renameRefusal.Text != message;
        if (renameRefusal is null)
        {
            // Clearing the text means a later refusal with the same body as an earlier one counts
            // as new and is announced again.
            _renameRefusal.Visibility = Visibility.Collapsed;
            _renameRefusal.Text = message;
        }
        else
        {
            _renameRefusal.Visibility = Visibility.Visible;
            _renameRefusal.Text = message;
            if (words) Announce(_renameRefusal);
        }
        _accountName.Text = accountName;
        _accountKind.Text = accountKind;
        // The automation name joins the action with the account details, because the button's
        // content is two separate text blocks.
        AutomationProperties.SetName(_account, $"Switch project. {accountName}, {accountKind}");
        _signOut.IsEnabled = canSignOut;
        // Only the HeadsUp item receives the badge count; every other item gets null.
        foreach (var (section, item) in _sections)
            item.Update(section == selected, section == NavigationSection.HeadsUp ? headsUpBadge : null);
    }

    // --- In-place rename -----------------------------------------------------------------

    private void SetTitleHovered(bool hovered)
    {
        _titleHovered = hovered;
        // The pencil stays visible while it holds focus of any kind, even after the pointer
        // leaves.
        _rename.Opacity = hovered || _rename.FocusState != FocusState.Unfocused ? 1 : 0;
    }

    private void BeginRename()
    {
        RenameRefusalDismissed?.Invoke(); // a settled outcome, once
        _renaming = true;
        // Seeds the field with the displayed title and selects it all, so typing replaces the name
        // while Enter alone keeps it.
        _renameField.Text = _projectName.Text;
        _renameField.Visibility = Visibility.Visible;
        _titleRow.Visibility = Visibility.Collapsed;
        _renameField.SelectAll();
        // The field is made visible before it is focused, because a collapsed element cannot take
        // focus.
        _renameField.Focus(FocusState.Programmatic);
    }

    private void OnRenameKey(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            // Marked handled so Enter and Escape are not also processed by elements further up the
            // tree.
            e.Handled = true;
            CommitRename();
        }
        else if (e.Key == VirtualKey.Escape)
        {
            e.Handled = true;
            CancelRename();
        }
    }

    private void CommitRename()
    {
        if (!_renaming) return;
        // Cleared before EndRename, because collapsing the focused field raises LostFocus, which
        // re-enters CommitRename and must return at the guard.
        _renaming = false;
        var proposed = _renameField.Text.Trim();
        EndRename();
        // Example: with the title "Atlas", typing "  Atlas " trims to "Atlas" and raises nothing,
        // and blank input raises nothing; the label itself changes only when a later Update
        // supplies the new name.
        if (proposed.Length > 0 && proposed != _projectName.Text)
            RenameRequested?.Invoke(proposed);
    }

    private void CancelRename()
    {
        _renaming = false; // Escape abandons the edit, so losing focus can commit nothing
        EndRename();
    }

    private void EndRename()
    {
        // Restores the title line; the pencil shows again only through hover or focus.
        _renameField.Visibility = Visibility.Collapsed;
        _titleRow.Visibility = Visibility.Visible;
    }
}
