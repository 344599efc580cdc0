using System;
using System.Collections.Generic;
using System.Linq;
using Welsabex.App.Shell;
using Welsabex.SharedApi;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Welsabex.App.Settings;

/// <summary>
/// The teams list. One card per team — who is in it, what plan it is on — plus the management a team's owner
/// gets, and the one-line notice a member who has none gets instead.
///
/// <para>
/// Every line is labelled and keyboard-reachable, and nothing is hidden behind a menu. The shell computes the
/// whole card; this view only lays it out.
/// </para>
///
/// <para>
/// It updates in place when only richer state arrives: a fresh card per refresh would take the invite box's
/// cursor with it. Anything that changes the rows themselves or opens creation rebuilds the list.
/// </para>
/// </summary>
internal sealed class TeamsPaneView
{
    private readonly StackPanel _root = new() { Spacing = 8 };
    private readonly StackPanel _body;
    private readonly Button _newTeam;

    // The create form's own field and button, kept so an in-place update can reach them: a half-typed
    // name must survive a refresh that changes no row.
    private readonly TextBox _createName;
    private Button? _createButton;

    private TeamsPanelPresentation? _shown;

    // True while Update is assigning over editable controls. The text boxes raise TextChanged for a value
    // they were handed rather than typed, and that must not round-trip to the shell as an edit.
    private bool _updating;

    /// <summary>New-team selected: open creation.</summary>
    internal event Action? NewTeamRequested;

    /// <summary>The create name box changed.</summary>
    internal event Action<string>? CreateNameEdited;

    /// <summary>Create confirmed — Enter in the name box or the Create button.</summary>
    internal event Action? CreateRequested;

    /// <summary>Create declined — Escape in the name box or the Cancel button.</summary>
    internal event Action? CreateCancelled;

    /// <summary>A card's invite box changed.</summary>
    internal event Action<Guid, string>? InviteEdited;

    /// <summary>Invite confirmed on a card — Enter in the box or the Invite button.</summary>
    internal event Action<Guid>? InviteRequested;

    /// <summary>A role change was chosen beside a member.</summary>
    internal event Action<Guid, Guid, TeamRole>? RoleChangeRequested;

    /// <summary>A creation-policy choice was made.</summary>
    internal event Action<Guid, TeamCreationPolicy>? PolicyRequested;

    /// <summary>The owner asked to link a team to a Collie company.</summary>
    internal event Action<Guid>? LinkRequested;

    /// <summary>The owner asked to unlink a team.</summary>
    internal event Action<Guid>? UnlinkRequested;

    /// <summary>Leaving was asked for; the card then shows its confirmation.</summary>
    internal event Action<Guid>? LeaveAsked;

    /// <summary>The confirmation was declined.</summary>
    internal event Action? LeaveCancelled;

    /// <summary>Leaving was confirmed.</summary>
    internal event Action<Guid>? LeaveConfirmed;

    private readonly Dictionary<Guid, TextBox> _inviteBoxes = new();
    private readonly Dictionary<Guid, Button> _inviteButtons = new();

