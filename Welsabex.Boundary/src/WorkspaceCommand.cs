/*
 * Represents one workspace command as a record with a nullable payload property for each command
 * kind, each bound to its own JSON name. The constructor and init accessors are internal, so code
 * in other assemblies cannot call new or set payloads itself and uses the static For methods
 * instead. Each of those methods fills exactly one payload and leaves the others null. The
 * assumption factories check their arguments first and take the author or actor ID from the viewer
 * through Author. NewCommandId supplies fresh IDs, and CreateCommandId reads the ID back from
 * whichever creation payload is set.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// As a sealed record it compares by value, so two commands are equal when each payload property is
/// equal under that payload type's own equality.
/// </summary>
public sealed record WorkspaceCommand
{
    /// <summary>
    /// Keeping this internal means construction outside the assembly goes through the factories
    /// below, which keep the one-payload-per-command shape.
    /// </summary>
    internal WorkspaceCommand()
    {
    }

    /// <summary>
    /// Every payload property starts null; a factory sets only the one matching its command, and
    /// the rest stay null.
    /// </summary>
    [JsonPropertyName("assignAffectedPeople")]
    public AssignAffectedPeoplePayload? AssignAffectedPeople { get; internal init; }

    [JsonPropertyName("claimWorkItem")]
    public ClaimWorkItemPayload? ClaimWorkItem { get; internal init; }

    [JsonPropertyName("releaseWorkItem")]
    public ReleaseWorkItemPayload? ReleaseWorkItem { get; internal init; }

    [JsonPropertyName("clearBlocker")]
    public ClearBlockerPayload? ClearBlocker { get; internal init; }

    [JsonPropertyName("createAssumption")]
    public CreateAssumptionPayload? CreateAssumption { get; internal init; }

    [JsonPropertyName("resolveAssumption")]
    public ResolveAssumptionPayload? ResolveAssumption { get; internal init; }

    [JsonPropertyName("challengeAssumption")]
    public ChallengeAssumptionPayload? ChallengeAssumption { get; internal init; }

    [JsonPropertyName("commentOnAssumption")]
    public CommentOnAssumptionPayload? CommentOnAssumption { get; internal init; }

    [JsonPropertyName("clearCompletedWorkItems")]
    public ClearCompletedWorkItemsPayload? ClearCompletedWorkItems { get; internal init; }

    [JsonPropertyName("createWorkItem")]
    public CreateWorkItemPayload? CreateWorkItem { get; internal init; }

    [JsonPropertyName("createWorkItemInLane")]
    public CreateWorkItemInLanePayload? CreateWorkItemInLane { get; internal init; }

    [JsonPropertyName("createWorkItemInLaneWithBlocker")]
    public CreateWorkItemInLaneWithBlockerPayload? CreateWorkItemInLaneWithBlocker { get; internal init; }

    [JsonPropertyName("deleteCompletedWorkItem")]
    public DeleteCompletedWorkItemPayload? DeleteCompletedWorkItem { get; internal init; }

    [JsonPropertyName("linkUnblockingTask")]
    public LinkUnblockingTaskPayload? LinkUnblockingTask { get; internal init; }

    [JsonPropertyName("loadSampleWorkspace")]
    public LoadSampleWorkspacePayload? LoadSampleWorkspace { get; internal init; }

    [JsonPropertyName("moveItem")]
    public MoveItemPayload? MoveItem { get; internal init; }

    [JsonPropertyName("moveItemToLane")]
    public MoveItemToLanePayload? MoveItemToLane { get; internal init; }

    [JsonPropertyName("updateBlockerFields")]
    public UpdateBlockerFieldsPayload? UpdateBlockerFields { get; internal init; }

    [JsonPropertyName("updateSuggestedRecovery")]
    public UpdateSuggestedRecoveryPayload? UpdateSuggestedRecovery { get; internal init; }

    [JsonPropertyName("upsertPerson")]
    public UpsertPersonPayload? UpsertPerson { get; internal init; }

    [JsonPropertyName("renamePerson")]
    public RenamePersonPayload? RenamePerson { get; internal init; }

    [JsonPropertyName("updateWorkItemText")]
    public UpdateWorkItemTextPayload? UpdateWorkItemText { get; internal init; }

    /// <summary>
    /// The "D" format gives 36 characters: 32 lowercase hex digits in 8-4-4-4-12 groups joined by
    /// hyphens, with no braces.
    /// </summary>
    public static string NewCommandId() => Guid.NewGuid().ToString("D");

    public static WorkspaceCommand ForLoadSampleWorkspace(string commandId) => new()
    {
        LoadSampleWorkspace = new LoadSampleWorkspacePayload { CommandId = commandId },
    };

    /// <summary>
    /// The status enum is passed through unchecked here, unlike the guarded outcome and challenge
    /// type in the assumption factories.
    /// </summary>
    internal static WorkspaceCommand ForMoveItem(string commandId, string itemId, WorkStatus status) => new()
    {
        MoveItem = new MoveItemPayload
        {
            CommandId = commandId,
            ItemId = itemId,
            Status = status,
        },
    };

    internal static WorkspaceCommand ForMoveItemToLane(string commandId, string itemId, WorkLane lane) => new()
    {
        MoveItemToLane = new MoveItemToLanePayload
        {
            CommandId = commandId,
            ItemId = itemId,
            Lane = lane,
        },
    };

    /// <summary>
    /// The caller supplies all four text fields; none of them is checked for null or blank here.
    /// </summary>
    internal static WorkspaceCommand ForCreateWorkItem(
        string commandId,
        string title,
        string summary,
        WorkStatus status,
        string suggestedRecovery) => new()
        {
            CreateWorkItem = new CreateWorkItemPayload
            {
                CommandId = commandId,
                Status = status,
                SuggestedRecovery = suggestedRecovery,
                Summary = summary,
                Title = title,
            },
        };

    /// <summary>
    /// Checks the lane variant first, then the lane-with-blocker variant, then the plain create,
    /// and returns the first ID found. It is null for any other command, such as one built by
    /// ForMoveItem.
    /// </summary>
    public string? CreateCommandId() =>
        CreateWorkItemInLane?.CommandId ??
        CreateWorkItemInLaneWithBlocker?.CommandId ??
        CreateWorkItem?.CommandId;

    /// <summary>
    /// The return is null only when the title is blank; null arguments throw ArgumentNullException.
    /// The one itemId becomes the only entry in LinkedWorkItemIds.
    /// </summary>
    public static WorkspaceCommand? ForCreateAssumption(
        string commandId,
        ViewerProjection? viewer,
        string itemId,
        string title,
        string description,
        IReadOnlyList<string> affectedPersonIds)
    {
        ArgumentNullException.ThrowIfNull(commandId);
        ArgumentNullException.ThrowIfNull(itemId);
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(description);
        ArgumentNullException.ThrowIfNull(affectedPersonIds);
        // A title made only of whitespace, such as "   ", trims to length 0 and yields null rather
        // than an exception. The title is still stored untrimmed when it passes, and an empty
        // description is allowed.
        if (title.Trim().Length == 0)
        {
            return null;
        }

        return new()
        {
            CreateAssumption = new CreateAssumptionPayload
            {
                AffectedPersonIds = affectedPersonIds,
                CommandId = commandId,
                CreatedBy = Author(viewer),
                Description = description,
                LinkedWorkItemIds = [itemId],
                Title = title,
            },
        };
    }

    /// <summary>
    /// The property pattern needs a non-null viewer, IsAccountGrounded set to true, a non-null
    /// Person and a Person.Id of length at least 1. For example, a viewer with a person ID "p1" but
    /// IsAccountGrounded false gives null. A null result leaves CreatedBy or ActorId null in the
    /// payload.
    /// </summary>
    private static string? Author(ViewerProjection? viewer)
    {
        return viewer is { IsAccountGrounded: true, Person.Id: { Length: > 0 } } activeViewer
            ? activeViewer.Person.Id
            : null;
    }

    /// <summary>
    /// Although the return type is nullable, this method has no path that returns null.
    /// </summary>
    public static WorkspaceCommand? ForResolveAssumption(
        string commandId,
        ViewerProjection? viewer,
        string assumptionId,
        AssumptionResolutionOutcome outcome,
        string note)
    {
        ArgumentNullException.ThrowIfNull(commandId);
        ArgumentNullException.ThrowIfNull(assumptionId);
        ArgumentNullException.ThrowIfNull(note);
        // The outcome is handed to WireEnumGuard.RefuseUnspellable together with the Unknown
        // member and the parameter name before the payload is built.
        WireEnumGuard.RefuseUnspellable(outcome, AssumptionResolutionOutcome.Unknown, nameof(outcome));
        return new()
        {
            ResolveAssumption = new ResolveAssumptionPayload
            {
                ActorId = Author(viewer),
                AssumptionId = assumptionId,
                CommandId = commandId,
                Note = note,
                Outcome = outcome,
            },
        };
    }

    /// <summary>
    /// Like ForResolveAssumption, it checks nulls and then the enum, and the actor comes from
    /// Author.
    /// </summary>
    public static WorkspaceCommand? ForChallengeAssumption(
        string commandId,
        ViewerProjection? viewer,
        string assumptionId,
        ChallengeType type,
        string reason)
    {
        ArgumentNullException.ThrowIfNull(commandId);
        ArgumentNullException.ThrowIfNull(assumptionId);
        ArgumentNullException.ThrowIfNull(reason);
        // The challenge type goes through the same guard, with ChallengeType.Unknown as the member
        // it refuses.
        WireEnumGuard.RefuseUnspellable(type, ChallengeType.Unknown, nameof(type));
        return new()
        {
            ChallengeAssumption = new ChallengeAssumptionPayload
            {
                ActorId = Author(viewer),
                AssumptionId = assumptionId,
                CommandId = commandId,
                Reason = reason,
                Type = type,
            },
        };
    }

    /// <summary>
    /// Only null checks apply, so an empty or whitespace comment is accepted as given.
    /// </summary>
    public static WorkspaceCommand? ForCommentOnAssumption(
        string commandId,
        ViewerProjection? viewer,
        string assumptionId,
        string comment)
    {
        ArgumentNullException.ThrowIfNull(commandId);
        ArgumentNullException.ThrowIfNull(assumptionId);
        ArgumentNullException.ThrowIfNull(comment);
        return new()
        {
            CommentOnAssumption = new CommentOnAssumptionPayload
            {
                ActorId = Author(viewer),
                AssumptionId = assumptionId,
                CommandId = commandId,
                Comment = comment,
            },
        };
    }

    internal static WorkspaceCommand ForCreateWorkItemInLane(
        string commandId,
        WorkLane lane,
        string title,
        string summary,
        string suggestedRecovery) => new()
        {
            CreateWorkItemInLane = new CreateWorkItemInLanePayload
            {
                CommandId = commandId,
                Lane = lane,
                SuggestedRecovery = suggestedRecovery,
                Summary = summary,
                Title = title,
            },
        };

    /// <summary>
    /// The blocker kind, who and what are sent in the same payload as the new item's fields, and
    /// neither enum is checked here.
    /// </summary>
    internal static WorkspaceCommand ForCreateWorkItemInLaneWithBlocker(
        string commandId,
        WorkLane lane,
        string title,
        string summary,
        string suggestedRecovery,
        BlockerKind blockerKind,
        BlockerWho blockerWho,
        string blockerWhat) => new()
        {
            CreateWorkItemInLaneWithBlocker = new CreateWorkItemInLaneWithBlockerPayload
            {
                BlockerKind = blockerKind,
                BlockerWhat = blockerWhat,
                BlockerWho = blockerWho,
                CommandId = commandId,
                Lane = lane,
                SuggestedRecovery = suggestedRecovery,
                Summary = summary,
                Title = title,
            },
        };

    /// <summary>
    /// Takes only an ID; the payload names no item.
    /// </summary>
    public static WorkspaceCommand ForClearCompletedWorkItems(string commandId) => new()
    {
        ClearCompletedWorkItems = new ClearCompletedWorkItemsPayload
        {
            CommandId = commandId,
        },
    };

    public static WorkspaceCommand ForClaimWorkItem(string commandId, string itemId) => new()
    {
        ClaimWorkItem = new ClaimWorkItemPayload
        {
            CommandId = commandId,
            ItemId = itemId,
        },
    };

    public static WorkspaceCommand ForReleaseWorkItem(string commandId, string itemId) => new()
    {
        ReleaseWorkItem = new ReleaseWorkItemPayload
        {
            CommandId = commandId,
            ItemId = itemId,
        },
    };

    /// <summary>
    /// Unlike ClearCompletedWorkItems, this payload names one item through itemId.
    /// </summary>
    public static WorkspaceCommand ForDeleteCompletedWorkItem(string commandId, string itemId) => new()
    {
        DeleteCompletedWorkItem = new DeleteCompletedWorkItemPayload
        {
            CommandId = commandId,
            ItemId = itemId,
        },
    };

    /// <summary>
    /// The peopleIds list goes into PeopleIds as passed, with no null check or removal of
    /// duplicates.
    /// </summary>
    public static WorkspaceCommand ForAssignAffectedPeople(
        string commandId,
        string itemId,
        IReadOnlyList<string> peopleIds) => new()
        {
            AssignAffectedPeople = new AssignAffectedPeoplePayload
            {
                CommandId = commandId,
                ItemId = itemId,
                PeopleIds = peopleIds,
            },
        };

    public static WorkspaceCommand ForClearBlocker(string commandId, string itemId) => new()
    {
        ClearBlocker = new ClearBlockerPayload
        {
            CommandId = commandId,
            ItemId = itemId,
        },
    };

    /// <summary>
    /// All three blocker fields are sent together, so a caller changing one must pass the current
    /// values of the others.
    /// </summary>
    public static WorkspaceCommand ForUpdateBlockerFields(
        string commandId,
        string itemId,
        BlockerKind kind,
        BlockerWho who,
        string what) => new()
        {
            UpdateBlockerFields = new UpdateBlockerFieldsPayload
            {
                CommandId = commandId,
                ItemId = itemId,
                Kind = kind,
                What = what,
                Who = who,
            },
        };

    public static WorkspaceCommand ForUpdateSuggestedRecovery(
        string commandId,
        string itemId,
        string suggestedRecovery) => new()
        {
            UpdateSuggestedRecovery = new UpdateSuggestedRecoveryPayload
            {
                CommandId = commandId,
                ItemId = itemId,
                SuggestedRecovery = suggestedRecovery,
            },
        };

    /// <summary>
    /// The two IDs fill separate fields, ItemId and BlockedItemId, so swapping the arguments
    /// produces a different link.
    /// </summary>
    public static WorkspaceCommand ForLinkUnblockingTask(
        string commandId,
        string itemId,
        string blockedItemId) => new()
        {
            LinkUnblockingTask = new LinkUnblockingTaskPayload
            {
                BlockedItemId = blockedItemId,
                CommandId = commandId,
                ItemId = itemId,
            },
        };

    /// <summary>
    /// The public overload always sends a null PersonId; only code in this assembly can supply one
    /// through the four-argument overload.
    /// </summary>
    public static WorkspaceCommand ForUpsertPerson(string commandId, string name, string role) =>
        ForUpsertPerson(commandId, personId: null, name, role);

    internal static WorkspaceCommand ForUpsertPerson(string commandId, string? personId, string name, string role) => new()
    {
        UpsertPerson = new UpsertPersonPayload
        {
            CommandId = commandId,
            Name = name,
            PersonId = personId,
            Role = role,
        },
    };

    /// <summary>
    /// Only the name is sent here; unlike ForUpsertPerson, the role is not part of this payload.
    /// </summary>
    public static WorkspaceCommand ForRenamePerson(string commandId, string personId, string name) => new()
    {
        RenamePerson = new RenamePersonPayload
        {
            CommandId = commandId,
            PersonId = personId,
            Name = name,
        },
    };

    /// <summary>
    /// Title and summary are always sent together, so updating one means passing the current value
    /// of the other.
    /// </summary>
    public static WorkspaceCommand ForUpdateWorkItemText(
        string commandId,
        string itemId,
        string title,
        string summary) => new()
        {
            UpdateWorkItemText = new UpdateWorkItemTextPayload
            {
                CommandId = commandId,
                ItemId = itemId,
                Summary = summary,
                Title = title,
            },
        };
}
