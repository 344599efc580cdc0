using Welsabex.Boundary;

namespace Welsabex.App.Shell;

// A customer's board gesture held while Welsabex works out WHO they are, stamped for the account
// and project it was made under.
public sealed record WaitingGesture
{
    /// <summary>
    /// Only In creates instances, so AccountId and ProjectId are never null here.
    /// </summary>
    private WaitingGesture(string accountId, string projectId, string named,
        Func<ShellState, WorkspaceCommand> rebuild, DrawnMove draws)
    {
        AccountId = accountId;
        ProjectId = projectId;
        Named = named;
        Rebuild = rebuild;
        Draws = draws;
    }

    // `null` when there is no signed-in account or no active project to make the edit under.
    // `Named` is what the customer asked for, so a gesture that was not made SAYS so.
    public static WaitingGesture? In(ShellState state, string named,
        Func<ShellState, WorkspaceCommand> rebuild, DrawnMove? draws = null)
    {
        // These checks run before the account and project checks, so a bad argument throws even
        // when no gesture could be made.
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(named);
        ArgumentNullException.ThrowIfNull(rebuild);
        var accountId = state.SignedInAccountId;
        var projectId = state.ActiveProjectId;
        // A missing account or project returns null rather than throwing. Callers must handle
        // that.
        if (accountId is null || projectId is null) { return null; }
        return new WaitingGesture(accountId, projectId, named, rebuild, draws);
    }

    public string AccountId { get; }

    public string ProjectId { get; }

    // The gesture in the customer's own words, so a refused save can still say what was lost.
    public string Named { get; }

    // The same gesture aimed at `state` — the board can have moved while it waited.
    public Func<ShellState, WorkspaceCommand> Rebuild { get; }

    // The drawn move this gesture belongs to, if any.
    public DrawnMove? Draws { get; }

    /// <summary>
    /// The notice keeps the gesture's own account and project, not the current ones, since either
    /// may have changed while it waited.
    /// </summary>
    public GestureNotice NoLongerApplies() => new(AccountId, ProjectId,
        Named + " wasn't made: the board changed while your edit was being saved. " +
        "Try it again if you still want it.");

    /// <summary>
    /// Used when an earlier edit was not saved, so this gesture was never sent.
    /// </summary>
    public GestureNotice EditDidNotLand() => new(AccountId, ProjectId,
        Named + " wasn't made, because the edit before it wasn't saved.");

    // “the task” when there is no title to quote.
    public static string Quoted(string? title) =>
        string.IsNullOrWhiteSpace(title) ? "the task" : "“" + title.Trim() + "”";
}

// The gesture Welsabex did NOT make, as a sentence for the customer, stamped for the account and
// project it was made under.
public sealed record GestureNotice(string AccountId, string ProjectId, string Text);
