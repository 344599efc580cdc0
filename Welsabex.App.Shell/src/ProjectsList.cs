using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// Everything the Projects sidebar needs to render: which invitations
/// exist (so the Invitations row appears and carries its count), the
/// shared workspaces grouped by owner, which Local workspaces failed
/// their open probe (shown in the flat Recently Deleted section rather
/// than inside any user's work), and which shared workspaces the
/// owner-admin deleted on the server (suspended, shown in that same
/// flat section rather than as clutter next to everyone's live work).
///
/// A plain composition of its inputs -- no local cache -- so the
/// sidebar's order is owned in exactly one place: invitations first
/// (shown only while pending ones exist), then each owner group's
/// workspaces in order, then the Recently Deleted section (shown only
/// while it has entries).
/// </summary>
public sealed record ProjectsPaneList(int InvitationCount,
                                      IReadOnlyList<WorkspaceOwnerGroup> Groups,
                                      IReadOnlyList<SharedWorkspaceSummary> DeletedShared,
                                      IReadOnlyList<string> DeletedLocal)
{
    /// <summary>Pending invitations -- the Invitations row is present
    /// exactly when this is positive, count badge carrying the number.</summary>
    public bool ShowsInvitations => InvitationCount > 0;

    /// <summary>Entries across both surviving-content zones of the
    /// Recently Deleted section (deleted shared + deleted local).</summary>
    public int RecentlyDeletedCount => DeletedShared.Count + DeletedLocal.Count;

    /// <summary>The Recently Deleted section header exists exactly
    /// when at least one of its two zones has entries -- the section
    /// disappears wholesale once both zones are empty.</summary>
    public bool ShowsRecentlyDeleted => RecentlyDeletedCount > 0;

    /// <summary>Rows in sidebar order -- the single authority for
    /// what ↑/↓ steps through so the selection can't drift from the
    /// renderer. Zones follow conditional presence, so the order is
    /// whatever's present in this fixed sequence: Invitations;
    /// shared-by-owner; then Recently Deleted.</summary>
    public IReadOnlyList<ProjectsPaneSelection> Order
    {
        // With no invitations, no groups and nothing deleted, the order is empty.
        get
        {
            List<ProjectsPaneSelection> rows = [];
            // Invitations is added only while pending ones exist, and always first.
            rows.AddRange(ShowsInvitations ? [ProjectsPaneSelection.Invitations.Instance] : []);
            // Example: 2 invitations, owner A with w1 and w2, owner B with w3, one deleted local
            // path gives Invitations, w1, w2, w3, RecentlyDeleted. Deleted items get no rows of
            // their own.
            rows.AddRange(Groups.SelectMany(group => group.Workspaces)
                                .Select(workspace => new ProjectsPaneSelection.Project(workspace.Id)));
            // The whole section is one row, added only while either zone has entries, and always
            // last.
            rows.AddRange(ShowsRecentlyDeleted ? [ProjectsPaneSelection.RecentlyDeleted.Instance] : []);
            // Rebuilt on every read, so it follows the current inputs and never returns a list
            // shared with another read.
            return [.. rows];
        }
    }

    /// <summary>The shared project row behind <paramref name="selection"/>,
    /// or null when it isn't a row anywhere in this list (non-project,
    /// or stale after a refetch).</summary>
    public SharedWorkspaceSummary? Workspace(ProjectsPaneSelection selection) =>
        selection is ProjectsPaneSelection.Project project
            ? Groups.SelectMany(group => group.Workspaces)
                    .FirstOrDefault(workspace => workspace.Id == project.WorkspaceId)
            : null;

    /// <summary>Value equality over the lists' contents rather than
    /// their references, so a refetch with the same rows compares equal.</summary>
    public bool Equals(ProjectsPaneList? other) =>
        other is not null
        && InvitationCount == other.InvitationCount
        && Groups.SequenceEqual(other.Groups)
        && DeletedShared.SequenceEqual(other.DeletedShared)
        && DeletedLocal.SequenceEqual(other.DeletedLocal, StringComparer.Ordinal);

    /// <summary>
    /// Hashing only the counts stays consistent with Equals, since equal lists always have equal
    /// counts. Lists with the same counts but different rows collide and fall back to Equals.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(InvitationCount, Groups.Count, DeletedShared.Count, DeletedLocal.Count);
}

/// <summary>
/// The detail area's focus while a sidebar row is active. A closed
/// hierarchy: one case per row that can be active, and exactly one
/// selection drives the whole pane. Project is keyed on the workspace
/// summary itself: the sidebar's row data IS the summary, so the detail
/// reads the same record the row rendered.
/// </summary>
public abstract record ProjectsPaneDetail
{
    /// <summary>
    /// A private constructor means only the nested records can derive, which keeps the set of cases
    /// closed.
    /// </summary>
    private ProjectsPaneDetail()
    {
    }

    /// <summary>
    /// The shared invitation inbox -- what the Invitations sidebar row shows.
    /// </summary>
    public sealed record Invitations : ProjectsPaneDetail
    {
        /// <summary>
        /// Private so that Instance is the only Invitations value.
        /// </summary>
        private Invitations()
        {
        }

        public static Invitations Instance { get; } = new();
    }

    /// <summary>
    /// A shared Project's own node, rendered from the summary the list
    /// already holds.
    /// </summary>
    public sealed record Project(SharedWorkspaceSummary Workspace) : ProjectsPaneDetail;

    /// <summary>
    /// The Recently Deleted node: the deleted shared workspaces and the
    /// local residue this pane groups.
    /// </summary>
    public sealed record RecentlyDeleted : ProjectsPaneDetail
    {
        private RecentlyDeleted()
        {
        }

        public static RecentlyDeleted Instance { get; } = new();
    }

    /// <summary>
    /// No active sidebar item -- rendered defensively (a stale detail
    /// must not crash the render).
    /// </summary>
    public sealed record Empty : ProjectsPaneDetail
    {
        private Empty()
        {
        }

        public static Empty Instance { get; } = new();
    }
}
