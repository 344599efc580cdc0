using System.Collections.Frozen;

namespace Welsabex.App.Shell;

/// <summary>The rail pane. Team matters ride <c>WorkspaceEvent.TeamsChanged</c> when they are real; these are the transient UI around them.</summary>
/// <remarks>
/// Messages live per team, on the model rather than on the view, for the reason <see cref="TeamMembershipView"/> carries
/// its own errors: three failures can be up at once — creating, inviting, leaving — and one slot for them would drop the
/// others. The shape repeats on purpose; a second copy is cheaper than the bending that sharing this one would cost.
/// </remarks>
public sealed record TeamsPaneState
{
    public bool IsWorking
    {
        get;
        init;
    }

    /// <summary>The fields the create form reads.</summary>
    public TeamCreateDraft? Create
    {
        get;
        init;
    }

    /// <summary>Each team's composer, drafts left in place. Who a team names is not disposable, so switching away does not clear it.</summary>
    public FrozenDictionary<Guid, string> InviteDrafts
    {
        get;
        init;
    } = FrozenDictionary<Guid, string>.Empty;

    /// <summary>What each team's card says, where there is something to say.</summary>
    public FrozenDictionary<Guid, TeamCardMessage> Messages
    {
        get;
        init;
    } = FrozenDictionary<Guid, TeamCardMessage>.Empty;

    /// <summary>The team whose card is asking the one decision here that is not undoable.</summary>
    public Guid? ConfirmingLeave
    {
        get;
        init;
    }

    public static TeamsPaneState Initial { get; } = new();

    /// <summary>A team's composer text. A team this process has not seen shows an empty composer, not nothing.</summary>
    public string InviteDraft(Guid teamId) => InviteDrafts.GetValueOrDefault(teamId, string.Empty);

    /// <summary>
    /// Empty or null text removes the team's key instead of storing an empty string. InviteDraft
    /// still shows an empty composer through its default, and the dictionary holds only teams that
    /// have text.
    /// </summary>
    public TeamsPaneState WithInviteDraft(Guid teamId, string text) => this with
    {
        InviteDrafts = With(InviteDrafts, teamId, string.IsNullOrEmpty(text) ? null : text),
    };

    /// <summary>
    /// Goes through With as well, so setting a message equal to the current one keeps the same
    /// Messages instance.
    /// </summary>
    public TeamsPaneState WithMessage(Guid teamId, TeamCardMessage message) =>
        this with { Messages = With(Messages, teamId, message) };

    /// <summary>Drops what one team carries. The roster line is not here: the team went, so its row went, and there is no card left to hold one.</summary>
    public TeamsPaneState Forgetting(Guid teamId) => this with
    {
        InviteDrafts = With(InviteDrafts, teamId, null),
        Messages = With(Messages, teamId, null),
        ConfirmingLeave = ConfirmingLeave == teamId ? null : ConfirmingLeave,
    };

    /// <summary>
    /// The dictionary with <paramref name="key"/> set to <paramref name="value"/>, the same aliasing-safe way
    /// <see cref="TabContent.With{T}"/> does it: a null value forgets the key. Identical when nothing changes.
    /// </summary>
    private static FrozenDictionary<Guid, T> With<T>(FrozenDictionary<Guid, T> source, Guid key, T? value)
        where T : class
    {
        // Nothing to remove, or the stored value already equals the new one: the source comes back
        // as it is. A repeated identical edit then leaves the record's dictionary reference
        // unchanged. For example, setting draft "ab" twice copies only once.
        if (value is null ? !source.ContainsKey(key) : EqualityComparer<T>.Default.Equals(source.GetValueOrDefault(key), value))
        {
            return source;
        }

        // A FrozenDictionary cannot be changed in place, so every real change copies and refreezes
        // the whole map. The cost grows with the number of teams held.
        Dictionary<Guid, T> mutated = source.ToDictionary();
        if (value is null)
        {
            mutated.Remove(key);
        }
        else
        {
            mutated[key] = value;
        }

        return mutated.ToFrozenDictionary();
    }
}
