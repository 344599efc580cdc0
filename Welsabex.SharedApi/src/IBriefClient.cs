namespace Welsabex.SharedApi;

/// <summary>Brief reads, section saves, settings, task placement and the sprint life cycle.</summary>
public interface IBriefClient
{
    Task<BriefRead> ReadBriefAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, CancellationToken cancellationToken = default);

    /// <param name="sections">The sections to overwrite — the caller holds the full text.</param>
    /// <param name="reason">Optional one-line why.</param>
    Task WriteSectionsAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, Guid commandId, long baseRevision, IReadOnlyList<BriefSection> sections, string? reason, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every write here takes a caller-minted commandId. BriefCode includes IdempotencyConflict for
    /// commands that collide.
    /// </summary>
    Task<BriefWriteResult> StartSprintAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, Guid commandId, SprintStart start, CancellationToken cancellationToken = default);

    /// <summary>
    /// Edit, end and reopen address the sprint by sprintId. StartSprintAsync takes none because it
    /// creates the sprint.
    /// </summary>
    Task EditSprintAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, Guid sprintId, Guid commandId, SprintEdit edit, CancellationToken cancellationToken = default);

    Task EndSprintAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, Guid sprintId, Guid commandId, CancellationToken cancellationToken = default);

    Task ReopenSprintAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, Guid sprintId, Guid commandId, DateOnly? ends, CancellationToken cancellationToken = default);

    Task<BriefSettings> ReadSettingsAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Settings writes return a BriefWriteResult, like StartSprintAsync. The other writes return
    /// nothing.
    /// </summary>
    Task<BriefWriteResult> WriteSettingsAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, Guid commandId, BriefSettingsWrite write, CancellationToken cancellationToken = default);

    /// <param name="sprintId">The sprint to place the task in; null takes it out of any sprint.</param>
    Task SetTaskSprintAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, string taskId, Guid commandId, Guid? sprintId, CancellationToken cancellationToken = default);

    Task SetTaskKindAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, string taskId, Guid commandId, string kind, ExpectedKind expected, CancellationToken cancellationToken = default);
}
