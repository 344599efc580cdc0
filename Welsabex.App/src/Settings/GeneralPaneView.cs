using System.Reflection;
using Welsabex.App.Brief;
using Welsabex.App.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Settings;

/// <summary>
/// The <b>General</b> pane (<see cref="GeneralPane"/>'s copy): the Done-clear celebration, the data export that
/// Windows does not have yet, and the version with the update line and its one button, from
/// <see cref="AppUpdateState"/>.
/// </summary>
internal sealed class GeneralPaneView
{
    private readonly StackPanel _root;
    private readonly ToggleSwitch _celebrate;
    private readonly TextBlock _updateLine;
    private readonly Button _updateAction;
    private readonly Button _details;
    private readonly TextBlock _detailText;
    private AppUpdateAction? _offered;
    private bool _updating;

    /// <summary>The celebration toggle was switched.</summary>
    internal event Action<bool>? CelebrateDoneClearToggled;

    /// <summary>Check for updates, or restart to apply the one downloaded.</summary>
    internal event Action<AppUpdateAction>? UpdateActionRequested;

    internal GeneralPaneView()
    {
        _celebrate = new ToggleSwitch { Header = GeneralPane.CelebrateTitle, OnContent = string.Empty, OffContent = string.Empty };
        AutomationProperties.SetName(_celebrate, GeneralPane.CelebrateTitle);
        _celebrate.Toggled += (_, _) => { if (!_updating) CelebrateDoneClearToggled?.Invoke(_celebrate.IsOn); };

        _updateLine = BriefFields.Line(string.Empty, 13, "WelsabexInkSoft");
        AutomationProperties.SetLiveSetting(_updateLine, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        _updateAction = BriefFields.Accent(string.Empty, true, () =>
        {
            if (_offered is { } action)
            {
                UpdateActionRequested?.Invoke(action);
            }
        });
        _detailText = BriefFields.Line(string.Empty, 12.5, "WelsabexInkSoft");
        _details = BriefFields.Quiet(GeneralPane.UpdateDetailsTitle, true, () => { });
        var detail = new ScrollViewer { MaxWidth = 420, MaxHeight = 300, Content = _detailText };
        AutomationProperties.SetName(detail, GeneralPane.UpdateDetailsName);
        _details.Flyout = new Flyout { Content = detail };

        string informational = typeof(GeneralPaneView).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? string.Empty;
        _root = new StackPanel
        {
            Spacing = 14,
            Children =
            {
                SettingsView.SectionHeader("General", "How the board behaves on this PC, and which version you run."),
                Section(GeneralPane.BoardTitle, _celebrate, BriefFields.Line(GeneralPane.CelebrateFootnote, 12.5, "WelsabexInkSoft")),
                Section(GeneralPane.DataTitle, BriefFields.Line(GeneralPane.ExportUnavailable, 13, "WelsabexInkSoft")),
                Section(
                    GeneralPane.UpdatesTitle,
                    BriefFields.Line($"{GeneralPane.VersionTitle} {BuildVersionText.For(informational)}", 13.5),
                    _updateLine,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _updateAction, _details } }),
            },
        };
    }

    internal StackPanel Root => _root;

    internal void Update(bool celebrateDoneClear, AppUpdateState updates)
    {
        ArgumentNullException.ThrowIfNull(updates);
        _updating = true;
        try
        {
            _celebrate.IsOn = celebrateDoneClear;
        }
        finally
        {
            _updating = false;
        }

        _updateLine.Text = UpdateLine(updates);
        _offered = updates.Action;
        _updateAction.Content = updates.Action is AppUpdateAction.Restart ? "Restart to Update" : "Check for Updates";
        _updateAction.Visibility = updates.Unavailable is null ? Visibility.Visible : Visibility.Collapsed;
        _updateAction.IsEnabled = updates.Action is not null;
        _details.Visibility = updates.Failure is null ? Visibility.Collapsed : Visibility.Visible;
        _detailText.Text = updates.Failure?.Detail ?? string.Empty;
    }

    private static string UpdateLine(AppUpdateState updates) => updates switch
    {
        { Unavailable: AppUpdateUnavailable.DevelopmentBuild } => "Development builds don't update themselves.",
        { Unavailable: AppUpdateUnavailable.NoFeed } => "This copy has no place to get updates from.",
        { Unavailable: AppUpdateUnavailable.NotInstalled } => "Updates come to the installed app only.",
        { Stage: AppUpdateStage.Check } => "Checking for updates…",
        { Stage: AppUpdateStage.Download } => $"Downloading the update… {updates.Progress}%",
        { Stage: AppUpdateStage.Apply } => "Welsabex restarts to finish the update.",
        { Failure.Stage: AppUpdateStage.Check } => "The check for updates failed.",
        { Failure.Stage: AppUpdateStage.Download } => "The update could not be downloaded.",
        { Failure.Stage: AppUpdateStage.Apply } => "The update could not be applied.",
        { Ready: { } ready } => $"Version {ready} is ready. Restart Welsabex to update.",
        { UpToDate: true } => "Welsabex is up to date.",
        _ => string.Empty,
    };

    private static Border Section(string title, params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = 8 };
        var heading = BriefFields.Line(title, 14, "WelsabexInk", true);
        AutomationProperties.SetHeadingLevel(heading, Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level3);
        panel.Children.Add(heading);
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return Chrome.ShellCard(panel);
    }
}
