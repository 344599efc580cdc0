// Stand-in for the Welsabex host process (see Program.cs): what it answers about a board, read from the
// board it keeps: the columns and cards, a task's detail, the heads-up inbox, the viewer, the work-type
// vocabulary, momentum and momentum pressure.
using System.Text.Json.Nodes;
using Welsabex.Boundary;

namespace Welsabex.Stubs.Host;

internal static class Clock
{
    /// <summary>Whole seconds in UTC, the precision the wire keeps.</summary>
    public static DateTimeOffset Now => new(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, TimeSpan.Zero);
}

internal static class View
{
    private static readonly (WorkLane Lane, string Title)[] Lanes =
        [(WorkLane.Backlog, "Backlog"), (WorkLane.InProgress, "In progress"), (WorkLane.Done, "Done")];

    private static readonly WorkspaceVocabularyProjection Vocabulary = new()
    {
        TaskKinds =
        [
            new() { Id = "feature", Glyph = "✦", Label = "Feature", Title = "Something new for people to use" },
            new() { Id = "bug", Glyph = "✖", Label = "Bug", Title = "Something that does not work as it should" },
            new() { Id = "chore", Glyph = "⚙", Label = "Chore", Title = "Upkeep that keeps the work going" },
        ],
    };

    /// <summary>The board bundle: columns and event count, and what the request asked for beside them.</summary>
    public static HostResponse Reply(Board board, Req request, DateTimeOffset now, string? projectId) => new()
    {
        Board = Columns(board, now, request),
        TechDebtDrawer = request.Flag("showsTechDebtDrawer")
            ? [.. board.Items.Where(item => item.TechDebt && OnBoard(board, item)).Select(item => Card(board, item, now, null))]
            : null,
        EventCount = board.EventCount,
        Detail = Detail(board, request.Text("itemID")),
        HeadsUp = request.Flag("headsUp") ? HeadsUp(board) : null,
        Vocabulary = request.Flag("vocabulary") ? Vocabulary : null,
        Viewer = board.Viewer is { } viewer ? new ViewerProjection { Person = Ref(viewer), ResolvedBy = Resolution(board) } : null,
        AgentBoard = projectId is not null && request.Node("agentBoardQuery") is JsonObject query ? Agents.Board(board, projectId, query, now) : null,
    };

    /// <summary>
    /// The board's columns: its tasks, less those handed to agents and those in tech debt. Asked for, a card
    /// offers the move to tech debt and the hand-over (as its owner when the viewer holds it, else taken first).
    /// </summary>
    public static IReadOnlyList<BoardColumn> Columns(Board board, DateTimeOffset now, Req? request = null) =>
    [
        .. Lanes.Select(lane => new BoardColumn
        {
            Id = lane.Lane,
            Title = lane.Title,
            ActiveItems = [.. board.Items.Where(item => item.Lane == lane.Lane && item.Blocker is null && !item.TechDebt && OnBoard(board, item)).Select(item => Card(board, item, now, request))],
            BlockedItems = [.. board.Items.Where(item => item.Lane == lane.Lane && item.Blocker is not null && !item.TechDebt && OnBoard(board, item)).Select(item => Card(board, item, now, request))],
        }),
    ];

    /// <summary>A task not handed to agents stays on the board.</summary>
    private static bool OnBoard(Board board, Item item) => board.Agents.All(task => task.Id != item.Id);

    private static WorkItemCard Card(Board board, Item item, DateTimeOffset now, Req? request) => new()
    {
        TechDebt = item.TechDebt ? true : null,
        CanMoveToTechDebt = request?.Flag("showsTechDebtDrawer") == true && !item.TechDebt && item.Lane != WorkLane.Done ? true : null,
        HandToAgents = request?.Flag("showsHandToAgents") == true && !item.TechDebt && item.Lane != WorkLane.Done
            ? item.ClaimedBy is { } holder && holder == board.ViewerPersonId ? AgentHandOver.AsOwner : AgentHandOver.TakeFirst
            : null,
        Id = item.Id,
        Title = item.Title,
        Summary = item.Summary,
        SuggestedRecovery = item.SuggestedRecovery,
        Status = item.Status(now),
        Provenance = new Provenance
        {
            Explanation = $"Created {item.CreatedAt:yyyy-MM-dd}; changed by {item.Events.Count} command(s).",
            SourceEventIDs = item.Events,
            SourceItemIDs = [.. UnblockedBy(board, item).Select(task => task.Id).Concat(item.UnblocksItemId is { } id ? [id] : [])],
        },
        Signals = Signals(board, item),
        Collective = board.Collective ? Capsule(board, item) : null,
    };

