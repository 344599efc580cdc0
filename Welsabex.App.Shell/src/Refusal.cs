namespace Welsabex.App.Shell;

/// <summary>
/// Why this copy will not open the workspace: a newer release has opened it, or the release mark
/// could not be read. <see cref="Own"/> is this copy's version.
/// </summary>
public abstract record Refusal
{
    /// <summary>
    /// The private constructor keeps the cases to the two nested records, which Match relies on.
    /// </summary>
    private Refusal(ReleaseVersion own) => Own = own;

    public ReleaseVersion Own { get; }

    /// <summary>The mark records <see cref="Recorded"/>, a release after this one.</summary>
    public sealed record Newer(ReleaseVersion Own, ReleaseVersion Recorded) : Refusal(Own)
    {
        public override T Match<T>(Func<Newer, T> newer, Func<Unreadable, T> unreadable) => newer(this);
    }

    /// <summary>The mark is there but could not be read; <see cref="Reason"/> says why.</summary>
    public sealed record Unreadable(ReleaseVersion Own, string Reason) : Refusal(Own)
    {
        public override T Match<T>(Func<Newer, T> newer, Func<Unreadable, T> unreadable) => unreadable(this);
    }

    public abstract T Match<T>(Func<Newer, T> newer, Func<Unreadable, T> unreadable);
}
