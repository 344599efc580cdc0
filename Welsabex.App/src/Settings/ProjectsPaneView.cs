using Welsabex.App.Brief;
using Welsabex.App.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Settings;

/// <summary>
/// The <b>Projects</b> pane (<see cref="ProjectsPanelPresentation"/>): the list of shared projects by owner, this
/// PC's projects and Recently Deleted beside the selected one's detail, with its members, invite, agent reporting,
/// menu (transfer, move to a team, delete, leave…) and the form or confirmation an action opens.
/// </summary>
internal sealed class ProjectsPaneView
{
    private readonly StackPanel _root;
    private readonly StackPanel _list;
    private readonly StackPanel _detail;
    private readonly StackPanel _refusal;
    private readonly TextBox _invite;
    private (Guid WorkspaceId, int ResetKey)? _inviteFor;
    private ProjectsPanelPresentation? _shown;

    /// <summary>A row of the list was chosen.</summary>
    internal event Action<ProjectsPaneSelection>? RowSelected;

    /// <summary>Switch to this PC's project with that id.</summary>
    internal event Action<string>? SwitchRequested;

    /// <summary>A project's action was chosen from its menu or its main button (opens its form or confirmation).</summary>
    internal event Action<Guid, ProjectMenuActionKind>? ActionChosen;

    /// <summary>The open action was confirmed, with the member or team chosen for a transfer or a move.</summary>
    internal event Action<Guid, ProjectMenuActionKind, Guid?>? ActionConfirmed;

    /// <summary>The open action was cancelled.</summary>
    internal event Action? ActionCancelled;

    /// <summary>Invite the typed email to the project.</summary>
    internal event Action<Guid, string>? InviteRequested;

    /// <summary>Restore a deleted project.</summary>
    internal event Action<Guid>? RestoreRequested;

    /// <summary>Turn agent reporting on for the project, or read its state again after a failure.</summary>
    internal event Action<Guid>? ReportingTurnOnRequested;

    internal event Action<Guid>? ReportingRetryRequested;

    /// <summary>Open Settings on Connections.</summary>
    internal event Action? ManageConnectionsRequested;

    /// <summary>Open the new-project sheet.</summary>
    internal event Action? NewProjectRequested;

    internal event Action? RenameRefusalDismissed;

    /// <summary>Accept on one of the pending project invitations.</summary>
    internal event Action<Guid>? InvitationAccepted;

    internal ProjectsPaneView()
    {
        _list = new StackPanel { Spacing = 4, Width = 260 };
        AutomationProperties.SetName(_list, ProjectsListPresentation.ListAccessibleName);
        _detail = new StackPanel { Spacing = 12 };
        _refusal = new StackPanel { Spacing = 6, Visibility = Visibility.Collapsed };
        _invite = Chrome.Field(new TextBox());
        var columns = new Grid { ColumnSpacing = 20 };
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var detail = Chrome.ShellCard(_detail);
        detail.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(detail, 1);
        columns.Children.Add(_list);
        columns.Children.Add(detail);
        _root = new StackPanel
        {
            Spacing = 14,
            Children = { SettingsView.SectionHeader("Projects", ProjectsListPresentation.Intro), _refusal, columns },
        };
    }

    internal StackPanel Root => _root;

    internal void Update(ProjectsPanelPresentation projects)
    {
        ArgumentNullException.ThrowIfNull(projects);
        // Equal values draw nothing, so a typed invite keeps its caret across redraws.
        if (projects == _shown)
        {
            return;
        }

        _shown = projects;
        Refusal(projects.RenameRefusal);
        List(projects.List);
        (_invite.Parent as Panel)?.Children.Remove(_invite);
        _detail.Children.Clear();
        switch (projects.List.Detail)
        {
            case ProjectsDetail.Project { Value: var project }:
                Project(project);
                break;
            case ProjectsDetail.Local { Row: var row }:
                _detail.Children.Add(BriefFields.Line(row.Name, 17, "WelsabexInk", true));
                _detail.Children.Add(BriefFields.Line(row.Detail ?? ProjectsPaneRules.LocalGroupTitle(SettingsDevice.Pc), 13, "WelsabexInkSoft"));
                if (row.CanSwitch)
                {
                    _detail.Children.Add(BriefFields.Buttons(BriefFields.Accent("Switch to Project", true, () => SwitchRequested?.Invoke(row.Id))));
                }

                break;
            case ProjectsDetail.RecentlyDeleted { Value: var deleted }:
                Deleted(deleted);
                break;
            case ProjectsDetail.Invitations { Invites: var invites }:
                _detail.Children.Add(BriefFields.Line("Invitations", 17, "WelsabexInk", true));
                foreach (Welsabex.SharedApi.PendingProjectInvite invite in invites)
                {
                    _detail.Children.Add(BriefFields.Line(invite.InvitedEmail, 13, "WelsabexInkSoft"));
                    _detail.Children.Add(BriefFields.Buttons(BriefFields.Accent("Accept", true, () => InvitationAccepted?.Invoke(invite.Id))));
                }

                break;
            default:
                _detail.Children.Add(BriefFields.Line(ProjectsDetail.Empty.Title, 17, "WelsabexInk", true));
                _detail.Children.Add(BriefFields.Line(ProjectsDetail.Empty.Message, 13, "WelsabexInkSoft"));
                _detail.Children.Add(BriefFields.Buttons(BriefFields.Accent(ProjectsDetail.Empty.ButtonTitle, true, () => NewProjectRequested?.Invoke())));
                break;
        }
    }