    /// <summary>
    /// A collective board's capsule as the viewer reads it: a task no one holds is available, taken before it is
    /// changed; one the viewer holds is theirs to change and release; a teammate's is context for the viewer only.
    /// </summary>
    private static CollectiveCard Capsule(Board board, Item item) => item.ClaimedBy switch
    {
        null => CollectiveCard.Readable.TryCreate(CollectiveCard.Readable.AvailableLabel, CollectiveCardAction.Take, null, isContextOnly: false, mayEdit: false)!,
        var holder when holder == board.ViewerPersonId => CollectiveCard.Readable.TryCreate("You", CollectiveCardAction.Release, holder, isContextOnly: false, mayEdit: true)!,
        var holder => CollectiveCard.Readable.TryCreate(board.People.Find(person => person.Id == holder)?.Name ?? "A teammate", null, null, isContextOnly: true, mayEdit: false)!,
    };

    private static List<CardSignal> Signals(Board board, Item item)
    {
        List<CardSignal> signals = [];
        if (item.Blocker is { } blocker)
        {
            signals.Add(new CardSignal
            {
                Kind = blocker.Kind == BlockerKind.Meeting ? CardSignalKind.Meeting : CardSignalKind.Blocker,
                Tone = SignalTone.Critical,
                Icon = "blocker",
                Label = blocker.What.Length > 0 ? $"{KindTitle(blocker.Kind)}: {blocker.What}" : KindTitle(blocker.Kind),
                Detail = Who(board, blocker),
            });
            if (item.AffectedPeople.Count > 0)
            {
                signals.Add(new CardSignal { Kind = CardSignalKind.StalledPeople, Tone = SignalTone.Warning, Icon = "people", Label = $"Holds up {item.AffectedPeople.Count} people" });
            }
        }

        int open = Assumptions(board, item).Count(assumption => assumption.State != "resolved");
        if (open > 0)
        {
            signals.Add(new CardSignal { Kind = CardSignalKind.Assumption, Tone = SignalTone.Warning, Icon = "assumption", Label = $"{open} open assumption(s)" });
        }

        if (item.UnblocksItemId is { } blockedId && board.Items.Find(other => other.Id == blockedId) is { } blocked)
        {
            signals.Add(new CardSignal { Kind = CardSignalKind.Unblocking, Tone = SignalTone.Info, Icon = "unblocking", Label = $"Unblocks “{blocked.Title}”" });
        }

        int waiting = UnblockedBy(board, item).Count(task => task.Lane != WorkLane.Done);
        if (waiting > 0)
        {
            signals.Add(new CardSignal { Kind = CardSignalKind.Downstream, Tone = SignalTone.Neutral, Icon = "downstream", Label = $"{waiting} task(s) under way to unblock it" });
        }

        return signals;
    }

    public static TaskDetail? Detail(Board board, string? itemId)
    {
        if (itemId is null || board.Items.Find(item => item.Id == itemId) is not { } item)
        {
            return null;
        }

        Item? unblocks = board.Items.Find(other => other.Id == item.UnblocksItemId);
        List<RelatedWorkItem> unblockedBy = [.. UnblockedBy(board, item).Select(task => Related(task, task.Lane != WorkLane.Done))];
        return new TaskDetail
        {
            Id = item.Id,
            AffectedPeople = [.. item.AffectedPeople.Select(id => board.People.Find(person => person.Id == id)).OfType<Person>().Select(Ref)],
            Assumptions =
            [
                .. Assumptions(board, item).Select(assumption => new AssumptionRow
                {
                    Id = assumption.Id,
                    Title = assumption.Title,
                    State = assumption.State,
                    Person = board.People.Find(person => person.Id == assumption.CreatedBy) is { } by ? Ref(by) : null,
                }),
            ],
            Blocker = item.Blocker is { } blocker ? new BlockerDetail
            {
                Kind = blocker.Kind,
                KindTitle = KindTitle(blocker.Kind),
                Owner = board.People.Find(person => person.Id == blocker.WhoPersonId) is { } owner ? Ref(owner) : null,
                Reason = blocker.What.Length > 0 ? blocker.What : KindTitle(blocker.Kind),
                ReasonIsCustom = blocker.What.Length > 0,
                What = blocker.What,
                Who = board.People.Find(person => person.Id == blocker.WhoPersonId) is { } who ? new BlockerWho { Person = Ref(who) }
                    : blocker.WhoText is { } text ? new BlockerWho { Text = new BlockerWhoText { Value = text } } : null,
            } : null,
            BlockerKindOptions = [.. new[] { BlockerKind.Dependency, BlockerKind.Decision, BlockerKind.Meeting, BlockerKind.Review }
                .Select(kind => new BlockerKindOption { Id = kind, Title = KindTitle(kind), TakesWhat = true })],
            Dependencies = unblockedBy,
            Downstream = unblocks is null ? [] : [Related(unblocks, unblocks.Blocker is not null)],
            PersonCandidates = [.. board.People.Select(Ref)],
            UnblockedBy = unblockedBy,
            Unblocks = unblocks is null ? null : Related(unblocks, unblocks.Blocker is not null),
        };
    }

