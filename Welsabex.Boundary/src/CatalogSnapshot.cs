namespace Welsabex.Boundary;

/// <summary>
/// The projects Welsabex knows about, materialised from a host's catalog.
/// </summary>
public sealed record CatalogSnapshot
{
    /// <summary>
    /// Gets the projects Welsabex knows about.
    /// </summary>
    public required ProjectCatalog Catalog { get; init; }

    /// <summary>
    /// Gets a value indicating whether a changing operation made a
    /// difference, or <see langword="null" /> when the session reported none.
    ///
    /// Reported per operation, never read back from the catalog afterwards.
    /// </summary>
    public bool? Changed { get; init; }
}
