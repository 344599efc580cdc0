using System;
using System.Linq;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// The decisions the project sheet makes out of what the server reports. One axis
/// per pair of overloads: who sent the invite, whether this device still holds a
/// copy, whether nothing else is moving.
/// </summary>
public static class ProjectDetailRules
{
    /// <summary>
    /// The one sentence behind a refused transfer: a project is never left without
    /// an owner, so another member has to exist first.
    /// </summary>
    public const string InviteSomeoneFirst =
        "Invite someone first: ownership goes to another member.";

    /// <summary>The line shown for an invite that has not been accepted yet.</summary>
    public const string PendingInviteLine = "Invited";

    /// <summary>The role shown for an invite that has not been accepted yet.</summary>
    public const string PendingInviteRole = "Pending";

    /// <summary>
    /// The guidance shown against a project this device has not synced. The copy is
    /// <see cref="ProjectsPaneRules.Noun"/>-parameterized.
    /// </summary>
    public static string NotOnThisDevice(SettingsDevice device) =>
        $"This project isn't on this {ProjectsPaneRules.Noun(device)} yet.";

    /// <summary>The project-sheet actions the project earns for this device and viewer.</summary>
    /// <remarks>
    /// An owner transfers ownership away or deletes; any other member leaves. Move is
    /// open while nothing else is happening, to the owner as well as a member. On a
    /// project this device has not synced every action is shown but disabled, with
    /// <see cref="NotOnThisDevice"/> as the reason.
    /// </remarks>
    public static ProjectActions Actions(
        SharedWorkspaceSummary workspace,
        Guid? viewerUserId,
        bool hasLocalProject,
        bool isWorking,
        SettingsDevice device)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        // Either condition disables every item. The two differ only in the reason the item
        // carries.
        var blocked = !hasLocalProject || isWorking;

        // Without a local copy, every item is disabled with the not-on-this-device line, even
        // where the rule itself would allow it. With a copy, a reason appears only when the rule
        // refuses, so an item greyed out just because work is in flight carries no reason.
        ProjectActionItem Item(ProjectMenuActionKind kind, bool allowed = true, string? reason = null)
            => hasLocalProject
                ? new ProjectActionItem(kind, allowed && !blocked, allowed ? null : reason)
                : new ProjectActionItem(kind, false, NotOnThisDevice(device));

        // Computed for the owner too. The owner's list always holds Move, disabled with its reason
        // when refused, while a member's list drops Move entirely.
        var move = WorkspaceActionRules.MoveAffordance(workspace, viewerUserId);
        var moveItem = Item(ProjectMenuActionKind.Move, move.IsEnabled, move.DisabledReason);

        if (workspace.ViewerIsOwner)
        {
            // An unknown viewer makes this false, so Transfer shows the invite-first reason even
            // when other members exist.
            var transferable = viewerUserId is { } me
                && workspace.Members.Any(member => member.UserId != me);
            // The same instance is both the highlighted action and the last list entry, as Leave
            // is for a member.
            var destructive = Item(ProjectMenuActionKind.Delete);
            return new ProjectActions(destructive, [
                Item(ProjectMenuActionKind.Transfer, transferable, InviteSomeoneFirst),
                moveItem,
                destructive]);
        }

        var leave = WorkspaceActionRules.LeaveAffordance(workspace, viewerUserId);
        var leaveItem = Item(ProjectMenuActionKind.Leave, leave.IsEnabled, leave.DisabledReason);

        // Only the owner transfers or deletes; a member's menu is Leave, after Move where moving is allowed.
        return new ProjectActions(leaveItem, move.IsEnabled ? [moveItem, leaveItem] : [leaveItem]);
    }

    /// <summary>
    /// Who someone among <see cref="SharedWorkspaceDetails.Members"/> is, as a short
    /// phrase for an accessibility label.
    /// </summary>
    public static string MemberRoleTitle(SharedWorkspaceMemberSummary member, Guid? viewerUserId)
    {
        ArgumentNullException.ThrowIfNull(member);
        // A null viewer never equals a member's id, so "You" appears only for a known viewer. It
        // also wins over "Owner" when the viewer owns the project.
        return member.UserId == viewerUserId
            ? "You"
            : member.IsOwner ? "Owner" : "Member";
    }

    /// <summary>Whether the sheet offers an invite at all—a project the viewer may invite someone to.</summary>
    public static bool OffersInvite(SharedWorkspaceSummary workspace) =>
        WorkspaceActionRules.InviteRefusalReason(workspace) is null;

    /// <summary>
    /// Whether the send button may fire: nothing is in flight, and the trimmed text
    /// holds an address to send to.
    /// </summary>
    public static bool CanSendInvite(string typed, bool isWorking) =>
        !isWorking && WelsabexText.Trimmed(typed).Contains('@', StringComparison.Ordinal);

    /// <summary>
    /// What the settings pane says where the restore control is, keyed on who the
    /// viewer is and what the device holds: Restore is offered only where there is a
    /// copy to restore, and otherwise says where to do it. The copy is
    /// <see cref="ProjectsPaneRules.Noun"/>-parameterized.
    /// </summary>
    public static RecentlyDeletedRestore Restore(bool isOwner, bool hasLocalCopy, SettingsDevice device)
    {
        // Ownership is checked before the device, so a non-owner gets this note even on a device
        // holding a copy.
        if (!isOwner)
            return new RecentlyDeletedRestore.Note("Only its owner can restore it.");
        return hasLocalCopy
            ? RecentlyDeletedRestore.Offered.Instance
            : new RecentlyDeletedRestore.Note($"Restore it on a {ProjectsPaneRules.Noun(device)} that has it.");
    }
}

/// <summary>
/// What the settings pane says about a deleted project where the Restore control is.
/// </summary>
/// <remarks>
/// Two shapes: a <see cref="Note"/> is the whole statement, because there is nothing
/// to restore from here; <see cref="Offered"/> means the Restore control is shown.
/// </remarks>
public abstract record RecentlyDeletedRestore
{
    /// <summary>
    /// The private constructor keeps Note and Offered the only two shapes.
    /// </summary>
    private RecentlyDeletedRestore() { }

    /// <summary>The pane's statement about a deleted project.</summary>
    /// <param name="Line">
    /// The whole line: what the viewer may do, or where the restore happens.
    /// </param>
    public sealed record Note(string Line) : RecentlyDeletedRestore;

    /// <summary>
    /// The Restore control is offered: the viewer owns the project and this device
    /// holds a copy.
    /// </summary>
    public sealed record Offered : RecentlyDeletedRestore
    {
        /// <summary>
        /// Callers reach this shape only through Instance.
        /// </summary>
        private Offered() { }

        /// <summary>The one instance.</summary>
        public static Offered Instance { get; } = new();
    }
}