    /// <summary>What waits on the viewer: blockers that name them, and open assumptions that affect them.</summary>
    public static HeadsUpInbox HeadsUp(Board board)
    {
        if (board.Viewer is not { } viewer)
        {
            return new HeadsUpInbox { ViewerUnresolved = new HeadsUpViewerUnresolved() };
        }

        IEnumerable<HeadsUpItem> blockers = board.Items
            .Where(item => item.Lane != WorkLane.Done && item.Blocker?.WhoPersonId == viewer.Id)
            .Select(item => Ask(HeadsUpItemKind.Blocker, "blocker-" + item.Id, item.Title, $"is waiting on you: {item.Blocker!.What}",
                item.Summary, 1 + item.AffectedPeople.Count + UnblockedBy(board, item).Count(), KindTitle(item.Blocker.Kind),
                item.Blocker.Since, new HeadsUpRef { Blocker = new HeadsUpRefId { Value = item.Id } }));
        IEnumerable<HeadsUpItem> assumptions = board.Assumptions
            .Where(assumption => assumption.State != "resolved" && assumption.AffectedPeople.Contains(viewer.Id))
            .Select(assumption => Ask(HeadsUpItemKind.Assumption, "assumption-" + assumption.Id, assumption.Title, "needs your call",
                assumption.Description, 1 + assumption.ItemIds.Count, "Assumption", assumption.CreatedAt,
                new HeadsUpRef { Assumption = new HeadsUpRefId { Value = assumption.Id } }));
        return new HeadsUpInbox
        {
            WaitingOn = new HeadsUpWaitingOn
            {
                Items = [.. blockers.Concat(assumptions).OrderByDescending(item => item.Impact)],
                KindOptions = [new() { Id = HeadsUpItemKind.Assumption, Title = "Assumptions" }, new() { Id = HeadsUpItemKind.Blocker, Title = "Blockers" }],
                ResolvedBy = Resolution(board),
                Viewer = Ref(viewer),
            },
        };
    }

    private static HeadsUpItem Ask(HeadsUpItemKind kind, string id, string subject, string rest, string detail, int impact, string meta,
        DateTimeOffset since, HeadsUpRef reference) => new()
        {
            Id = id,
            Kind = kind,
            AccessibilityText = $"{subject} {rest}",
            Sentence = new HeadsUpSentence { PlainText = $"{subject} {rest}", Runs = [new() { Strong = true, Text = subject }, new() { Text = " " + rest }] },
            Detail = detail,
            DetailPrompt = kind == HeadsUpItemKind.Blocker ? "Clear the blocker, or say when you can." : "Accept, challenge or comment.",
            Impact = Math.Clamp(impact, 1, 5),
            MetaFragments = [meta, $"since {since:d MMM}"],
            WaitingSince = since,
            Ref = reference,
        };

