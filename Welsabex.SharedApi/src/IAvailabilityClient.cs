/*
 * Lists the signed-in person's own availability declarations and a workspace's declarations, and
 * creates, updates or removes one declaration by id.
 */
namespace Welsabex.SharedApi;

/// <summary>Reads and writes availability declarations.</summary>
public interface IAvailabilityClient
{
    Task<IReadOnlyList<AvailabilityDeclaration>> ListMineAsync(
        Uri baseUrl, string token, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns AvailabilityEntry rows, which carry the member's user id and display name but no
    /// declaration id.
    /// </summary>
    Task<IReadOnlyList<AvailabilityEntry>> ListWorkspaceAsync(
        Uri baseUrl, string token, Guid workspaceId,
        CancellationToken cancellationToken = default);

    /// <param name="id">An update's id; null creates one.</param>
    Task<AvailabilityDeclaration> SaveAsync(
        Uri baseUrl, string token, Guid? id, AvailabilityRequest declaration,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a declaration Id such as ListMineAsync or SaveAsync return.
    /// </summary>
    Task RemoveAsync(Uri baseUrl, string token, Guid id,
        CancellationToken cancellationToken = default);
}
