using System.Collections;
using System.Collections.Immutable;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>A blocker being authored: its kind, who is waited on (typed or chosen) and what for.</summary>
public sealed record BlockerFields(BlockerKind Kind, string Who, string? WhoPersonId, string What)
{
    /// <summary>The fields of a task's active blocker as the host read it; none without one.</summary>
    public static BlockerFields? Of(BlockerDetail? blocker) =>
        blocker is null ? null : new(blocker.Kind, RefusedEdit.WhoOf(blocker.Who!), blocker.Who?.Person?.Id, blocker.What);

    /// <summary>Who the blocker waits on, as the wire takes it: the chosen person, else the typed words.</summary>
    public BlockerWho WhoOnWire => WhoPersonId is { } id
        ? new BlockerWho { Person = new PersonReference { Id = id, DisplayName = Who } }
        : new BlockerWho { Text = Who.Length > 0 ? new BlockerWhoText { Value = Who } : null };
}

/// <summary>One assumption row being authored; <see cref="Id"/> is the row's identity while it is edited.</summary>
public sealed record AssumptionDraftRow(int Id, string Title, string Who, string? WhoPersonId)
{
    /// <summary>A row with no title says nothing and is not sent.</summary>
    public bool HasTitle => Title.Trim().Length > 0;
}

/// <summary>
/// The assumption rows a creator or an open task holds, in the order they were added. Each edit
/// returns a new value; an edit that changes nothing returns this instance.
/// </summary>
public sealed class AssumptionDrafts : IReadOnlyList<AssumptionDraftRow>
{
    private readonly ImmutableList<AssumptionDraftRow> _rows;
    private readonly int _nextId;

    private AssumptionDrafts(ImmutableList<AssumptionDraftRow> rows, int nextId)
    {
        _rows = rows;
        _nextId = nextId;
    }

    public static AssumptionDrafts Empty { get; } = new(ImmutableList<AssumptionDraftRow>.Empty, 1);

    public int Count => _rows.Count;

    public AssumptionDraftRow this[int index] => _rows[index];

    public IEnumerator<AssumptionDraftRow> GetEnumerator() => _rows.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Adds a blank row with a fresh identity.</summary>
    public AssumptionDrafts Added() =>
        new(_rows.Add(new AssumptionDraftRow(_nextId, string.Empty, string.Empty, null)), _nextId + 1);

    public AssumptionDrafts Removed(int rowId) =>
        _rows.FindIndex(row => row.Id == rowId) is var index and >= 0 ? new(_rows.RemoveAt(index), _nextId) : this;

    public AssumptionDrafts Titled(int rowId, string title) =>
        Edited(rowId, row => row with { Title = title ?? string.Empty });

    /// <summary>Typed text replaces any chosen person.</summary>
    public AssumptionDrafts TypedWho(int rowId, string who) =>
        Edited(rowId, row => row with { Who = who ?? string.Empty, WhoPersonId = null });

    public AssumptionDrafts PickedWho(int rowId, PersonPresentation person)
    {
        ArgumentNullException.ThrowIfNull(person);
        return Edited(rowId, row => row with { Who = person.Name, WhoPersonId = person.Id });
    }

    private AssumptionDrafts Edited(int rowId, Func<AssumptionDraftRow, AssumptionDraftRow> edit)
    {
        var index = _rows.FindIndex(row => row.Id == rowId);
        if (index < 0)
        {
            return this;
        }

        var next = edit(_rows[index]);
        return next == _rows[index] ? this : new(_rows.SetItem(index, next), _nextId);
    }
}

/// <summary>The title and summary of a task as typed in the editor.</summary>
public sealed record TaskEditorText(string Title, string Summary)
{
    /// <summary>Whether the title has text once trimmed.</summary>
    public bool HasTitle => Title.Trim().Length > 0;

    /// <summary>The text as it is saved: the title trimmed, the summary without trailing white space.</summary>
    public TaskEditorText Stored() => new(Title.Trim(), Summary.TrimEnd());
}

/// <summary>
/// What the creator says about the sprint of the task it created: which item, the line it shows,
/// whether the task carried relationships, and whether the board can be asked to find it without a sprint.
/// </summary>
internal sealed record CreatorSprintStatus(string ItemId, string Line, bool CarriedRelationships, bool FindWithoutSprint);

/// <summary>An edit kept for one account, project and item.</summary>
public sealed record HeldEditKey(string AccountId, string ProjectId, string ItemId);

/// <summary>The notice for a refused or held edit, with the text the person can still copy.</summary>
public sealed record HeldEditNotice(HeldEditKey Key, string Message, string Text, bool Retryable);
