namespace Welsabex.App.Shell;

/// <summary>When the task editor's draft gets committed: not at all, right away, or after a window
/// while the edited card is still the selected one.</summary>
public abstract record CommitTiming
{
    /// <summary>
    /// The private constructor means only the nested records can derive from CommitTiming, so Match
    /// always covers every case.
    /// </summary>
    private CommitTiming() { }

    public abstract T Match<T>(Func<T> nothing, Func<T> now, Func<string, TimeSpan, T> after);

    public static CommitTiming For(ShellState state, TimeSpan localWindow)
    {
        ArgumentNullException.ThrowIfNull(state);
        // A draft is only considered when it owes a commit or hands back; either flag is enough.
        // With no draft, the answer is always Nothing.
        if ((!state.DraftOwes && !state.DraftHandsBack) || state.Draft is not { } draft)
            return Nothing.Instance;
        // Only a draft that isn't due and whose card is still selected waits. A due draft, or one
        // whose card lost selection, commits now.
        return !draft.Due && draft.ItemId == state.SelectedCardId
            ? new After(draft.ItemId, state.EditCommitWindow(localWindow))
            : Now.Instance;
    }

    /// <summary>No draft owes a commit.</summary>
    public sealed record Nothing : CommitTiming
    {
        public static Nothing Instance { get; } = new();

        public override T Match<T>(Func<T> nothing, Func<T> now, Func<string, TimeSpan, T> after) =>
            nothing();
    }

    /// <summary>Commit the draft straight away.</summary>
    public sealed record Now : CommitTiming
    {
        public static Now Instance { get; } = new();

        public override T Match<T>(Func<T> nothing, Func<T> now, Func<string, TimeSpan, T> after) =>
            now();
    }

    /// <summary>Commit the draft for <paramref name="ItemId"/> once <paramref name="Window"/> has passed.</summary>
    public sealed record After(string ItemId, TimeSpan Window) : CommitTiming
    {
        public override T Match<T>(Func<T> nothing, Func<T> now, Func<string, TimeSpan, T> after) =>
            after(ItemId, Window);
    }
}