    public static MomentumProjection Momentum(Board board, MomentumTimeRange range, DateTimeOffset now)
    {
        int days = range == MomentumTimeRange.OneMonth ? 30 : 7;
        DateTimeOffset firstDay = new(now.UtcDateTime.Date.AddDays(1 - days), TimeSpan.Zero);
        List<(Item Item, MomentumFlowRow Row)> rows =
        [
            .. board.Items
                .Where(item => item.History.Any(mark => mark.Status != WorkStatus.Backlog) && (item.Lane != WorkLane.Done || item.History[^1].At >= firstDay))
                .Select(item => (item, FlowRow(board, item, firstDay, days, now))),
        ];
        int moving = rows.Count(row => row.Row.TerminalState == MomentumTerminalState.Moving);
        int stalled = rows.Count(row => row.Row.TerminalState == MomentumTerminalState.Stalled);
        int done = rows.Count(row => row.Row.TerminalState == MomentumTerminalState.Complete);
        Person? viewer = board.Viewer;
        List<Item> open = [.. board.Items.Where(item => item.Lane != WorkLane.Done && item.Blocker is not null)];
        List<Item> onViewer = [.. open.Where(item => viewer is not null && item.Blocker!.WhoPersonId == viewer.Id)];
        return new MomentumProjection
        {
            Range = range,
            HeadlineEmphasis = $"{moving} moving",
            HeadlineRemainder = $", {stalled} stalled and {done} done in the last {days} days",
            DeltaTone = stalled > moving ? SignalTone.Warning : done > 0 ? SignalTone.Positive : SignalTone.Neutral,
            DeltaSummary = $"{done} finished, {stalled} waiting",
            Badges = new MomentumBadges
            {
                TasksBlockingYou = open.Count(item => viewer is not null && item.AffectedPeople.Contains(viewer.Id)),
                TasksYoureBlocking = onViewer.Count,
            },
            FlowRows = [.. rows.Select(row => row.Row)],
            HasWaitingOnYou = onViewer.Count > 0,
            WaitingOnYouRows = [.. rows.Where(row => onViewer.Contains(row.Item)).Select(row => row.Row)],
            AssumptionsAwaitingCallLabel = board.Assumptions.Count(a => a.State == "open") is > 0 and var count ? $"{count} assumption(s) await a call" : null,
            WaitingOn =
            [
                .. open.GroupBy(item => item.Blocker!.WhoPersonId ?? item.Blocker.WhoText ?? "").Select(group => new MomentumWaitingOnRow
                {
                    Id = group.Key.Length > 0 ? group.Key : "unassigned",
                    Name = board.People.Find(person => person.Id == group.Key)?.Name ?? (group.Key.Length > 0 ? group.Key : null),
                    Detail = $"{group.Count()} task(s) waiting",
                    IsLongWait = group.Any(item => now - item.Blocker!.Since > TimeSpan.FromDays(3)),
                    IsUnassigned = group.Key.Length == 0,
                }),
            ],
        };
    }

