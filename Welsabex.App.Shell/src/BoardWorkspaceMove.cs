/*
 * Immutable records carrying the state and confirmation text for a destructive action, a
 * board-move destination, and a move confirmation button.
 */
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public sealed record DestructiveAffordance(
    bool IsEnabled,
    string? DisabledReason,
    string ConfirmTitle,
    string ConfirmMessage,
    string ConfirmActionTitle);

public sealed record WorkspaceMoveDestination(Guid? TeamId, string Title, WelsabexPlan Plan)
{
    /// <summary>
    /// A null TeamId marks the personal workspace, so its Id is "personal"; otherwise the Id is the
    /// team GUID's string.
    /// </summary>
    public string Id => TeamId?.ToString() ?? "personal";
}

public sealed record MoveConfirmButton(
    string Title,
    bool IsDestructive,
    bool IsEnabled,
    bool SendsDeletionConfirmation,
    string? Warning);