    private void Refusal(FailurePresentation? refusal)
    {
        _refusal.Children.Clear();
        _refusal.Visibility = refusal is null ? Visibility.Collapsed : Visibility.Visible;
        if (refusal is not null)
        {
            _refusal.Children.Add(BriefFields.Line(refusal.Title, 13.5, "WelsabexCritical", true));
            _refusal.Children.Add(BriefFields.Message(refusal.Body));
            _refusal.Children.Add(BriefFields.Buttons(BriefFields.Quiet("Dismiss", true, () => RenameRefusalDismissed?.Invoke())));
        }
    }

    private void List(ProjectsListPresentation list)
    {
        _list.Children.Clear();
        if (list.Order.Contains(ProjectsPaneSelection.Invitations.Instance))
        {
            var invitations = new ProjectsListRow(ProjectsPaneSelection.Invitations.Instance, "Invitations", null, false, null, list.Selected == ProjectsPaneSelection.Invitations.Instance);
            _list.Children.Add(Row(invitations));
        }
        if (list.IsLoadingShared)
        {
            _list.Children.Add(BriefFields.Line("Loading shared projects…", 12.5, "WelsabexInkSoft"));
        }
        else if (list.Groups.Count == 0)
        {
            _list.Children.Add(BriefFields.Line(ProjectsListPresentation.EmptyListLine, 12.5, "WelsabexInkSoft"));
        }

        foreach (ProjectsListGroup group in list.Groups)
        {
            _list.Children.Add(GroupTitle(group.Title));
            foreach (ProjectsListRow row in group.Rows)
            {
                _list.Children.Add(Row(row));
            }
        }

        if (list.LocalRows.Count > 0)
        {
            _list.Children.Add(GroupTitle(list.LocalTitle));
            foreach (ProjectsListRow row in list.LocalRows)
            {
                _list.Children.Add(Row(row));
            }
        }

        if (list.RecentlyDeleted is { } deleted)
        {
            _list.Children.Add(GroupTitle(string.Empty));
            _list.Children.Add(Row(deleted));
        }
    }

    private static TextBlock GroupTitle(string title)
    {
        var heading = BriefFields.Line(title, 12, "WelsabexInkMeta", true);
        heading.Margin = new Thickness(8, 10, 0, 2);
        return heading;
    }