    /// <summary>
    /// Momentum under the authority the app names: a local board's is factual only; a shared one without
    /// workspace signals shows no rows and refuses team pressure; with the momentum report the authority
    /// carries, team pressure shows the project's members who hold stalled tasks, and whether they are away.
    /// </summary>
    public static MomentumGovernedProjection Governed(Board board, MomentumTimeRange range, DateTimeOffset now, JsonObject authority)
    {
        bool shared = authority["mode"] is JsonValue mode && mode.GetValue<string>() == "shared";
        Dictionary<string, JsonNode>? members = shared && (string?)authority["facadeResponse"] is { } report
            ? JsonNode.Parse(report)?["members"]?.AsArray().OfType<JsonNode>().ToDictionary(member => (string)member["user_id"]!)
            : null;
        List<MomentumGovernedTeamRow> team =
        [
            .. Pressure(board, now).PersonRows.Where(row => members?.ContainsKey(row.PersonID) == true).Select(row => new MomentumGovernedTeamRow
            {
                Name = (string)members![row.PersonID]["display_name"]!,
                BandLabel = row.BandTitle,
                BandTone = row.BandTone,
                TrendLabel = row.TrendLabel,
                Tags = [.. row.ReasonLabels, .. members[row.PersonID]["away"] is null ? [] : new[] { "Away" }],
                AccessibilityLabel = $"{members[row.PersonID]["display_name"]}: {row.TrendLabel}",
            }),
        ];
        MomentumProjection momentum = Momentum(board, range, now);
        string? viewer = board.Viewer?.Id;
        List<Item> stalled = [.. board.Items.Where(item => item.Lane != WorkLane.Done && item.Blocker is not null && viewer is not null)];
        List<Item> blockingYou = [.. stalled.Where(item => item.AffectedPeople.Contains(viewer!))];
        List<Item> youreBlocking = [.. stalled.Where(item => item.Blocker!.WhoPersonId == viewer)];
        return new MomentumGovernedProjection
        {
            Availability = members is not null ? MomentumAvailability.Available : shared ? MomentumAvailability.NoSignals : MomentumAvailability.NotApplicable,
            IsFactualOnly = !shared,
            Range = range,
            Banner = new MomentumGovernedNotice
            {
                Text = momentum.HeadlineEmphasis + momentum.HeadlineRemainder,
                Detail = momentum.DeltaSummary,
                Tone = momentum.DeltaTone == SignalTone.Warning ? SignalTone.Regression : SignalTone.Neutral,
            },
            Badges = new MomentumGovernedBadges
            {
                TasksBlockingYou = new() { Count = blockingYou.Count, Detail = $"{blockingYou.Count} stalled" },
                TasksYoureBlocking = new() { Count = youreBlocking.Count, Detail = $"{youreBlocking.Count} waiting on you" },
                TeamPressure = team.Count > 0 ? new() { Count = team.Count, Detail = $"{team.Count} holding stalled work" } : null!,
            },
            TasksBlockingYou = Section("Tasks blocking you", "Stalled tasks that hold you up.", blockingYou, board),
            TasksYoureBlocking = Section("Tasks you're blocking", "Stalled tasks that wait on you.", youreBlocking, board),
            TeamPressure = members is not null
                ? new MomentumGovernedTeamSection
                {
                    Kind = MomentumGovernedTeamKind.Rows,
                    Rows = team,
                    SummaryLabels = [],
                    EmptyNotice = team.Count == 0 ? new() { Text = "No one on the team holds stalled work.", Tone = SignalTone.Neutral } : null,
                }
                : new MomentumGovernedTeamSection
                {
                    Kind = MomentumGovernedTeamKind.Denial,
                    Notice = new() { Text = shared ? "Team pressure needs workspace momentum signals." : "Team pressure shows on shared projects.", Tone = SignalTone.Neutral },
                },
        };
    }

    private static MomentumGovernedTaskSection Section(string title, string detail, List<Item> items, Board board) => new()
    {
        Title = title,
        Detail = detail,
        List = items.Count == 0
            ? new() { Kind = MomentumGovernedListKind.Empty, Notice = new() { Text = "Nothing is stalled here.", Tone = SignalTone.Neutral } }
            : new()
            {
                Kind = MomentumGovernedListKind.Rows,
                Rows =
                [
                    .. items.Select(item => new MomentumGovernedTaskRow
                    {
                        Id = item.Id,
                        Title = item.Title,
                        Detail = item.Blocker!.What,
                        BandLabel = KindTitle(item.Blocker.Kind),
                        BandTone = SignalTone.Critical,
                        CanOpen = true,
                        OwnerLine = Who(board, item.Blocker) ?? "No one named",
                        WaitingLabel = $"Waiting since {item.Blocker.Since:d MMM}",
                        AccessibilityLabel = $"{item.Title}: {KindTitle(item.Blocker.Kind)}",
                    }),
                ],
            },
    };

    private static MomentumFlowRow FlowRow(Board board, Item item, DateTimeOffset firstDay, int days, DateTimeOffset now) => new()
    {
        Id = item.Id,
        Title = item.Title,
        TerminalState = item.Status(now) switch
        {
            WorkStatus.Complete => MomentumTerminalState.Complete,
            WorkStatus.Blocked or WorkStatus.NeedsDecision or WorkStatus.MeetingRequired or WorkStatus.Waiting => MomentumTerminalState.Stalled,
            _ => MomentumTerminalState.Moving,
        },
        StallAnnotation = item.Blocker is { } blocker ? $"Stalled since {blocker.Since:d MMM}" : null,
        DownstreamLabel = board.Items.Find(other => other.Id == item.UnblocksItemId) is { } blocked ? $"Unblocks “{blocked.Title}”" : null,
        Cells =
        [
            .. Enumerable.Range(0, days).Select(day => firstDay.AddDays(day)).Select(date => new MomentumDayCell
            {
                Date = date,
                State = item.History.LastOrDefault(mark => mark.At < date.AddDays(1))?.Status switch
                {
                    null or WorkStatus.Backlog => TaskFlowDayState.NotStarted,
                    WorkStatus.Complete => TaskFlowDayState.Complete,
                    WorkStatus.Blocked or WorkStatus.NeedsDecision or WorkStatus.MeetingRequired or WorkStatus.Waiting => TaskFlowDayState.Stalled,
                    _ => TaskFlowDayState.Moving,
                },
            }),
        ],
    };

