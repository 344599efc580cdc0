/*
 * Models the state of loading a project catalog: still loading, ready with a ProjectCatalog, or
 * failed with a BoundaryError. The private constructor limits the cases to the three nested
 * records, and Match makes callers supply a handler for each state.
 */
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

public abstract record CatalogCondition
{
    private CatalogCondition()
    {
    }

    public abstract T Match<T>(
        Func<T> loading,
        Func<ProjectCatalog, T> ready,
        Func<BoundaryError, T> failed);

    public sealed record Loading : CatalogCondition
    {
        /// <summary>
        /// Loading carries no data, so one shared instance can serve every use.
        /// </summary>
        public static Loading Instance { get; } = new();

        public override T Match<T>(
            Func<T> loading,
            Func<ProjectCatalog, T> ready,
            Func<BoundaryError, T> failed) => loading();
    }

    public sealed record Ready(ProjectCatalog Catalog) : CatalogCondition
    {
        public override T Match<T>(
            Func<T> loading,
            Func<ProjectCatalog, T> ready,
            Func<BoundaryError, T> failed) => ready(Catalog);
    }

    public sealed record Failed(BoundaryError Error) : CatalogCondition
    {
        public override T Match<T>(
            Func<T> loading,
            Func<ProjectCatalog, T> ready,
            Func<BoundaryError, T> failed) => failed(Error);
    }
}
