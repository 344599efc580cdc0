/*
 * Builds the Settings page once and redraws it from each presentation. The tab strip sits in a
 * fixed top row, and a scrolling, width-capped host below holds whichever pane the chosen tab
 * names. Update redraws the strip and only the chosen pane's view, then swaps that pane into the
 * host. It scrolls back to the top when the presentation's visit value changes. Tabs without a
 * pane share one placeholder.
 */
using Welsabex.App.Brief;
using Welsabex.App.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Settings;

/// <summary>
/// The Settings page: the tabs across the top and the chosen tab's pane below them. The Connections pane and the
/// Sprints group (under Projects) talk to the presenter themselves; every other pane's events are raised for the
/// window to join.
/// </summary>
internal sealed partial class SettingsView
{
    private readonly Grid _root;
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _unavailable;
    private readonly TextBlock _unavailableTitle;
    private readonly TextBlock _unavailableLine;
    private int? _visit;

    internal SettingsView(ShellPresenter presenter)
    {
        ArgumentNullException.ThrowIfNull(presenter);
        Tabs = new SettingsTabsView();
        Profile = new ProfilePaneView();
        General = new GeneralPaneView();
        Connections = new ConnectionsPaneView();
        // Connections gets the presenter at construction, as Sprints does below; the other panes
        // take none.
        ConnectionsPaneView.Wire(Connections, presenter);
        Projects = new ProjectsPaneView();
        Teams = new TeamsPaneView();
        Plan = new PlanPaneView();
        Sync = new SyncPaneView();
        Sprints = new SprintsGroupView(presenter);
        // The Sprints group lives inside the Projects pane's root, so it shows only on the
        // Projects tab, and Update must redraw both there.
        Projects.Root.Children.Add(Sprints.Root);
        _unavailableTitle = BriefFields.Line(string.Empty, 14, "WelsabexInk", true);
        _unavailableLine = BriefFields.Line(string.Empty, 13, "WelsabexInkSoft");
        // One placeholder serves every tab without a pane: a title and a card holding one line.
        // Update rewrites both texts each time it is shown.
        _unavailable = new StackPanel { Spacing = 14, Children = { _unavailableTitle, Chrome.ShellCard(_unavailableLine) } };

        // The Border is the single host for panes, and Update casts Content back to it, so Content
        // must stay a Border. It is capped at 900 wide and left-aligned, with 16 of padding on the
        // right and 24 below.
        _scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border { MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(0, 0, 16, 24) },
        };
        Grid.SetRow(_scroll, 1);
        // Row 0 sizes to the tab strip and row 1 takes the rest, so only the pane area scrolls and
        // the tabs stay put.
        _root = new Grid { RowSpacing = 18, Padding = new Thickness(24) };
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.Children.Add(Tabs.Root);
        _root.Children.Add(_scroll);
    }

    internal FrameworkElement Root => _root;

    /// <summary>The tabs; <see cref="SettingsTabsView.TabChosen"/> is the person's choice of pane.</summary>
    internal SettingsTabsView Tabs { get; }

    internal ProfilePaneView Profile { get; }

    internal GeneralPaneView General { get; }

    internal ConnectionsPaneView Connections { get; }

    internal ProjectsPaneView Projects { get; }

    internal TeamsPaneView Teams { get; }

    internal PlanPaneView Plan { get; }

    internal SyncPaneView Sync { get; }

    internal SprintsGroupView Sprints { get; }

    /// <summary>Draws the chosen tab's pane; a new visit to Settings starts at the top.</summary>
    internal void Update(SettingsPresentation settings, AppUpdateState updates)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(updates);
        Tabs.Update(settings.Tab);
        FrameworkElement pane;
        switch (settings.Tab)
        {
            case SettingsTab.Profile:
                Profile.Update(settings.Account);
                pane = Profile.Root;
                break;
            case SettingsTab.General:
                General.Update(settings.CelebrateDoneClear, updates);
                pane = General.Root;
                break;
            case SettingsTab.Connections:
                Connections.Update(settings.Connections);
                pane = Connections.Root;
                break;
            case SettingsTab.Projects:
                Projects.Update(settings.Projects);
                Sprints.Update(settings.Sprints);
                pane = Projects.Root;
                break;
            case SettingsTab.Teams:
                Teams.Update(settings.Teams);
                pane = Teams.Root;
                break;
            case SettingsTab.Plan:
                Plan.Update(settings.Plan);
                pane = Plan.Root;
                break;
            case SettingsTab.Sync:
                Sync.Update(settings.Sync);
                pane = Sync.Root;
                break;
            default:
                // A tab that is not built on Windows says so in its place.
                _unavailableTitle.Text = SettingsTabs.Title(settings.Tab);
                // A tab with no unavailable text gets an empty line rather than null.
                _unavailableLine.Text = SettingsTabs.Unavailable(settings.Tab) ?? string.Empty;
                pane = _unavailable;
                break;
        }

        var host = (Border)_scroll.Content;
        // The child is set only when the pane changes, so redrawing the same tab leaves the host's
        // tree as it is.
        if (!ReferenceEquals(host.Child, pane))
        {
            host.Child = pane;
        }

        // _visit starts null, so the first Update with a numeric visit always resets the scroll.
        // After that only a new visit value does, and redraws within one visit keep the scroll
        // position.
        if (_visit != settings.Visit)
        {
            _visit = settings.Visit;
            // Null horizontal offset and zoom leave those as they are; only the vertical offset
            // goes to 0, with no animation.
            _scroll.ChangeView(null, 0, null, disableAnimation: true);
        }
    }
}