    private Button Row(ProjectsListRow row)
    {
        var text = new StackPanel { Spacing = 1, Children = { BriefFields.Line(row.Title, 13.5, "WelsabexInk", row.IsSelected) } };
        string? detail = string.Join(" · ", new[] { row.Subtitle, row.ReportsAgents ? "Agents report here" : null, row.Count?.ToString(System.Globalization.CultureInfo.CurrentCulture) }
            .Where(part => !string.IsNullOrEmpty(part)));
        if (detail.Length > 0)
        {
            text.Children.Add(BriefFields.Line(detail, 12, "WelsabexInkSoft"));
        }

        var button = new Button
        {
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 7, 10, 7),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
        };
        Chrome.MakeQuiet(button, row.IsSelected ? "WelsabexAccentWash" : null, "WelsabexQuiet");
        AutomationProperties.SetName(button, row.AccessibleName);
        button.Click += (_, _) => RowSelected?.Invoke(row.Selection);
        return button;
    }

    private void Project(ProjectDetailPresentation project)
    {
        Guid id = project.WorkspaceId;
        _detail.Children.Add(BriefFields.Line(project.Title, 17, "WelsabexInk", true));
        _detail.Children.Add(BriefFields.Line($"{project.OwnerLine} · {project.RoleTitle} · {project.TaskSetup}", 12.5, "WelsabexInkSoft"));
        if (project.Message is { } message)
        {
            _detail.Children.Add(BriefFields.Message(message.Text, message.Refused));
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (project.Primary is { } primary)
        {
            var main = BriefFields.Quiet(primary.Title, primary.IsEnabled, () => ActionChosen?.Invoke(id, primary.Kind), primary.IsDestructive ? "WelsabexCritical" : "WelsabexAccent");
            ToolTipService.SetToolTip(main, primary.DisabledReason);
            actions.Children.Add(main);
        }

        if (project.Menu.Count > 0)
        {
            var menu = new MenuFlyout();
            foreach (ProjectDetailMenuItem item in project.Menu)
            {
                if (item.StartsGroup)
                {
                    menu.Items.Add(new MenuFlyoutSeparator());
                }

                var entry = new MenuFlyoutItem { Text = item.DisabledReason is null ? item.Title : $"{item.Title} ({item.DisabledReason})", IsEnabled = item.IsEnabled };
                if (item.IsDestructive)
                {
                    entry.Foreground = Palette.Brush("WelsabexCritical");
                }

                entry.Click += (_, _) =>
                {
                    if (item.Kind is ProjectMenuActionKind.Switch && project.LocalProjectId is { } local)
                    {
                        SwitchRequested?.Invoke(local);
                    }
                    else
                    {
                        ActionChosen?.Invoke(id, item.Kind);
                    }
                };
                menu.Items.Add(entry);
            }

            var more = BriefFields.Quiet("More…", !project.IsWorking, () => { });
            more.Flyout = menu;
            AutomationProperties.SetName(more, $"More actions for {project.Title}");
            actions.Children.Add(more);
        }

        _detail.Children.Add(actions);
        if (project.Panel is { } panel)
        {
            _detail.Children.Add(Panel(panel));
        }

        if (project.IsWorking)
        {
            _detail.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16, HorizontalAlignment = HorizontalAlignment.Left });
        }

        _detail.Children.Add(BriefFields.Line("Members", 14, "WelsabexInk", true));
        foreach (MemberRowPresentation member in project.Members)
        {
            var line = BriefFields.Line($"{member.Name} · {member.Detail} · {member.Role}", 13);
            AutomationProperties.SetName(line, member.AccessibleName);
            _detail.Children.Add(line);
        }

        if (project.Invite is { } invite)
        {
            // A new reset key means the last invite went out: the box starts empty again.
            if (_inviteFor != (id, invite.ResetKey))
            {
                _inviteFor = (id, invite.ResetKey);
                _invite.Text = string.Empty;
            }

            _invite.PlaceholderText = invite.Placeholder;
            AutomationProperties.SetName(_invite, invite.Label);
            var send = BriefFields.Accent(invite.ButtonTitle, !project.IsWorking, () =>
            {
                if (ProjectDetailRules.CanSendInvite(_invite.Text, project.IsWorking))
                {
                    InviteRequested?.Invoke(id, WelsabexText.Trimmed(_invite.Text));
                }
            });
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(send, 1);
            row.Children.Add(_invite);
            row.Children.Add(send);
            _detail.Children.Add(BriefFields.Line(invite.Label, 13, "WelsabexInkMeta"));
            _detail.Children.Add(row);
        }

        if (project.Reporting is { } reporting)
        {
            _detail.Children.Add(Reporting(id, reporting));
        }
    }

    /// <summary>The open action's form or confirmation: the choice a transfer or move needs, Cancel and the confirm.</summary>
    private Border Panel(ProjectActionPanel panel)
    {
        var body = new StackPanel { Spacing = 10, Children = { BriefFields.Line(panel.Title, 14, "WelsabexInk", true) } };
        if (panel.Message.Length > 0)
        {
            body.Children.Add(BriefFields.Line(panel.Message, 13, "WelsabexInkSoft"));
        }

        ComboBox? choices = null;
        if (panel.Choices.Count > 0)
        {
            choices = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (ProjectActionChoice choice in panel.Choices)
            {
                choices.Items.Add(new ComboBoxItem { Content = choice.Name, Tag = choice.Id });
            }

            choices.SelectedIndex = 0;
            AutomationProperties.SetName(choices, panel.Kind is ProjectMenuActionKind.Transfer ? "New owner" : "Team");
            body.Children.Add(choices);
        }

        var cancel = BriefFields.Quiet(ProjectActionPanel.CancelTitle, true, () => ActionCancelled?.Invoke());
        var confirm = BriefFields.Quiet(panel.ConfirmTitle, panel.CanConfirm,
            () => ActionConfirmed?.Invoke(panel.WorkspaceId, panel.Kind, (choices?.SelectedItem as ComboBoxItem)?.Tag as Guid?),
            panel.IsDestructive ? "WelsabexCritical" : "WelsabexAccent");
        Chrome.MakeQuiet(confirm, panel.IsDestructive ? "WelsabexCriticalWash" : "WelsabexAccentWash", panel.IsDestructive ? "WelsabexCriticalWash" : "WelsabexAccentWash");
        body.Children.Add(BriefFields.Buttons(cancel, confirm));
        return new Border
        {
            Child = body,
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexInsetRadius")),
            Background = Palette.Brush("WelsabexInset"),
        };
    }

    private StackPanel Reporting(Guid workspaceId, ReportingGroupPresentation reporting)
    {
        var group = new StackPanel { Spacing = 6, Children = { BriefFields.Line(ReportingGroupPresentation.Heading, 14, "WelsabexInk", true) } };
        AutomationProperties.SetName(group, reporting.AccessibleName);
        group.Children.Add(reporting.Control switch
        {
            AgentReportingControl.Checking => BriefFields.Line("Checking…", 13, "WelsabexInkSoft"),
            AgentReportingControl.On on => BriefFields.Line(on.Title, 13),
            AgentReportingControl.Off off => BriefFields.Line(off.Title, 13),
            AgentReportingControl.TurnOn turnOn => Named(BriefFields.Accent(turnOn.Title ?? "Turn On", turnOn.IsEnabled, () => ReportingTurnOnRequested?.Invoke(workspaceId)), turnOn.AccessibleName),
            AgentReportingControl.Retry retry => Named(BriefFields.Quiet(retry.Title, true, () => ReportingRetryRequested?.Invoke(workspaceId), "WelsabexAccent"), retry.AccessibleName),
            _ => new TextBlock(),
        });
        foreach (string? line in new[] { reporting.Detail, reporting.Footnote })
        {
            if (line is not null)
            {
                group.Children.Add(BriefFields.Line(line, 12.5, "WelsabexInkSoft"));
            }
        }

        if (reporting.TurnOnError is { } error)
        {
            group.Children.Add(BriefFields.Message(error));
        }

        if (reporting.ShowsManageInConnections)
        {
            var manage = BriefFields.Quiet(ReportingGroupPresentation.ManageTitle, true, () => ManageConnectionsRequested?.Invoke(), "WelsabexAccent");
            AutomationProperties.SetName(manage, reporting.ManageAccessibleName);
            group.Children.Add(manage);
        }

        return group;
    }

    private void Deleted(RecentlyDeletedPresentation deleted)
    {
        _detail.Children.Add(BriefFields.Line(RecentlyDeletedPresentation.Title, 17, "WelsabexInk", true));
        _detail.Children.Add(BriefFields.Line(RecentlyDeletedPresentation.Subtitle, 13, "WelsabexInkSoft"));
        _detail.Children.Add(BriefFields.Line(RecentlyDeletedPresentation.SharedHeading, 14, "WelsabexInk", true));
        foreach (DeletedProjectRow row in deleted.Rows)
        {
            var line = new StackPanel { Spacing = 4, Children = { BriefFields.Line(row.Name, 13.5, "WelsabexInk", true), BriefFields.Line(row.Countdown, 12.5, "WelsabexInkSoft") } };
            line.Children.Add(row.Restore switch
            {
                RecentlyDeletedRestore.Note note => BriefFields.Line(note.Line, 12.5, "WelsabexInkMeta"),
                _ => BriefFields.Buttons(BriefFields.Accent(DeletedProjectRow.RestoreTitle, row.CanRestore, () => RestoreRequested?.Invoke(row.WorkspaceId))),
            });
            if (row.Message is { } message)
            {
                line.Children.Add(BriefFields.Message(message.Text, message.Refused));
            }

            _detail.Children.Add(line);
        }

        _detail.Children.Add(BriefFields.Line(RecentlyDeletedPresentation.LocalHeading, 14, "WelsabexInk", true));
        _detail.Children.Add(BriefFields.Line(RecentlyDeletedPresentation.LocalUnavailable, 12.5, "WelsabexInkSoft"));
    }

    private static T Named<T>(T element, string name)
        where T : UIElement
    {
        AutomationProperties.SetName(element, name);
        return element;
    }
}
