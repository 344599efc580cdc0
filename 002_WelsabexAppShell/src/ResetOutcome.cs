namespace Welsabex.App.Shell;

/// <summary>The outcome of clearing a guard's Raised mark back to Opened.</summary>
public abstract record ResetOutcome
{
    /// <summary>
    /// Only the two nested records can derive, so Match covers every outcome.
    /// </summary>
    private ResetOutcome()
    {
    }

    public abstract T Match<T>(Func<T> reset, Func<string, T> notReset);

    /// <summary>Reset: the mark is Opened.</summary>
    public sealed record Reset : ResetOutcome
    {
        /// <summary>
        /// Reset holds no data, so callers share this one instance.
        /// </summary>
        public static Reset Instance { get; } = new();

        public override T Match<T>(Func<T> reset, Func<string, T> notReset)
            => reset();
    }

    /// <summary>NotReset: the mark was not cleared; Detail says why.</summary>
    public sealed record NotReset(string Detail) : ResetOutcome
    {
        public override T Match<T>(Func<T> reset, Func<string, T> notReset)
            => notReset(Detail);
    }
}
