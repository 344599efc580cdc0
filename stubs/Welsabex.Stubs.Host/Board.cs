// Stand-in for the Welsabex host process (see Program.cs): the files it keeps under the workspace
// folder, and one board with every WorkspaceCommand applied to it for real.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Welsabex.Boundary;

namespace Welsabex.Stubs.Host;

/// <summary>
/// The workspace folder: <c>catalog.json</c>, <c>projects/&lt;projectID&gt;/board.json</c>, <c>sync.json</c> and
/// <c>shared/&lt;workspaceID&gt;/workspace.json</c> with <c>shared/&lt;workspaceID&gt;/&lt;serverProjectID&gt;/board.json</c>.
/// </summary>
internal sealed class Store(string root)
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string Root => root;

    public string CatalogPath => Path.Combine(root, "catalog.json");

    public string SyncPath => Path.Combine(root, "sync.json");

    public string ProjectFolder(string projectId) => Path.Combine(root, "projects", Name(projectId));

    public string BoardPath(string projectId) => Path.Combine(ProjectFolder(projectId), "board.json");

    public string WorkspacePath(string workspaceId) => Path.Combine(root, "shared", Name(workspaceId), "workspace.json");

    public string SharedBoardPath(string workspaceId, string serverProjectId) =>
        Path.Combine(root, "shared", Name(workspaceId), Name(serverProjectId), "board.json");

    public T Read<T>(string path) where T : new()
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) ?? new T() : new T();
        }
        catch (JsonException failure)
        {
            throw new HostFault(HostErrorKind.LoadFailed, $"\"{path}\" could not be read: {failure.Message}");
        }
    }

    /// <summary>Written beside and moved over, so a reader never sees half a file.</summary>
    public void Write<T>(string path, T value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(value, Json));
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            throw new HostFault(HostErrorKind.WriteFailed, $"\"{path}\" could not be written: {failure.Message}");
        }
    }

    /// <summary>An id names a folder, so it may not climb out of the workspace.</summary>
    private static string Name(string id) =>
        string.IsNullOrWhiteSpace(id) || id is "." or ".." || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.Contains('/') || id.Contains('\\')
            ? throw new HostFault(HostErrorKind.MalformedRequest, $"\"{id}\" is not a usable id.")
            : id;
}

internal sealed class Person
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public string? Email { get; set; }
}

internal sealed class Blocker
{
    public BlockerKind Kind { get; set; }
    public string What { get; set; } = "";
    public string? WhoPersonId { get; set; }
    public string? WhoText { get; set; }
    public DateTimeOffset Since { get; set; }
}

/// <summary>The status a task had from an instant on; momentum is read from these.</summary>
internal sealed record Mark(DateTimeOffset At, WorkStatus Status);

internal sealed class Item
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string SuggestedRecovery { get; set; } = "";
    public WorkLane Lane { get; set; }
    public Blocker? Blocker { get; set; }
    public string? UnblocksItemId { get; set; }
    public List<string> AffectedPeople { get; set; } = [];
    public string? ClaimedBy { get; set; }
    public bool TechDebt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? UnblockedAt { get; set; }
    public List<Mark> History { get; set; } = [];
    public List<string> Events { get; set; } = [];

    public WorkStatus Status(DateTimeOffset now) => Lane switch
    {
        WorkLane.Done => WorkStatus.Complete,
        _ when Blocker is { } blocker => blocker.Kind switch
        {
            BlockerKind.Decision => WorkStatus.NeedsDecision,
            BlockerKind.Meeting => WorkStatus.MeetingRequired,
            BlockerKind.Review => WorkStatus.Waiting,
            _ => WorkStatus.Blocked,
        },
        WorkLane.Backlog => WorkStatus.Backlog,
        _ when UnblockedAt is { } unblocked && now - unblocked < TimeSpan.FromDays(1) => WorkStatus.RecentlyUnblocked,
        _ => WorkStatus.InMotion,
    };
}

internal sealed class Comment
{
    public string? By { get; set; }
    public string Text { get; set; } = "";
    public DateTimeOffset At { get; set; }
}

