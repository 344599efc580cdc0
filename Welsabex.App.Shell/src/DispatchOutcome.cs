/*
 * Models a dispatch result as either Applied or Refused, and Match turns either case into one
 * value by calling the function for that case.
 */
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

public abstract record DispatchOutcome
{
    /// <summary>
    /// The private constructor keeps Applied and Refused as the only subtypes.
    /// </summary>
    private DispatchOutcome()
    {
    }

    public sealed record Applied(bool? Changed)
        : DispatchOutcome
    {
        public string? CreatedItemId { get; init; }

        public override T Match<T>(
            Func<Applied, T> applied,
            Func<BoundaryError, T> refused) => applied(this);
    }

    public sealed record Refused(BoundaryError Error) : DispatchOutcome
    {
        /// <summary>
        /// The refused callback gets only the error, not the record.
        /// </summary>
        public override T Match<T>(
            Func<Applied, T> applied,
            Func<BoundaryError, T> refused) => refused(Error);
    }

    public abstract T Match<T>(
        Func<Applied, T> applied,
        Func<BoundaryError, T> refused);
}
