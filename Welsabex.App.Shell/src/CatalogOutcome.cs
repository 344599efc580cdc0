/*
 * A closed result for catalog operations: the private constructor keeps Applied and Refused as the
 * only cases, and Match makes each caller handle both a snapshot and a boundary error.
 */
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

public abstract record CatalogOutcome
{
    private CatalogOutcome() { }

    public sealed record Applied(CatalogSnapshot Snapshot) : CatalogOutcome
    {
        public override T Match<T>(Func<CatalogSnapshot, T> applied, Func<BoundaryError, T> refused)
            => applied(Snapshot);
    }

    public sealed record Refused(BoundaryError Error) : CatalogOutcome
    {
        public override T Match<T>(Func<CatalogSnapshot, T> applied, Func<BoundaryError, T> refused)
            => refused(Error);
    }

    public abstract T Match<T>(Func<CatalogSnapshot, T> applied, Func<BoundaryError, T> refused);
}
