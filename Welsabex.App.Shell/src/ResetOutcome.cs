namespace Welsabex.App.Shell;

/// <summary>The outcome of clearing the release mark (<see cref="ReleaseMarkFile.ResetAsync"/>).</summary>
public abstract record ResetOutcome
{
    /// <summary>
    /// Only the two nested records can derive, so Match covers every outcome.
    /// </summary>
    private ResetOutcome()
    {
    }

    public abstract T Match<T>(Func<T> proceed, Func<string, T> refused);

    /// <summary>
    /// The form App.cs calls, where each handler returns the step to run: a lambda that returns a
    /// lambda gives Match&lt;T&gt; no type to infer.
    /// </summary>
    public Action Match(Func<Action> proceed, Func<string, Action> refused) => Match<Action>(proceed, refused);

    /// <summary>Reset: the mark is cleared, and the workspace may open.</summary>
    public sealed record Reset : ResetOutcome
    {
        /// <summary>
        /// Reset holds no data, so callers share this one instance.
        /// </summary>
        public static Reset Instance { get; } = new();

        public override T Match<T>(Func<T> proceed, Func<string, T> refused)
            => proceed();
    }

    /// <summary>NotReset: the mark was not cleared; Detail says why.</summary>
    public sealed record NotReset(string Detail) : ResetOutcome
    {
        public override T Match<T>(Func<T> proceed, Func<string, T> refused)
            => refused(Detail);
    }
}