    internal TeamsPaneView()
    {
        _newTeam = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new FontIcon { Glyph = "\uE710", FontFamily = new FontFamily("Segoe Fluent Icons"), FontSize = 12 },
                    new TextBlock { Text = "New Team", FontSize = 13.5, FontWeight = Microsoft.UI.Text.FontWeights.Medium },
                },
            },
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The button takes the accent brushes, unlike the quiet buttons below.
        Chrome.Paint(_newTeam, "WelsabexAccent", "WelsabexAccentWash", "WelsabexAccentWash", "WelsabexQuiet");
        _newTeam.Click += (_, _) => NewTeamRequested?.Invoke();

        // The create name field, filled and chromeless like every field on this surface.
        _createName = QuietPlaceholder(Chrome.Field(new TextBox { PlaceholderText = "Acme design" }));
        // A PlaceholderText is not an accessible name: Narrator would announce the example as though it had
        // been typed.
        AutomationProperties.SetName(_createName, "Team name");
        _createName.TextChanged += (_, _) => { if (!_updating) CreateNameEdited?.Invoke(_createName.Text); };
        _createName.KeyDown += (_, args) =>
        {
            if (args.Key == Windows.System.VirtualKey.Enter)
            {
                // Marked handled so Enter does not also reach the default handling of the box or
                // its parents.
                args.Handled = true;
                CreateRequested?.Invoke();
            }
            else if (args.Key == Windows.System.VirtualKey.Escape)
            {
                // Escape is consumed here for the same reason, so it does not also bubble to an
                // enclosing handler.
                args.Handled = true;
                CreateCancelled?.Invoke();
            }
        };

        // The heading and its control share a full-width row: the button is a peer of the section, not a
        // child of it.
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var sectionHeader = SettingsView.SectionHeader("Teams",
            "A team owns projects and carries the plan. People you add reach every project it owns.");
        Grid.SetColumn(sectionHeader, 0);
        Grid.SetColumn(_newTeam, 1);
        header.Children.Add(sectionHeader);
        header.Children.Add(_newTeam);

        _body = new StackPanel { Spacing = 14 };
        // The list is named for assistive technology, since its header sits outside it in the row
        // above.
        AutomationProperties.SetName(_body, "Teams");
        _root.Children.Add(header);
        _root.Children.Add(_body);
    }

    internal FrameworkElement Root => _root;

    /// <summary>
    /// Bind the shell's presentation. A no-op when the value is the same one already shown, so an identical
    /// card costs nothing and takes no control focus.
    /// </summary>
    internal void Update(TeamsPanelPresentation teams)
    {
        ArgumentNullException.ThrowIfNull(teams);
        // Record equality, not identity: a presentation rebuilt by the shell with equal values
        // still short-circuits. Nothing is touched, so focus and the caret stay where they are.
        if (teams == _shown)
        {
            return;
        }

        // Raised before any control is assigned. Every Text assignment below then stays out of the
        // CreateNameEdited and InviteEdited handlers instead of echoing back to the shell as
        // typing.
        _updating = true;
        try
        {
            // Set on both paths, since visibility and enablement of New Team are not part of the
            // structural comparison's decision.
            _newTeam.Visibility = teams.ShowsNewTeam ? Visibility.Visible : Visibility.Collapsed;
            _newTeam.IsEnabled = teams.CanStartCreate;

            // In place when only richer state arrived — invite editing, the create name, the enabled buttons.
            // Everything that changes row composition or creation's presence rebuilds the list. The comparison
            // strips the fields that change without changing a row, so a keystroke's round-trip takes the
            // in-place path instead of rebuilding the list under the cursor.
            if (_shown is not null && Structure(_shown) == Structure(teams))
            {
                ApplyInPlace(teams);
            }
            else
            {
                Rebuild(teams);
            }

            // Recorded only after the layout succeeded. A failed pass is therefore compared
            // against the last card that was really laid out.
            _shown = teams;
        }
        finally
        {
            // Cleared in finally so a throw from Rebuild cannot leave the flag stuck. A stuck flag
            // would silently drop every later keystroke.
            _updating = false;
        }
    }

    // The presentation without the fields that edits change: invite drafts, the create name and the
    // enabled state that follows them. These may never select a rebuild.
    private static TeamsPanelPresentation Structure(TeamsPanelPresentation teams)
    {
        // An empty with makes a separate copy. Cards and Create are reassigned on the copy only,
        // so the presentation the caller passed in keeps its drafts.
        var value = teams with { };
        // Drafts and CanInvite are flattened to fixed values on every card. Two presentations that
        // differ only in what was typed then compare equal, and Update takes the in-place path.
        value.Cards = [.. teams.Cards.Select(card => card with { InviteDraft = string.Empty, CanInvite = false })];
        // Null stays null. Opening or closing creation still differs structurally, and that forces
        // a rebuild.
        value.Create = teams.Create is null ? null : teams.Create with { Name = string.Empty, CanSubmit = false };
        return value;
    }

    private void ApplyInPlace(TeamsPanelPresentation teams)
    {
        foreach (var card in teams.Cards)
        {
            // Assigned only when different. Writing the same text back would raise TextChanged and
            // can reset the caret the user is typing at.
            if (_inviteBoxes.TryGetValue(card.TeamId, out var box) && box.Text != card.InviteDraft)
            {
                box.Text = card.InviteDraft;
            }
            // A card without owner controls has no entry here, so its CanInvite is ignored in
            // place.
            if (_inviteButtons.TryGetValue(card.TeamId, out var button))
            {
                button.IsEnabled = card.CanInvite;
            }
        }

        if (teams.Create is { } create)
        {
            if (_createName.Text != create.Name)
            {
                _createName.Text = create.Name;
            }
            // Null when the last rebuild drew no create form. Its enabled state then has nowhere
            // to go.
            if (_createButton is not null)
            {
                _createButton.IsEnabled = create.CanSubmit;
            }
        }
    }

    private void Rebuild(TeamsPanelPresentation teams)
    {
        // Restore focus afterwards if it was in one of this view's text boxes, so a keyboard user's place
        // survives the fresh card.
        var root = _root.XamlRoot;
        // Captured before the body is cleared, because clearing removes the focused box from the
        // tree and focus moves elsewhere.
        var focused = root is null ? null : FocusManager.GetFocusedElement(root) as UIElement;
        // Only this view's own text boxes are restored. Focus on a button or outside the pane is
        // left to the framework.
        var focusedBox = focused is TextBox box && (box == _createName || _inviteBoxes.ContainsValue(box)) ? box : null;

        // Detach before the box is added under another parent, or XAML raises "Element is already the
        // child of another element".
        Detach(_createName);
        foreach (var existing in _inviteBoxes.Values)
        {
            Detach(existing);
        }
        // Buttons are recreated on every rebuild, unlike the boxes, so their map is emptied and
        // refilled by InviteRow.
        _inviteButtons.Clear();
        // Reset so that ApplyInPlace after a rebuild without a form does not write to a button
        // that is no longer shown.
        _createButton = null;
        _body.Children.Clear();

        if (teams.Create is { } create)
        {
            // The form comes first, above every card, so an open creation is the first thing
            // reached after the header.
            _body.Children.Add(CreateForm(create));
        }

        if (teams.BodyLine is { } placeholder)
        {
            // A settled sentence in a card, not a field.
            _body.Children.Add(Chrome.ShellCard(new TextBlock
            {
                Text = placeholder,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Palette.Brush("WelsabexInkSoft"),
            }, 20));
        }

        // One box per card, kept across rebuilds for a team that is still here, so an unrelated card's
        // change does not tear a box down under the cursor. Entries for teams that left are dropped so the
        // map's keys stay exactly the cards shown.
        var live = teams.Cards.Select(card => card.TeamId).ToHashSet();
        // Copied to a list first, since removing from a dictionary while enumerating its keys
        // throws.
        foreach (var stale in _inviteBoxes.Keys.Where(id => !live.Contains(id)).ToList())
        {
            _inviteBoxes.Remove(stale);
        }

        foreach (var card in teams.Cards)
        {
            _body.Children.Add(Card(card));
        }

        // A null Parent means the box was not placed again: its team left, its card lost owner
        // controls, or creation closed. Focus is not restored into a detached box.
        if (focusedBox is not null && focusedBox.Parent is not null)
        {
            // The caret is read before Focus, which may move the selection. It is clamped because
            // the new text can be shorter; a caret of 12 in a 5-character draft becomes 5.
            var cursor = focusedBox.SelectionStart;
            focusedBox.Focus(FocusState.Programmatic);
            focusedBox.SelectionStart = Math.Min(cursor, focusedBox.Text.Length);
        }
    }

    private static void Detach(FrameworkElement element)
    {
        if (element.Parent is Panel panel)
        {
            panel.Children.Remove(element);
        }
    }

    private Border CreateForm(TeamCreatePresentation create)
    {
        // The name box is the long-lived instance, not a new one. Text is set only on change, for
        // the same caret reason as in place.
        if (_createName.Text != create.Name)
        {
            _createName.Text = create.Name;
        }

        var children = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    Text = "New Team",
                    FontSize = 17.5,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = Palette.Brush("WelsabexInk"),
                },
                new TextBlock
                {
                    Text = "You will be its first owner. You can invite people and move projects into it afterwards.",
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Palette.Brush("WelsabexInkSoft"),
                },
                _createName,
            },
        };

        if (create.Error is { } failure)
        {
            // Announced politely so a rejected name is heard without moving focus from the name
            // box.
            children.Children.Add(Sentence(failure, "WelsabexCritical", 13, announce: true));
        }

        var cancel = QuietButton("Cancel", "WelsabexInkSoft");
        cancel.Click += (_, _) => CreateCancelled?.Invoke();

        _createButton = Chrome.PrimaryButton();
        _createButton.Content = "Create";
        _createButton.HorizontalAlignment = HorizontalAlignment.Right;
        _createButton.IsEnabled = create.CanSubmit;
        _createButton.Click += (_, _) => CreateRequested?.Invoke();

        children.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Children = { cancel, _createButton },
        });

        var form = Chrome.ShellCard(children, 20);
        AutomationProperties.SetName(form, "New Team");
        return form;
    }

    private Border Card(TeamCardPresentation card)
    {
        var children = new StackPanel { Spacing = 12 };

        // Identity: the name, and the plan as a quiet pill. Paid reads visibly but stays recessive — a pill,
        // not a banner.
        children.Children.Add(new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = card.Name,
                            FontSize = 16,
                            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                            Foreground = Palette.Brush("WelsabexInk"),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        Pill(card.PlanChip, card.IsPaid),
                    },
                },
                Sentence(card.SummaryLine, "WelsabexInkMeta"),
            },
        });

        var members = new StackPanel { Spacing = 6 };
        AutomationProperties.SetName(members, "Members");
        foreach (var member in card.Members)
        {
            members.Children.Add(MemberRow(card, member));
        }
        children.Children.Add(members);

        if (card.ShowsOwnerControls)
        {
            children.Children.Add(InviteRow(card));
            children.Children.Add(PolicyRow(card));
        }

        if (card.NonOwnerNotice is { } notice)
        {
            children.Children.Add(Sentence(notice, "WelsabexInkMeta"));
        }

        if (CompanyLink(card) is { } link)
        {
            children.Children.Add(link);
        }

        if (card.PendingInvites.Count > 0)
        {
            var pending = new StackPanel { Spacing = 4 };
            pending.Children.Add(Sentence("Invited", "WelsabexInkMeta"));
            foreach (var line in card.PendingInvites)
            {
                pending.Children.Add(Sentence(line, "WelsabexInkSoft", 13.5));
            }
            AutomationProperties.SetName(pending, "Invited");
            children.Children.Add(pending);
        }

        // The confirmation takes the leave button's place. A card never shows both, and it shows
        // one or the other always.
        children.Children.Add(card.LeaveConfirmation is { } confirmation
            ? LeaveConfirmation(card, confirmation)
            : LeaveControl(card));

        // Result lines use accent or critical ink by IsError, and are announced the same way as
        // the create error.
        if (card.Message is { } message)
        {
            children.Children.Add(Sentence(message.Text, message.IsError ? "WelsabexCritical" : "WelsabexAccent", 13,
                announce: true));
        }

        var wrapper = Chrome.ShellCard(children, 22);

        // One spoken unit: which team and its summary line.
        AutomationProperties.SetName(wrapper, $"{card.Name}, {card.SummaryLine}");
        return wrapper;
    }

    /// <summary>
    /// Who they are and what can be changed about them, on one row. Every role control here exists because the
    /// shell decided to show it — the model is what says "you are allowed", not a failed call.
    /// </summary>
    private Grid MemberRow(TeamCardPresentation card, TeamMemberRowPresentation member)
    {
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var identity = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
        };
        identity.Children.Add(new TextBlock
        {
            Text = member.Label,
            FontSize = 14,
            Foreground = Palette.Brush("WelsabexInk"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        identity.Children.Add(Pill(member.RoleLabel, member.IsOwner));

        AutomationProperties.SetName(identity, $"{member.Label}, {member.RoleLabel}");
        Grid.SetColumn(identity, 0);
        row.Children.Add(identity);

        if (member.Control is TeamRoleControl.Change change)
        {
            var button = RoleButton(change.Label, change.Help, member.Label, change.IsEnabled);
            // Values are copied out before the lambda. The click then fires with the ids and
            // target role of this row as it was drawn.
            var teamId = card.TeamId;
            var userId = member.UserId;
            var to = change.To;
            button.Click += (_, _) => RoleChangeRequested?.Invoke(teamId, userId, to);

            Grid.SetColumn(button, 1);
            row.Children.Add(button);
        }
        else if (member.Control is TeamRoleControl.OnlyOwner)
        {
            // Shown disabled rather than omitted, so the tooltip and help text can still say why
            // the role cannot change.
            var button = RoleButton("Only owner", "You are this team's only owner. Promote someone else before leaving.",
                member.Label, isEnabled: false);
            Grid.SetColumn(button, 1);
            row.Children.Add(button);
        }

        return row;
    }

    private static Button RoleButton(string label, string? help, string who, bool isEnabled)
    {
        var button = QuietButton(label, "WelsabexAccent");
        button.IsEnabled = isEnabled;
        button.HorizontalAlignment = HorizontalAlignment.Right;
        // Without help text the button carries only its name. No empty tooltip is set.
        if (help is not null)
        {
            // On the button, so a disabled control still explains why.
            ToolTipService.SetToolTip(button, help);
            AutomationProperties.SetHelpText(button, help);
        }
        // The member's label is added to the accessible name. Several identical role buttons on
        // one card are then told apart when spoken.
        AutomationProperties.SetName(button, $"{label}, {who}");
        return button;
    }

    /// <summary>
    /// The one way to add someone to a team. The box keeps its composition and focus across this view's
    /// in-place updates — see <see cref="Update"/>.
    /// </summary>
    private StackPanel InviteRow(TeamCardPresentation card)
    {
        // Boxes survive rebuilds, so the handlers below are attached once, when the box is first
        // made. Attaching them on every rebuild would raise each edit once per rebuild.
        if (!_inviteBoxes.TryGetValue(card.TeamId, out var box))
        {
            // Copied to a local so the handlers keep the id the box was made for, not the card
            // record.
            var teamId = card.TeamId;
            box = QuietPlaceholder(Chrome.Field(new TextBox { PlaceholderText = "name@company.com" }));
            box.InputScope = new InputScope
            {
                Names = { new InputScopeName(InputScopeNameValue.EmailSmtpAddress) },
            };
            // The persistent name, not only the placeholder, as on the create field.
            AutomationProperties.SetName(box, "Invite by email");
            // Same guard as the create field. Values assigned during Update are not reported as
            // edits.
            box.TextChanged += (_, _) => { if (!_updating) InviteEdited?.Invoke(teamId, box.Text); };
            box.KeyDown += (_, args) =>
            {
                if (args.Key == Windows.System.VirtualKey.Enter)
                {
                    args.Handled = true;
                    InviteRequested?.Invoke(teamId);
                }
            };
            // Keyed by team id. Rebuild prunes ids no longer shown, so the map never outgrows the
            // cards.
            _inviteBoxes[teamId] = box;
        }

        // Runs inside Update's guard, so syncing a reused box to the draft raises no InviteEdited.
        if (box.Text != card.InviteDraft)
        {
            box.Text = card.InviteDraft;
        }

        var invite = QuietButton("Invite", "WelsabexAccent");
        invite.IsEnabled = card.CanInvite;
        // Box and button on one line: label above, the button centred beside the box.
        invite.VerticalAlignment = VerticalAlignment.Center;
        invite.Click += (_, _) => InviteRequested?.Invoke(card.TeamId);
        // Overwritten on each rebuild, so ApplyInPlace always reaches the button currently on
        // screen.
        _inviteButtons[card.TeamId] = invite;

        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(box, 0);
        Grid.SetColumn(invite, 1);
        row.Children.Add(box);
        row.Children.Add(invite);

        return new StackPanel
        {
            Spacing = 6,
            Children = { Sentence("Invite by email", "WelsabexInkMeta"), row },
        };
    }

    private StackPanel PolicyRow(TeamCardPresentation card)
    {
        var choices = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Padding = new Thickness(3),
            CornerRadius = new CornerRadius(14),
            Background = Palette.Brush("WelsabexQuiet"),
        };

        // One button per policy in the order TeamsCopy gives. The one matching the card's policy
        // is drawn heavier and announced as selected.
        foreach (var (policy, wording) in TeamsCopy.PolicyChoices)
        {
            var selected = policy == card.Policy;
            var choice = new Button
            {
                Content = wording,
                FontSize = 13.5,
                FontWeight = selected ? Microsoft.UI.Text.FontWeights.Medium : Microsoft.UI.Text.FontWeights.Normal,
                Padding = new Thickness(14, 6, 14, 6),
                CornerRadius = new CornerRadius(11),
                IsEnabled = card.ControlsEnabled,
            };
            // Only the selected choice gets a resting background. The others show the inset brush
            // only as their second state.
            Chrome.Paint(choice, selected ? "WelsabexInk" : "WelsabexInkMeta", selected ? "WelsabexInset" : null, "WelsabexInset");
            AutomationProperties.SetName(choice, wording + (selected ? ", selected" : string.Empty));
            var teamId = card.TeamId;
            choice.Click += (_, _) => PolicyRequested?.Invoke(teamId, policy);
            choices.Children.Add(choice);
        }

        AutomationProperties.SetName(choices, "Who can create projects");
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Children =
            {
                new TextBlock
                {
                    Text = "Who can create projects",
                    FontSize = 13.5,
                    Foreground = Palette.Brush("WelsabexInkMeta"),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                choices,
            },
        };
    }

    private StackPanel? CompanyLink(TeamCardPresentation card)
    {
        var teamId = card.TeamId;
        // One view per link state: nothing, a plain line, the offer to link, or the linked line
        // with Unlink. The delegates follow Match's order.
        return card.CompanyLink.Match<StackPanel?>(
            _ => null,
            fact => new StackPanel { Children = { Sentence(fact.Line, "WelsabexInkSoft", 13.5) } },
            _ =>
            {
                // The consent control. Offered only when the shell decided this viewer may act on it; this
                // view just renders what it was sent.
                var link = QuietButton("Link to Company…", "WelsabexAccent");
                link.IsEnabled = card.ControlsEnabled;
                link.HorizontalAlignment = HorizontalAlignment.Left;
                link.Padding = new Thickness(0, 4, 8, 4);
                ToolTipService.SetToolTip(link, "Link this team to the company you manage in Collie");
                AutomationProperties.SetHelpText(link, "Link this team to the company you manage in Collie");
                link.Click += (_, _) => LinkRequested?.Invoke(teamId);
                return new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        link,
                        Sentence("A label shared with Collie. Linking doesn't move projects, change who can see what, or affect the plan.",
                            "WelsabexInkMeta"),
                    },
                };
            },
            linked =>
            {
                var unlink = QuietButton("Unlink", "WelsabexAccent");
                unlink.IsEnabled = card.ControlsEnabled;
                AutomationProperties.SetName(unlink, "Unlink from Collie company");
                unlink.Click += (_, _) => UnlinkRequested?.Invoke(teamId);
                return new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        Sentence(linked.Line, "WelsabexInkSoft", 13.5),
                        unlink,
                    },
                };
            });
    }

    private Button LeaveControl(TeamCardPresentation card)
    {
        var leave = QuietButton("Leave team", "WelsabexCritical");
        leave.IsEnabled = card.CanLeave;
        leave.HorizontalAlignment = HorizontalAlignment.Right;
        ToolTipService.SetToolTip(leave, card.LeaveHelp);
        AutomationProperties.SetHelpText(leave, card.LeaveHelp);
        var teamId = card.TeamId;
        leave.Click += (_, _) => LeaveAsked?.Invoke(teamId);
        return leave;
    }

    private Border LeaveConfirmation(TeamCardPresentation card, TeamLeaveConfirmation confirmation)
    {
        // What leaving stops is stated before the control that does it, and leave is never the initial focus.
        var cancel = QuietButton("Cancel", "WelsabexInkSoft");
        cancel.Click += (_, _) => LeaveCancelled?.Invoke();

        var confirm = new Button { Content = "Leave team", FontSize = 13.5 };
        confirm.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        confirm.Padding = new Thickness(12, 6, 12, 6);
        confirm.CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius"));
        confirm.IsEnabled = card.ControlsEnabled;
        Chrome.Paint(confirm, "WelsabexCritical", "WelsabexInset", "WelsabexCard");
        var teamId = card.TeamId;
        confirm.Click += (_, _) => LeaveConfirmed?.Invoke(teamId);

        var area = new Border
        {
            Background = Palette.Brush("WelsabexCriticalWash"),
            BorderBrush = Palette.Brush("WelsabexCritical"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 12, 14, 12),
        };
        area.Child = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock
                {
                    Text = confirmation.Title,
                    FontSize = 14,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = Palette.Brush("WelsabexInk"),
                },
                Sentence(confirmation.Message, "WelsabexInkSoft"),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel, confirm },
                },
            },
        };

        AutomationProperties.SetName(area, confirmation.Title);

        // Announced at the moment it opens, so a screen-reader user hears the in-card destructive step.
        AutomationProperties.SetLiveSetting(area, AutomationLiveSetting.Assertive);

        // Focus is deferred to Loaded, because a control not yet in the visual tree cannot take
        // focus.
        cancel.Loaded += (_, _) => cancel.Focus(FocusState.Programmatic);
        return area;
    }

    private static TextBlock Sentence(string text, string brush, double size = 13, bool announce = false)
    {
        var element = new TextBlock
        {
            Text = text,
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush(brush),
        };
        if (announce)
        {
            // Polite, not assertive: an acted result or an error is news, not an interruption.
            AutomationProperties.SetLiveSetting(element, AutomationLiveSetting.Polite);
        }
        return element;
    }

    /// <summary>
    /// Every text box this view owns draws its example in the same muted ink, enabled and disabled alike, via
    /// the toolkit's placeholder-foreground resource keys. Left at the toolkit default, the placeholder fades
    /// another step with the input's state.
    /// </summary>
    private static TextBox QuietPlaceholder(TextBox box)
    {
        var placeholder = Palette.Brush("WelsabexInkFaint");
        // The property covers the rest state; the resource keys below cover the visual states that
        // would otherwise replace it.
        box.PlaceholderForeground = placeholder;
        // Each state key is overridden so the toolkit's per-state placeholder brushes resolve to
        // the same faint ink.
        foreach (var state in new[] { "", "PointerOver", "Focused", "Disabled" })
        {
            box.Resources[$"TextControlPlaceholderForeground{state}"] = placeholder;
        }
        return box;
    }

    private static Button QuietButton(string label, string foreground)
    {
        var button = new Button { Content = label, FontSize = 13.5, FontWeight = Microsoft.UI.Text.FontWeights.Medium };
        button.Padding = new Thickness(8, 4, 8, 4);
        button.CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius"));
        Chrome.Paint(button, foreground, null, "WelsabexInset");
        return button;
    }

    private static Border Pill(string text, bool emphasised)
    {
        var pill = new Border
        {
            Background = emphasised ? Palette.Brush("WelsabexAccentWash") : Chrome.Transparent,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(9, 3, 9, 3),
            VerticalAlignment = VerticalAlignment.Center,
        };
        pill.Child = new TextBlock
        {
            Text = text,
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Foreground = Palette.Brush(emphasised ? "WelsabexAccent" : "WelsabexInkMeta"),
        };
        return pill;
    }
}