internal sealed class Assumption
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> ItemIds { get; set; } = [];
    public List<string> AffectedPeople { get; set; } = [];
    public string? CreatedBy { get; set; }
    public string State { get; set; } = "open";
    public string? Note { get; set; }
    public List<Comment> Comments { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>One project's board as it is kept in its <c>board.json</c>.</summary>
internal sealed class Board
{
    public int EventCount { get; set; }
    public int NextNumber { get; set; } = 1;
    public List<Item> Items { get; set; } = [];
    public List<Person> People { get; set; } = [];
    public List<Assumption> Assumptions { get; set; } = [];
    public List<AgentTask> Agents { get; set; } = [];
    public string? ViewerPersonId { get; set; }
    public ViewerResolution ViewerBy { get; set; } = ViewerResolution.FirstWorkspacePerson;

    /// <summary>A collective shared project's board, whose cards carry who holds them (set as it is read, not kept).</summary>
    [JsonIgnore] public bool Collective { get; set; }

    /// <summary>Every applied command's id, with the item it created: a resent command is not applied twice.</summary>
    public Dictionary<string, string?> Applied { get; set; } = [];

    public Item Find(string itemId) =>
        Items.Find(item => item.Id == itemId) ?? throw new HostFault(HostErrorKind.PreconditionUnmet, $"There is no task \"{itemId}\".");

    public string NewId(string prefix) => $"{prefix}-{NextNumber++}";

    public Person? Viewer => People.Find(person => person.Id == ViewerPersonId) ?? People.FirstOrDefault();

    /// <summary>
    /// Applies one command as <paramref name="actor"/>; counts an event when anything changed. A command id
    /// seen before changes nothing and answers what it answered then.
    /// </summary>
    public (bool Changed, string? CreatedItemId) Dispatch(string name, JsonObject payload, string actor, DateTimeOffset now)
    {
        string commandId = payload["commandID"] is JsonValue value ? value.GetValue<string>() : "";
        if (string.IsNullOrWhiteSpace(commandId))
        {
            throw new HostFault(HostErrorKind.MissingField, "The command has no \"commandID\".");
        }

        if (Applied.TryGetValue(commandId, out string? created))
        {
            return (false, created);
        }

        Commands c = new(this, commandId, now);
        (bool changed, string? createdId) = name switch
        {
            "loadSampleWorkspace" => (c.LoadSample(), null),
            "createWorkItem" => With<CreateWorkItemPayload>(payload, p => c.Create(p.Title, p.Summary, p.SuggestedRecovery, LaneOf(p.Status), null)),
            "createWorkItemInLane" => With<CreateWorkItemInLanePayload>(payload, p => c.Create(p.Title, p.Summary, p.SuggestedRecovery, p.Lane, null)),
            "createWorkItemInLaneWithBlocker" => With<CreateWorkItemInLaneWithBlockerPayload>(payload,
                p => c.Create(p.Title, p.Summary, p.SuggestedRecovery, p.Lane, c.NewBlocker(p.BlockerKind, p.BlockerWhat, p.BlockerWho))),
            "moveItem" => Do<MoveItemPayload>(payload, p => c.MoveTo(p.ItemId, p.Status)),
            "moveItemToLane" => Do<MoveItemToLanePayload>(payload, p => c.Move(Find(p.ItemId), p.Lane)),
            "updateWorkItemText" => Do<UpdateWorkItemTextPayload>(payload, p => c.Text(p.ItemId, p.Title, p.Summary)),
            "updateSuggestedRecovery" => Do<UpdateSuggestedRecoveryPayload>(payload,
                p => c.Touch(Find(p.ItemId), it => Swap(it.SuggestedRecovery, p.SuggestedRecovery, v => it.SuggestedRecovery = v))),
            "claimWorkItem" => Do<ClaimWorkItemPayload>(payload, p => c.Claim(p.ItemId, actor)),
            "releaseWorkItem" => Do<ReleaseWorkItemPayload>(payload, p => c.Touch(Find(p.ItemId), it => Swap(it.ClaimedBy, null, v => it.ClaimedBy = v))),
            "deleteCompletedWorkItem" => Do<DeleteCompletedWorkItemPayload>(payload, p => c.Delete(p.ItemId)),
            "clearCompletedWorkItems" => (Items.RemoveAll(item => item.Lane == WorkLane.Done) > 0, null),
            "assignAffectedPeople" => Do<AssignAffectedPeoplePayload>(payload, p => c.Assign(p.ItemId, p.PeopleIds)),
            "updateBlockerFields" => Do<UpdateBlockerFieldsPayload>(payload, p => c.Block(Find(p.ItemId), c.NewBlocker(p.Kind, p.What, p.Who))),
            "clearBlocker" => Do<ClearBlockerPayload>(payload, p => c.Unblock(Find(p.ItemId))),
            "linkUnblockingTask" => Do<LinkUnblockingTaskPayload>(payload, p => c.Link(p.ItemId, p.BlockedItemId)),
            "upsertPerson" => Do<UpsertPersonPayload>(payload, p => c.Upsert(p.PersonId, p.Name, p.Role)),
            "renamePerson" => Do<RenamePersonPayload>(payload, p => c.Rename(p.PersonId, p.Name)),
            "createAssumption" => Do<CreateAssumptionPayload>(payload,
                p => c.Assume(p.Title, p.Description, p.LinkedWorkItemIds, p.AffectedPersonIds, p.CreatedBy)),
            "resolveAssumption" => Do<ResolveAssumptionPayload>(payload, p => p.Outcome != AssumptionResolutionOutcome.Unknown
                ? c.Settle(p.AssumptionId, "resolved", $"{p.Outcome}: {p.Note}")
                : throw new HostFault(HostErrorKind.CommandRejected, "The resolution names no known outcome.")),
            "challengeAssumption" => Do<ChallengeAssumptionPayload>(payload, p => p.Type != ChallengeType.Unknown
                ? c.Settle(p.AssumptionId, "challenged", p.Reason)
                : throw new HostFault(HostErrorKind.CommandRejected, "The challenge names no known type.")),
            "commentOnAssumption" => Do<CommentOnAssumptionPayload>(payload, p => c.Remark(p.AssumptionId, p.ActorId ?? actor, p.Comment)),
            _ => throw new HostFault(HostErrorKind.UnsupportedOperation, $"\"{name}\" is not a command this host knows."),
        };

        if (changed)
        {
            EventCount++;
            Applied[commandId] = createdId;
        }

        return (changed, createdId);
    }

    /// <summary>
    /// The introduction's content, seeded once into an empty board: the viewer, a blocked task that waits
    /// on them and the task that unblocks it. Counts as one event.
    /// </summary>
    public bool SeedIntroduction(string displayName, string email, DateTimeOffset now)
    {
        if (Items.Count > 0)
        {
            return false;
        }

        Person viewer = new() { Id = NewId("person"), Name = displayName.Trim(), Role = "You", Email = email.Trim() };
        People.Add(viewer);
        (ViewerPersonId, ViewerBy) = (viewer.Id, ViewerResolution.AccountNamePerson);
        Commands c = new(this, "introduction", now);
        c.Create("Say hello to your board", "Every task lives in one of three lanes.", "", WorkLane.InProgress, null);
        (_, string? blocked) = c.Create("Publish the welcome note", "It waits until its tone is picked.", "Pick the tone first.", WorkLane.Backlog,
            new Blocker { Kind = BlockerKind.Decision, What = "Which tone the note takes", WhoPersonId = viewer.Id, Since = now });
        (_, string? unblocking) = c.Create("Pick the tone", "Finishing this unblocks the welcome note.", "", WorkLane.Backlog, null);
        c.Link(unblocking!, blocked!);
        EventCount++;
        return true;
    }

    private static WorkLane LaneOf(WorkStatus status) => status switch
    {
        WorkStatus.Unknown => WorkLane.Unknown,
        WorkStatus.Backlog => WorkLane.Backlog,
        WorkStatus.Complete => WorkLane.Done,
        _ => WorkLane.InProgress,
    };

    private static (bool, string?) With<T>(JsonObject payload, Func<T, (bool, string?)> apply) =>
        apply(payload.Deserialize<T>(BoundaryJson.Options) ?? throw new HostFault(HostErrorKind.MalformedRequest, "The command has no payload."));

    private static (bool, string?) Do<T>(JsonObject payload, Func<T, bool> apply) => With<T>(payload, p => (apply(p), null));

    private static bool Swap<T>(T current, T next, Action<T> set)
    {
        if (EqualityComparer<T>.Default.Equals(current, next))
        {
            return false;
        }

        set(next);
        return true;
    }

    /// <summary>The commands' own rules, applied to one board at one instant.</summary>
    private sealed class Commands(Board board, string commandId, DateTimeOffset now)
    {
        public Blocker NewBlocker(BlockerKind kind, string what, BlockerWho? who)
        {
            if (kind == BlockerKind.Unknown)
            {
                throw new HostFault(HostErrorKind.CommandRejected, "A blocker needs a known kind.");
            }

            string? personId = who?.Person?.Id;
            if (personId is not null && board.People.All(person => person.Id != personId))
            {
                throw new HostFault(HostErrorKind.PreconditionUnmet, $"There is no person \"{personId}\".");
            }

            return new Blocker { Kind = kind, What = what, WhoPersonId = personId, WhoText = who?.Text?.Value, Since = now };
        }

        public (bool, string?) Create(string title, string summary, string recovery, WorkLane lane, Blocker? blocker)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                throw new HostFault(HostErrorKind.CommandRejected, "A task needs a title.");
            }

            if (lane == WorkLane.Unknown)
            {
                throw new HostFault(HostErrorKind.CommandRejected, "A task needs a known lane.");
            }

            Item item = new()
            {
                Id = board.NewId("item"),
                Title = title.Trim(),
                Summary = summary,
                SuggestedRecovery = recovery,
                Lane = lane,
                Blocker = blocker,
                CreatedAt = now,
            };
            board.Items.Add(item);
            Touch(item, _ => true);
            return (true, item.Id);
        }

        /// <summary>Records the command on the item and its status from now on, when <paramref name="change"/> changed it.</summary>
        public bool Touch(Item item, Func<Item, bool> change)
        {
            if (!change(item))
            {
                return false;
            }

            item.Events.Add(commandId);
            WorkStatus status = item.Status(now);
            if (item.History.Count == 0 || item.History[^1].Status != status)
            {
                item.History.Add(new Mark(now, status));
            }

            return true;
        }

        public bool Move(Item item, WorkLane lane)
        {
            if (lane == WorkLane.Unknown)
            {
                throw new HostFault(HostErrorKind.CommandRejected, "A task moves to a known lane only.");
            }

            bool moved = Touch(item, it => Swap(it.Lane, lane, value => it.Lane = value));
            // A finished unblocking task unblocks the task it was linked to.
            if (moved && lane == WorkLane.Done && item.UnblocksItemId is { } blockedId && board.Items.Find(it => it.Id == blockedId) is { } blocked)
            {
                Unblock(blocked);
            }

            return moved;
        }

        public bool MoveTo(string itemId, WorkStatus status)
        {
            Item item = board.Find(itemId);
            BlockerKind? kind = status switch
            {
                WorkStatus.Blocked => BlockerKind.Dependency,
                WorkStatus.NeedsDecision => BlockerKind.Decision,
                WorkStatus.MeetingRequired => BlockerKind.Meeting,
                WorkStatus.Waiting => BlockerKind.Review,
                _ => null,
            };
            bool moved = Move(item, LaneOf(status));
            return kind is { } blockedBy && item.Blocker is null
                ? Block(item, new Blocker { Kind = blockedBy, Since = now }) | moved
                : moved;
        }

        public bool Text(string itemId, string title, string summary)
        {
            Item item = board.Find(itemId);
            if (string.IsNullOrWhiteSpace(title))
            {
                throw new HostFault(HostErrorKind.CommandRejected, "A task needs a title.");
            }

            return Touch(item, it => Swap(it.Title, title.Trim(), v => it.Title = v) | Swap(it.Summary, summary, v => it.Summary = v));
        }

        public bool Claim(string itemId, string actor)
        {
            Item item = board.Find(itemId);
            if (item.ClaimedBy is { } holder && holder != actor)
            {
                throw new HostFault(HostErrorKind.CommandRejected, "Someone else has taken this task.");
            }

            return Touch(item, it => Swap(it.ClaimedBy, actor, v => it.ClaimedBy = v));
        }

        public bool Delete(string itemId)
        {
            Item item = board.Find(itemId);
            return item.Lane == WorkLane.Done
                ? board.Items.Remove(item)
                : throw new HostFault(HostErrorKind.CommandRejected, "Only a done task can be deleted.");
        }

        public bool Assign(string itemId, IReadOnlyList<string> peopleIds)
        {
            Item item = board.Find(itemId);
            if (peopleIds.FirstOrDefault(id => board.People.All(person => person.Id != id)) is { } unknown)
            {
                throw new HostFault(HostErrorKind.PreconditionUnmet, $"There is no person \"{unknown}\".");
            }

            List<string> next = [.. peopleIds.Distinct()];
            return Touch(item, it =>
            {
                if (it.AffectedPeople.SequenceEqual(next)) return false;
                it.AffectedPeople = next;
                return true;
            });
        }

        /// <summary>A blocker that keeps its kind, words and who changes nothing; one that changes keeps its start.</summary>
        public bool Block(Item item, Blocker blocker) =>
            Touch(item, it =>
            {
                if (it.Blocker is { } old && (old.Kind, old.What, old.WhoPersonId, old.WhoText) == (blocker.Kind, blocker.What, blocker.WhoPersonId, blocker.WhoText))
                    return false;
                blocker.Since = it.Blocker?.Since ?? blocker.Since;
                it.Blocker = blocker;
                return true;
            });

        public bool Unblock(Item item) =>
            Touch(item, it =>
            {
                if (it.Blocker is null) return false;
                (it.Blocker, it.UnblockedAt) = (null, now);
                return true;
            });

        public bool Link(string taskId, string blockedItemId)
        {
            Item task = board.Find(taskId);
            Item blocked = board.Find(blockedItemId);
            if (task == blocked || blocked.Blocker is null)
            {
                throw new HostFault(HostErrorKind.PreconditionUnmet, "An unblocking task links to another, blocked task.");
            }

            return Touch(task, it => Swap(it.UnblocksItemId, blocked.Id, v => it.UnblocksItemId = v));
        }

        public bool Upsert(string? personId, string name, string role)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new HostFault(HostErrorKind.CommandRejected, "A person needs a name.");
            }

            Person? person = personId is null
                ? board.People.Find(p => string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
                : board.People.Find(p => p.Id == personId);
            if (person is null)
            {
                board.People.Add(new Person { Id = personId ?? board.NewId("person"), Name = name.Trim(), Role = role });
                return true;
            }

            return Swap(person.Name, name.Trim(), v => person.Name = v) | Swap(person.Role, role, v => person.Role = v);
        }

        public bool Rename(string personId, string name)
        {
            Person person = board.People.Find(p => p.Id == personId)
                ?? throw new HostFault(HostErrorKind.PreconditionUnmet, $"There is no person \"{personId}\".");
            return !string.IsNullOrWhiteSpace(name)
                ? Swap(person.Name, name.Trim(), v => person.Name = v)
                : throw new HostFault(HostErrorKind.CommandRejected, "A person needs a name.");
        }

        public bool Assume(string title, string description, IReadOnlyList<string> itemIds, IReadOnlyList<string> people, string? createdBy)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                throw new HostFault(HostErrorKind.CommandRejected, "An assumption needs a title.");
            }

            foreach (string itemId in itemIds)
            {
                board.Find(itemId).Events.Add(commandId);
            }

            board.Assumptions.Add(new Assumption
            {
                Id = board.NewId("assumption"),
                Title = title.Trim(),
                Description = description,
                ItemIds = [.. itemIds],
                AffectedPeople = [.. people],
                CreatedBy = createdBy,
                CreatedAt = now,
            });
            return true;
        }

        private Assumption FindAssumption(string id) =>
            board.Assumptions.Find(a => a.Id == id) ?? throw new HostFault(HostErrorKind.PreconditionUnmet, $"There is no assumption \"{id}\".");

        public bool Settle(string assumptionId, string state, string note)
        {
            Assumption assumption = FindAssumption(assumptionId);
            if (assumption.State == "resolved")
            {
                throw new HostFault(HostErrorKind.PreconditionUnmet, "This assumption is settled already.");
            }

            (assumption.State, assumption.Note) = (state, note);
            return true;
        }

        public bool Remark(string assumptionId, string by, string text)
        {
            Assumption assumption = FindAssumption(assumptionId);
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new HostFault(HostErrorKind.CommandRejected, "A comment needs words.");
            }

            assumption.Comments.Add(new Comment { By = by, Text = text, At = now });
            return true;
        }

        /// <summary>The sample workspace: loaded into an empty board only.</summary>
        public bool LoadSample()
        {
            if (board.Items.Count > 0 || board.People.Count > 0)
            {
                return false;
            }

            foreach ((string name, string role) in new[] { ("Ada", "Engineer"), ("Grace", "Product"), ("Linus", "Design") })
            {
                Upsert(null, name, role);
            }

            Create("Draft the launch plan", "Outline what ships first.", "Ask Grace for the scope.", WorkLane.InProgress, null);
            Create("Sign off the pricing", "Pricing waits on a decision.", "Book a call with Grace.", WorkLane.Backlog,
                new Blocker { Kind = BlockerKind.Decision, What = "Which tier ships first", WhoPersonId = board.People[1].Id, Since = now });
            Create("Sketch the onboarding", "First screens for new people.", "", WorkLane.Backlog, null);
            Link(board.Items[0].Id, board.Items[1].Id);
            Assign(board.Items[1].Id, [board.People[0].Id]);
            Assume("Customers pay monthly", "Pricing assumes monthly billing.", [board.Items[1].Id], [board.People[0].Id], null);
            (board.ViewerPersonId, board.ViewerBy) = (board.People[0].Id, ViewerResolution.SampleFallbackPerson);
            return true;
        }
    }
}
