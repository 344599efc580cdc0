namespace Welsabex.App.Shell;

// The outcome of checking the running app's mark record. Opened: the mark is free. Raised: the mark is
// held, with the previous recorded release. Refused: the check was refused, with its Refusal.
// CouldNotCheck: the mark could not be checked, with a detail.
public abstract record MarkCheck
{
    /// <summary>
    /// The private constructor keeps the four nested records the only subtypes, so Match always has
    /// a handler for every case.
    /// </summary>
    private MarkCheck()
    {
    }

    public abstract T Match<T>(Func<T> opened, Func<Raised, T> raised, Func<Refusal, T> refused, Func<string, T> couldNotCheck);

    public sealed record Opened : MarkCheck
    {
        /// <summary>
        /// Opened carries no data, so one shared instance serves every caller.
        /// </summary>
        public static Opened Instance { get; } = new();

        public override T Match<T>(Func<T> opened, Func<Raised, T> raised, Func<Refusal, T> refused, Func<string, T> couldNotCheck)
            => opened();
    }

    public sealed record Raised(RecordedRelease Previous) : MarkCheck
    {
        /// <summary>
        /// Hands the whole Raised record to the handler, not just Previous.
        /// </summary>
        public override T Match<T>(Func<T> opened, Func<Raised, T> raised, Func<Refusal, T> refused, Func<string, T> couldNotCheck)
            => raised(this);
    }

    public sealed record Refused(Refusal Why) : MarkCheck
    {
        public override T Match<T>(Func<T> opened, Func<Raised, T> raised, Func<Refusal, T> refused, Func<string, T> couldNotCheck)
            => refused(Why);
    }

    public sealed record CouldNotCheck(string Detail) : MarkCheck
    {
        public override T Match<T>(Func<T> opened, Func<Raised, T> raised, Func<Refusal, T> refused, Func<string, T> couldNotCheck)
            => couldNotCheck(Detail);
    }
}
