using System;

namespace Welsabex.App.Shell;

/// <summary>Whether a shared-project creation is idle, running for one account, or finished for one account with its outcome.</summary>
public abstract record SharedProjectCreationState
{
    /// <summary>
    /// A private constructor limits subclasses to the nested records below, so the three Match arms
    /// cover every state.
    /// </summary>
    private SharedProjectCreationState()
    {
    }

    /// <summary>Picks the arm matching this state.</summary>
    public abstract T Match<T>(Func<T> idle, Func<Working, T> working, Func<Finished, T> finished);

    /// <summary>Whether this state is a creation running or finished for the given account.</summary>
    public bool BelongsTo(Guid account) => Match(
        () => false,
        running => running.Account == account,
        ended => ended.Account == account);

    /// <summary>No creation is running.</summary>
    public sealed record Idle : SharedProjectCreationState
    {
        /// <summary>
        /// Private, so Instance is the one Idle value.
        /// </summary>
        private Idle()
        {
        }

        /// <summary>The single idle state.</summary>
        public static Idle Instance { get; } = new();

        public override T Match<T>(Func<T> idle, Func<Working, T> working, Func<Finished, T> finished) => idle();
    }

    /// <summary>A creation is running for the account.</summary>
    public sealed record Working(Guid Account) : SharedProjectCreationState
    {
        /// <summary>
        /// Passes itself so the arm can read Account without a cast.
        /// </summary>
        public override T Match<T>(Func<T> idle, Func<Working, T> working, Func<Finished, T> finished) => working(this);
    }

    /// <summary>A creation finished for the account with its outcome.</summary>
    public sealed record Finished(Guid Account, SharedProjectCreationOutcome Outcome) : SharedProjectCreationState
    {
        public override T Match<T>(Func<T> idle, Func<Working, T> working, Func<Finished, T> finished) => finished(this);
    }
}
