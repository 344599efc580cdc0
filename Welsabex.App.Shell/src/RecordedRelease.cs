using System;

namespace Welsabex.App.Shell;

/// <summary>
/// What the shell has recorded of the account's server release: nothing, a version, or a record
/// that could not be read.
/// </summary>
public abstract record RecordedRelease
{
    /// <summary>
    /// The private constructor keeps the cases to the three nested records, which Match relies on.
    /// </summary>
    private RecordedRelease() { }

    public sealed record None : RecordedRelease
    {
        /// <summary>
        /// One shared value; records compare by value, so a new None would equal it.
        /// </summary>
        public static None Instance { get; } = new();

        public override T Match<T>(Func<T> none, Func<ReleaseVersion, T> at, Func<string, T> unreadable) => none();
    }

    /// <summary>A readable record.</summary>
    public sealed record At(ReleaseVersion Version) : RecordedRelease
    {
        public override T Match<T>(Func<T> none, Func<ReleaseVersion, T> at, Func<string, T> unreadable) => at(Version);
    }

    /// <summary>
    /// Present but not readable: nothing is claimed from it beyond <see cref="Reason"/>.
    /// </summary>
    public sealed record Unreadable(string Reason) : RecordedRelease
    {
        public override T Match<T>(Func<T> none, Func<ReleaseVersion, T> at, Func<string, T> unreadable) => unreadable(Reason);
    }

    public abstract T Match<T>(Func<T> none, Func<ReleaseVersion, T> at, Func<string, T> unreadable);
}
