/*
 * Builds and refreshes the Teams settings pane: a header with a New Team button above a body
 * holding an optional create form, an optional status line and one card per team. Each card lists
 * the team's members, owner controls, the company link, pending invitations and either a Leave
 * button or a leave confirmation. Every control raises an event for the host and changes no team
 * data itself; the host answers with a fresh presentation passed to Update. Update compares the
 * old and new presentations with drafts blanked, then either patches text and enabled flags in
 * place or rebuilds the body. The create name box and the per-team invite boxes are long-lived
 * objects that are moved into each rebuilt layout.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Windows.UI;
using Welsabex.App.Collaboration;
using Welsabex.App.Shell;
using Welsabex.App.Shell.Settings;
using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;
using Welsabex.SharedApi.Intents;

namespace Welsabex.App.Settings;

/// <summary>
/// The rows of the Teams pane: one card per team.
/// </summary>
/// <remarks>
/// Teams carry their own state — create form, per-card invite draft, pending invitations, leave
/// confirmation, company link — which the host must not clobber when it re-publishes. The host
/// replaces <see cref="TeamsPanelPresentation"/> wholesale on every publish; <see cref="Update"/>
/// keeps the widget objects (and therefore focus, the caret, and the in-flight create form) when the
/// rows' <i>structure</i> is unchanged and puts only the varying text and flags into them.
///
/// <para>
/// Structure means everything the body lays out except the invite and create drafts and the
/// enabled-states of the Invite and Create buttons. Those update in place; any other change
/// rebuilds the body.
/// </para>
///
/// <para>
/// When the structure does change the body rebuilds in one frame and a focused text box keeps its
/// focus and caret across it. The per-team invite boxes outlive their row and are dropped once their
/// team is no longer listed; the create form's box is detached before any rebuild and restored after,
/// with focus and <c>SelectionStart</c> intact.
/// </para>
/// </remarks>
internal sealed class TeamsPaneView
{
    /// <summary>
    /// Fixed outer container: the header row followed by the body. Only the body is cleared on
    /// rebuild, so the header and New Team button persist.
    /// </summary>
    private readonly StackPanel root;
    private readonly StackPanel body;
    private readonly Button newTeam;
    private readonly TextBox createName;
    /// <summary>
    /// Invite email boxes keyed by team id, created once per team and reused across rebuilds so
    /// typed text, focus and caret survive. Entries are pruned in Rebuild when their team is no
    /// longer listed.
    /// </summary>
    private readonly Dictionary<Guid, TextBox> inviteBoxes = [];
    /// <summary>
    /// Invite buttons from the latest build, keyed by team id, so ApplyInPlace can flip their
    /// enabled state. Cleared and refilled on every rebuild because the buttons themselves are
    /// recreated.
    /// </summary>
    private readonly Dictionary<Guid, Button> inviteButtons = [];
    /// <summary>
    /// The Create button of the current create form, or null when the last build had no form;
    /// ApplyInPlace updates it only when it exists.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Button? createButton;
    /// <summary>
    /// The presentation last painted; null until the first Update, which forces a full rebuild.
    /// </summary>
    private TeamsPanelPresentation? shown;
    /// <summary>
    /// True while Update writes into text boxes, so their TextChanged handlers do not echo the
    /// programmatic text back to the host as a user edit.
    /// </summary>
    private bool updating;

    internal TeamsPaneView()
    {
        newTeam = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new FontIcon { Glyph = "\uE710", FontFamily = new FontFamily("Segoe Fluent Icons"), FontSize = 12 },
                    new TextBlock { Text = "New Team", FontSize = 13.5, FontWeight = FontWeights.Medium }
                }
            },
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top
        };
        Chrome.Paint(newTeam, "WelsabexAccent", "WelsabexAccentWash", "WelsabexAccentWash", "WelsabexQuiet");
        // The button only raises the event; opening the create form happens when the host
        // publishes a presentation that includes one.
        newTeam.Click += (_, _) => NewTeamRequested?.Invoke();
        AutomationProperties.SetName(newTeam, "New Team");

        createName = QuietPlaceholder(Chrome.Field(new TextBox { PlaceholderText = "Acme design" }));
        AutomationProperties.SetName(createName, "Team name");
        // This box is built once and reused in every create form, so this handler is attached once
        // for the life of the view.
        createName.TextChanged += (_, _) => { if (!updating) CreateNameEdited?.Invoke(createName.Text); };
        createName.KeyDown += (_, args) =>
        {
            if (args.Key == VirtualKey.Enter)
            {
                // Marking Enter handled keeps the TextBox from processing the key further before
                // the host is asked to create.
                args.Handled = true;
                CreateRequested?.Invoke();
            }
            else if (args.Key == VirtualKey.Escape)
            {
                args.Handled = true;
                CreateCancelled?.Invoke();
            }
        };

        // Two columns: the section copy stretches and the New Team button takes only its natural
        // width on the right.
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var copy = SettingsView.SectionHeader("Teams",
            "A team owns projects and carries the plan. People you add reach every project it owns.");
        Grid.SetColumn(copy, 0);
        Grid.SetColumn(newTeam, 1);
        header.Children.Add(copy);
        header.Children.Add(newTeam);

        body = new StackPanel { Spacing = 14 };
        AutomationProperties.SetName(body, "Teams");
        root = new StackPanel { Spacing = 8, Children = { header, body } };
    }

    internal FrameworkElement Root => root;

    /// <summary>New Team was clicked.</summary>
    internal event Action? NewTeamRequested;
    /// <summary>The name changed.</summary>
    internal event Action<string>? CreateNameEdited;
    /// <summary>Create, or Enter in the name box.</summary>
    internal event Action? CreateRequested;
    /// <summary>Cancel, or Escape.</summary>
    internal event Action? CreateCancelled;
    /// <summary>A card's email box changed.</summary>
    internal event Action<Guid, string>? InviteEdited;
    /// <summary>Invite, or Enter in that team's email box.</summary>
    internal event Action<Guid>? InviteRequested;
    /// <summary>A promote or demote button. The host writes; the next publish is truth.</summary>
    internal event Action<Guid, Guid, TeamRole>? RoleChangeRequested;
    /// <summary>A segment of the who-can-create-projects control was chosen.</summary>
    internal event Action<Guid, TeamCreationPolicy>? PolicyRequested;
    /// <summary>Link to Company…</summary>
    internal event Action<Guid>? LinkRequested;
    /// <summary>Unlink.</summary>
    internal event Action<Guid>? UnlinkRequested;
    /// <summary>Leave team — begins the two-step confirmation.</summary>
    internal event Action<Guid>? LeaveAsked;
    /// <summary>Cancel on the confirmation.</summary>
    internal event Action? LeaveCancelled;
    /// <summary>Leave team, for real.</summary>
    internal event Action<Guid>? LeaveConfirmed;

    /// <summary>
    /// Paints <paramref name="teams"/>. Unchanged structure is the common case — Collie re-publishes
    /// after every store change, which includes a keystroke echoed back — and it must not move the
    /// caret or close a keystroke the user is mid-way through composing.
    /// </summary>
    internal void Update(TeamsPanelPresentation teams)
    {
        // An equal presentation (record equality) returns before any widget is touched, so
        // repeated publishes of the same state cost nothing.
        ArgumentNullException.ThrowIfNull(teams);
        if (teams == shown) return;

        // Set before any widget is written; the finally block clears it even if a rebuild throws,
        // otherwise later user typing would be silently dropped.
        updating = true;
        try
        {
            newTeam.Visibility = teams.ShowsNewTeam ? Visibility.Visible : Visibility.Collapsed;
            newTeam.IsEnabled = teams.CanStartCreate;
            // For example, typing "a" into a team's invite box yields a presentation that differs
            // only in that card's InviteDraft and perhaps CanInvite; both blank out in Structure,
            // so the structures match and only the in-place path runs.
            if (shown is not null && Structure(shown) == Structure(teams)) ApplyInPlace(teams);
            else Rebuild(teams);
            // Recorded only after the widgets reflect the new presentation, so the next call
            // compares against what is actually shown.
            shown = teams;
        }
        finally
        {
            updating = false;
        }
    }

    /// <summary>
    /// What the body lays out, with the invite and create drafts and the Invite and Create
    /// enabled-states blanked. Two presentations with the same structure lay out identically; what
    /// differs is applied in place to the existing widgets.
    /// </summary>
    private static TeamsPanelPresentation Structure(TeamsPanelPresentation teams) => teams with
    {
        Cards = (IReadOnlyList<TeamCardPresentation>)new Seq<TeamCardPresentation>(teams.Cards.Select(card =>
            card with
            {
                InviteDraft = string.Empty,
                CanInvite = false
            }).ToList()),
        Create = teams.Create is null ? null : teams.Create with { Name = string.Empty, CanSubmit = false }
    };

    /// <summary>
    /// Touches only the widgets kept in inviteBoxes, inviteButtons, createName and createButton;
    /// everything else on screen stays as the last Rebuild made it, which is correct because the
    /// structures were equal.
    /// </summary>
    private void ApplyInPlace(TeamsPanelPresentation teams)
    {
        foreach (var card in teams.Cards)
        {
            // Text is written only when it differs, because assigning a TextBox's Text resets its
            // caret; a draft that the user's own keystroke produced already matches and is left
            // alone.
            if (inviteBoxes.TryGetValue(card.TeamId, out var box) && box.Text != card.InviteDraft)
                box.Text = card.InviteDraft;
            if (inviteButtons.TryGetValue(card.TeamId, out var button))
                button.IsEnabled = card.CanInvite;
        }
        // When the presentation has no create form the name box is left untouched; it is not in
        // the layout at that point.
        if (teams.Create is { } create)
        {
            if (createName.Text != create.Name) createName.Text = create.Name;
            if (createButton is not null) createButton.IsEnabled = create.CanSubmit;
        }
    }

    private void Rebuild(TeamsPanelPresentation teams)
    {
        // Without a XamlRoot the view is not in a visual tree yet, so nothing can hold focus and
        // no focus is restored.
        var focused = root.XamlRoot is { } xamlRoot
            ? FocusManager.GetFocusedElement(xamlRoot) as TextBox
            : null;
        // Only reusable boxes are worth tracking: any other focused element is discarded by the
        // rebuild, so focus restoration is not attempted for it.
        var kept = focused is not null && (focused == createName || inviteBoxes.ContainsValue(focused))
            ? focused
            : null;

        // A XAML element can have only one parent, so the reused boxes must be removed from their
        // old containers before being added to new ones; clearing the body alone would leave them
        // attached to the old rows.
        Detach(createName);
        foreach (var box in inviteBoxes.Values) Detach(box);
        inviteButtons.Clear();
        createButton = null;

        // From here on the body is laid out in a fixed order: create form, status line, then the
        // team cards in presentation order.
        body.Children.Clear();

        if (teams.Create is { } create) body.Children.Add(CreateForm(create));
        if (teams.BodyLine is { } line)
            body.Children.Add(Chrome.ShellCard(new TextBlock
            {
                Text = line,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Palette.Brush("WelsabexInkSoft")
            }, 20));

        // A box is kept while its team is listed.
        var live = teams.Cards.Select(card => card.TeamId).ToHashSet();
        // The keys are copied with ToList before removal because a Dictionary cannot be modified
        // while it is being enumerated.
        foreach (var id in inviteBoxes.Keys.Where(id => !live.Contains(id)).ToList()) inviteBoxes.Remove(id);
        foreach (var card in teams.Cards) body.Children.Add(Card(card));

        // A kept box that was not placed again, such as the name box after the create form closed,
        // has no parent after Detach and is not refocused.
        if (kept is not null && kept.Parent is not null)
        {
            // The caret position is read before refocusing. For example, a caret at 7 in a box
            // whose text is now four characters is clamped to 4, since SelectionStart cannot
            // exceed the text length.
            var selection = kept.SelectionStart;
            kept.Focus(FocusState.Programmatic);
            kept.SelectionStart = Math.Min(selection, kept.Text.Length);
        }
    }

    /// <summary>
    /// Only panel parents are handled; the reused boxes always sit directly in a StackPanel or
    /// Grid, and both are panels.
    /// </summary>
    private static void Detach(FrameworkElement element)
    {
        if (element.Parent is Microsoft.UI.Xaml.Controls.Panel panel) panel.Children.Remove(element);
    }

    /// <summary>
    /// Reuses the single createName box rather than creating one, so the form can be rebuilt around
    /// a box the user is typing in; createButton is replaced with a fresh button each time.
    /// </summary>
    private Border CreateForm(TeamCreatePresentation create)
    {
        // Syncs the draft before the box is shown. Rebuild's updating flag keeps this write from
        // raising CreateNameEdited.
        if (createName.Text != create.Name) createName.Text = create.Name;

        var stack = new StackPanel { Spacing = 12, Children =
        {
            new TextBlock
            {
                Text = "New Team",
                FontSize = 17.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Palette.Brush("WelsabexInk")
            },
            new TextBlock
            {
                Text = "You will be its first owner. You can invite people and move projects into it afterwards.",
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Palette.Brush("WelsabexInkSoft")
            },
            createName
        }};
        // Errors use a polite live region so screen readers announce them when they appear,
        // without interrupting.
        if (create.Error is { } error) stack.Children.Add(Sentence(error, "WelsabexCritical", 13, announce: true));

        var cancel = QuietButton("Cancel", "WelsabexInkSoft");
        cancel.Click += (_, _) => CreateCancelled?.Invoke();
        createButton = Chrome.PrimaryButton();
        createButton.Content = "Create";
        createButton.HorizontalAlignment = HorizontalAlignment.Right;
        createButton.IsEnabled = create.CanSubmit;
        // Both this button and Enter in the name box raise the same CreateRequested event.
        createButton.Click += (_, _) => CreateRequested?.Invoke();
        stack.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, createButton } });

        var panel = Chrome.ShellCard(stack, 20);
        AutomationProperties.SetName(panel, "New Team");
        return panel;
    }

    /// <summary>
    /// Stacks a card's sections top to bottom: title with plan pill and summary, members,
    /// owner-only invite and policy rows, non-owner notice, company link, pending invitations, the
    /// leave area and an optional message.
    /// </summary>
    private Border Card(TeamCardPresentation card)
    {
        var stack = new StackPanel { Spacing = 12 };

        var name = new StackPanel { Spacing = 4 };
        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            Children = { new TextBlock { Text = card.Name, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Palette.Brush("WelsabexInk"), VerticalAlignment = VerticalAlignment.Center }, Pill(card.PlanChip, card.IsPaid) } };
        name.Children.Add(title);
        name.Children.Add(Sentence(card.SummaryLine, "WelsabexInkMeta"));
        stack.Children.Add(name);

        var members = new StackPanel { Spacing = 6 };
        AutomationProperties.SetName(members, "Members");
        foreach (var member in card.Members) members.Children.Add(MemberRow(card, member));
        stack.Children.Add(members);

        // The invite and policy rows appear only for owners. Their absence for a card also means
        // no invite box or button is registered for that team in this build.
        if (card.ShowsOwnerControls)
        {
            stack.Children.Add(InviteRow(card));
            stack.Children.Add(PolicyRow(card));
        }
        if (card.NonOwnerNotice is { } notice) stack.Children.Add(Sentence(notice, "WelsabexInkMeta"));
        if (CompanyLink(card) is { } link) stack.Children.Add(link);

        if (card.PendingInvites.Count > 0)
        {
            var invited = new StackPanel { Spacing = 4 };
            invited.Children.Add(Sentence("Invited", "WelsabexInkMeta"));
            foreach (var entry in card.PendingInvites) invited.Children.Add(Sentence(entry, "WelsabexInkSoft", 13.5));
            AutomationProperties.SetName(invited, "Invited");
            stack.Children.Add(invited);
        }

        // A card shows either the Leave button or the confirmation box, never both; the host
        // chooses by setting LeaveConfirmation.
        stack.Children.Add(card.LeaveConfirmation is { } confirmation
            ? LeaveConfirmation(card, confirmation)
            : LeaveControl(card));

        if (card.Message is { } message)
            stack.Children.Add(Sentence(message.Text, message.IsError ? "WelsabexCritical" : "WelsabexAccent",
                13, announce: true));

        var result = Chrome.ShellCard(stack, 22);
        // The card's accessible name joins the team name and summary line, so navigating by
        // landmark reads both.
        AutomationProperties.SetName(result, card.Name + ", " + card.SummaryLine);
        return result;
    }

    private Grid MemberRow(TeamCardPresentation card, TeamMemberRowPresentation member)
    {
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var who = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            Children =
            {
                new TextBlock { Text = member.Label, FontSize = 14, Foreground = Palette.Brush("WelsabexInk"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis },
                Pill(member.RoleLabel, member.IsOwner)
            } };
        AutomationProperties.SetName(who, member.Label + ", " + member.RoleLabel);
        Grid.SetColumn(who, 0);
        row.Children.Add(who);

        // The member control has three shapes: the first produces no button, the second a role
        // change whose label, help, enabled state and target role come from the presentation, and
        // the third a fixed disabled "Only owner" button.
        var control = member.Control.Match<Microsoft.UI.Xaml.Controls.Button?>(
            _ => null,
            change =>
            {
                var button = RoleButton(member, change.Label, change.Help, change.IsEnabled);
                // The team id is copied into a local so the click handler captures a plain Guid
                // rather than the card record.
                var teamId = card.TeamId;
                button.Click += (_, _) => RoleChangeRequested?.Invoke(teamId, member.UserId, change.To);
                return button;
            },
            _ => RoleButton(member, "Only owner", "You are this team's only owner. Promote someone else before leaving.", enabled: false));
        // With no control the row has only its first column filled, and the Auto column collapses
        // to zero width.
        if (control is not null)
        {
            Grid.SetColumn(control, 1);
            row.Children.Add(control);
        }
        return row;
    }

    private static Microsoft.UI.Xaml.Controls.Button RoleButton(TeamMemberRowPresentation member, string label,
        string? help, bool enabled)
    {
        var button = QuietButton(label, "WelsabexAccent");
        button.IsEnabled = enabled;
        button.HorizontalAlignment = HorizontalAlignment.Right;
        // Help text goes both to the tooltip for pointer users and to the automation help text for
        // screen readers.
        if (help is not null)
        {
            ToolTipService.SetToolTip(button, help);
            AutomationProperties.SetHelpText(button, help);
        }
        // The accessible name adds the member's label, so identical buttons on different rows are
        // told apart.
        AutomationProperties.SetName(button, label + ", " + member.Label);
        return button;
    }

    /// <summary>
    /// The box comes from inviteBoxes when one exists for the team and is created only on the
    /// team's first appearance. Its handlers capture the team id and box, which stay valid for as
    /// long as the box is reused.
    /// </summary>
    private StackPanel InviteRow(TeamCardPresentation card)
    {
        if (!inviteBoxes.TryGetValue(card.TeamId, out var box))
        {
            var teamId = card.TeamId;
            box = QuietPlaceholder(Chrome.Field(new TextBox { PlaceholderText = "name@company.com" }));
            // The email input scope asks touch keyboards for an email-friendly layout.
            box.InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.EmailSmtpAddress) } };
            AutomationProperties.SetName(box, "Invite by email");
            box.TextChanged += (_, _) => { if (!updating) InviteEdited?.Invoke(teamId, box.Text); };
            box.KeyDown += (_, args) =>
            {
                if (args.Key == VirtualKey.Enter)
                {
                    args.Handled = true;
                    InviteRequested?.Invoke(teamId);
                }
            };
            inviteBoxes[teamId] = box;
        }
        // On a reused box the draft is written only when it differs, keeping the caret where the
        // user left it.
        if (box.Text != card.InviteDraft) box.Text = card.InviteDraft;

        var invite = QuietButton("Invite", "WelsabexAccent");
        invite.IsEnabled = card.CanInvite;
        invite.VerticalAlignment = VerticalAlignment.Center;
        invite.Click += (_, _) => InviteRequested?.Invoke(card.TeamId);
        // The button is recreated on every rebuild and registered here so ApplyInPlace can enable
        // or disable it without a rebuild.
        inviteButtons[card.TeamId] = invite;

        var line = new Grid { ColumnSpacing = 12 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(box, 0);
        Grid.SetColumn(invite, 1);
        line.Children.Add(box);
        line.Children.Add(invite);

        return new StackPanel { Spacing = 6, Children = { Sentence("Invite by email", "WelsabexInkMeta"), line } };
    }

    /// <summary>
    /// Who can create projects — one segment per choice, the current one selected.
    /// </summary>
    private StackPanel PolicyRow(TeamCardPresentation card)
    {
        var policyRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Padding = new Thickness(3), CornerRadius = new CornerRadius(14),
            Background = Palette.Brush("WelsabexQuiet") };
        foreach (var (policy, label) in TeamsCopy.PolicyChoices)
        {
            // The current segment is marked by weight, colour and background, and by ", selected"
            // in its accessible name, since colour alone would not reach screen readers.
            var selected = policy == card.Policy;
            var segment = new Button
            {
                Content = label,
                FontSize = 13.5,
                FontWeight = selected ? FontWeights.Medium : FontWeights.Normal,
                Padding = new Thickness(14, 6, 14, 6),
                CornerRadius = new CornerRadius(11),
                IsEnabled = card.ControlsEnabled
            };
            Chrome.Paint(segment, selected ? "WelsabexInk" : "WelsabexInkMeta", selected ? "WelsabexInset" : null, "WelsabexInset", null);
            AutomationProperties.SetName(segment, label + (selected ? ", selected" : string.Empty));
            var teamId = card.TeamId;
            segment.Click += (_, _) => PolicyRequested?.Invoke(teamId, policy);
            policyRow.Children.Add(segment);
        }

        AutomationProperties.SetName(policyRow, "Who can create projects");
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children =
        {
            new TextBlock { Text = "Who can create projects", FontSize = 13.5, Foreground = Palette.Brush("WelsabexInkMeta"), VerticalAlignment = VerticalAlignment.Center },
            policyRow
        }};
    }

    /// <summary>
    /// An explicit Link/Unlink control, never a toggle. A confirmed link on a team the reader cannot
    /// change states the fact and nothing else.
    /// </summary>
    private StackPanel? CompanyLink(TeamCardPresentation card)
    {
        var teamId = card.TeamId;
        return card.CompanyLink.Match<StackPanel?>(
            _ => null,
            fact => new StackPanel { Children = { Sentence(fact.Line, "WelsabexInkSoft", 13.5) } },
            offer =>
            {
                var link = QuietButton("Link to Company…", "WelsabexAccent");
                link.IsEnabled = card.ControlsEnabled;
                link.HorizontalAlignment = HorizontalAlignment.Left;
                link.Padding = new Thickness(0, 4, 8, 4);
                ToolTipService.SetToolTip(link, "Link this team to the company you manage in Collie");
                AutomationProperties.SetHelpText(link, "Link this team to the company you manage in Collie");
                link.Click += (_, _) => LinkRequested?.Invoke(teamId);
                return new StackPanel { Spacing = 2, Children =
                {
                    link,
                    Sentence("A label shared with Collie. Linking doesn't move projects, change who can see what, or affect the plan.", "WelsabexInkMeta")
                }};
            },
            linked =>
            {
                var unlink = QuietButton("Unlink", "WelsabexAccent");
                unlink.IsEnabled = card.ControlsEnabled;
                AutomationProperties.SetName(unlink, "Unlink from Collie company");
                unlink.Click += (_, _) => UnlinkRequested?.Invoke(teamId);
                return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { Sentence(linked.Line, "WelsabexInkSoft", 13.5), unlink } };
            });
    }

    private Button LeaveControl(TeamCardPresentation card)
    {
        var leave = QuietButton("Leave team", "WelsabexCritical");
        // CanLeave controls only the enabled state; the LeaveHelp tooltip and help text are set
        // either way, so a disabled button can still explain itself.
        leave.IsEnabled = card.CanLeave;
        leave.HorizontalAlignment = HorizontalAlignment.Right;
        ToolTipService.SetToolTip(leave, card.LeaveHelp);
        AutomationProperties.SetHelpText(leave, card.LeaveHelp);
        var teamId = card.TeamId;
        // Clicking only raises LeaveAsked; the card shows the confirmation once the host publishes
        // a presentation carrying one.
        leave.Click += (_, _) => LeaveAsked?.Invoke(teamId);

        return leave;
    }

    /// <summary>
    /// The confirmation box replaces the Leave button in the card. Confirm raises LeaveConfirmed
    /// for the team; Cancel raises LeaveCancelled without an id, leaving the host to decide which
    /// confirmation it closes.
    /// </summary>
    private Border LeaveConfirmation(TeamCardPresentation card, TeamLeaveConfirmation confirmation)
    {
        var cancel = QuietButton("Cancel", "WelsabexInkSoft");
        cancel.Click += (_, _) => LeaveCancelled?.Invoke();

        var confirm = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = "Leave team",
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(12, 6, 12, 6),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            IsEnabled = card.ControlsEnabled
        };
        Chrome.Paint(confirm, "WelsabexCritical", "WelsabexInset", "WelsabexCard", null);
        var teamId = card.TeamId;
        confirm.Click += (_, _) => LeaveConfirmed?.Invoke(teamId);

        var box = new Border
        {
            Background = Palette.Brush("WelsabexCriticalWash"),
            BorderBrush = Palette.Brush("WelsabexCritical"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 12, 14, 12),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = confirmation.Title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Palette.Brush("WelsabexInk") },
                    Sentence(confirmation.Message, "WelsabexInkSoft"),
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, confirm } }
                }
            }
        };
        AutomationProperties.SetName(box, confirmation.Title);
        // Assertive makes screen readers announce the confirmation immediately, which a polite
        // setting would defer.
        AutomationProperties.SetLiveSetting(box, AutomationLiveSetting.Assertive);

        // Focus moves to Cancel once the box is loaded, so a stray Enter or Space lands on the
        // harmless choice rather than on the leave action.
        cancel.Loaded += (_, _) => cancel.Focus(FocusState.Programmatic);
        return box;
    }

    /// <summary>
    /// Wrapping text in a named palette brush. With announce set, it becomes a polite live region
    /// that screen readers read when it appears.
    /// </summary>
    private static TextBlock Sentence(string text, string brush, double size = 13, bool announce = false)
    {
        var result = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Foreground = Palette.Brush(brush) };
        if (announce) AutomationProperties.SetLiveSetting(result, AutomationLiveSetting.Polite);
        return result;
    }

    private static TextBox QuietPlaceholder(TextBox box)
    {
        var faint = Palette.Brush("WelsabexInkFaint");
        box.PlaceholderForeground = faint;
        // Setting PlaceholderForeground alone is not enough, because the template picks its colour
        // per visual state from these theme resources; overriding the bare key and its hover,
        // focused and disabled variants keeps the placeholder faint in every state.
        foreach (var suffix in new[] { "", "PointerOver", "Focused", "Disabled" })
            box.Resources["TextControlPlaceholderForeground" + suffix] = faint;
        return box;
    }

    /// <summary>
    /// The compact text button used for Cancel, Invite, role changes, Link, Unlink and Leave;
    /// callers set enabled state, alignment and handlers.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.Button QuietButton(string label, string foreground)
    {
        var button = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = label,
            FontSize = 13.5,
            FontWeight = FontWeights.Medium,
            Padding = new Thickness(8, 4, 8, 4),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius"))
        };
        Chrome.Paint(button, foreground, null, "WelsabexInset", null);
        return button;
    }

    /// <summary>
    /// A rounded label used for the plan chip and role label; emphasised pills get the accent wash
    /// and accent text, the others a transparent background and meta text.
    /// </summary>
    private static Border Pill(string text, bool emphasised)
    {
        var pill = new Border
        {
            Background = emphasised ? Palette.Brush("WelsabexAccentWash") : Chrome.Transparent,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(9, 3, 9, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
        pill.Child = new TextBlock
        {
            Text = text,
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            Foreground = Palette.Brush(emphasised ? "WelsabexAccent" : "WelsabexInkMeta")
        };
        return pill;
    }
}