    /// <summary>Who holds stalled work on this board, from the blockers it can see.</summary>
    public static MomentumPressureProjection Pressure(Board board, DateTimeOffset now)
    {
        List<Item> stalled = [.. board.Items.Where(item => item.Lane != WorkLane.Done && item.Blocker is not null)];
        Person? viewer = board.Viewer;
        return new MomentumPressureProjection
        {
            Source = MomentumPressureSource.VisibleOnly,
            ScopeLabel = "This project's board",
            IsEmpty = stalled.Count == 0,
            StalledVisibleCount = stalled.Count,
            TasksBlockingYouCount = stalled.Count(item => viewer is not null && item.AffectedPeople.Contains(viewer.Id)),
            TasksYoureBlockingCount = stalled.Count(item => viewer is not null && item.Blocker!.WhoPersonId == viewer.Id),
            PersonRows =
            [
                .. stalled.Where(item => item.Blocker!.WhoPersonId is not null).GroupBy(item => item.Blocker!.WhoPersonId!).Select(group => new MomentumPressurePersonRow
                {
                    PersonID = group.Key,
                    Name = board.People.Find(person => person.Id == group.Key)?.Name ?? group.Key,
                    BandTitle = group.Count() >= 3 ? "Heavy" : group.Count() == 2 ? "Building" : "Light",
                    BandTone = group.Count() >= 3 ? SignalTone.Critical : group.Count() == 2 ? SignalTone.Warning : SignalTone.Info,
                    TrendLabel = $"{group.Count()} waiting",
                    ReasonLabels = [.. group.Select(item => KindTitle(item.Blocker!.Kind)).Distinct()],
                    BucketLabels = [.. group.Select(item => now - item.Blocker!.Since < TimeSpan.FromDays(1) ? "Today" : now - item.Blocker.Since < TimeSpan.FromDays(7) ? "This week" : "Older").Distinct()],
                }),
            ],
            ReasonCategories = [.. stalled.Select(item => KindTitle(item.Blocker!.Kind)).Distinct()],
            AggregateLabels = [$"{stalled.Count} stalled", $"{stalled.Select(item => item.Blocker!.WhoPersonId).OfType<string>().Distinct().Count()} people holding work"],
            EmptyStateTitle = "Nothing is stalled",
            EmptyStateDetail = "No task on this board waits on anyone.",
            ExplainerTitle = "How pressure is read",
            ExplainerItems =
            [
                new() { Title = "Stalled tasks", Detail = "Tasks with a blocker that are not done." },
                new() { Title = "Who holds them", Detail = "The person each blocker waits on." },
            ],
        };
    }

    private static ViewerResolution Resolution(Board board) =>
        board.ViewerPersonId is not null ? board.ViewerBy : ViewerResolution.FirstWorkspacePerson;

    private static IEnumerable<Item> UnblockedBy(Board board, Item item) => board.Items.Where(task => task.UnblocksItemId == item.Id);

    private static IEnumerable<Assumption> Assumptions(Board board, Item item) => board.Assumptions.Where(a => a.ItemIds.Contains(item.Id));

    private static RelatedWorkItem Related(Item item, bool unresolved) =>
        new() { Id = item.Id, Title = item.Title, Summary = item.Summary, IsUnresolved = unresolved };

    private static PersonReference Ref(Person person) => new() { Id = person.Id, DisplayName = person.Name };

    private static string? Who(Board board, Blocker blocker) =>
        board.People.Find(person => person.Id == blocker.WhoPersonId)?.Name ?? blocker.WhoText;

    public static string KindTitle(BlockerKind kind) => kind switch
    {
        BlockerKind.Decision => "Needs a decision",
        BlockerKind.Meeting => "Needs a meeting",
        BlockerKind.Review => "Waiting for review",
        _ => "Waiting on another task",
    };
}
