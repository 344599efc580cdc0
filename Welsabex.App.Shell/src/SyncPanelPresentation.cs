/*
 * Flattens a ShellState into strings and nullable numbers for a sync panel, judged against a
 * caller-supplied time. Freshness is derived once and split so at most one of LastRefresh and
 * LastError is set, and diagnostic fields stay null when the state has no diagnostics.
 */
using System.Globalization;
using Welsabex.Auth;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

public sealed record SyncPanelPresentation
{
    public required string Binding { get; init; }
    public required int? LocalEvents { get; init; }
    public required string? LastRefresh { get; init; }
    public required string? LastError { get; init; }
    public required string Account { get; init; }
    public required bool CanRefresh { get; init; }
    public required int? CachedEvents { get; init; }
    public required string? LocalEventLogPath { get; init; }
    public required int? ServerLatestSequence { get; init; }
    public required string? ViewerPersonId { get; init; }
    public required string? WorkspaceMembers { get; init; }

    /// <summary>
    /// Throws on a null state; `now` only feeds the freshness label.
    /// </summary>
    public static SyncPanelPresentation For(ShellState state, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(state);

        // No freshness leaves LastRefresh and LastError null; otherwise the updated case fills
        // only LastRefresh, the problem case only LastError, and the silent case neither.
        SyncFreshnessPresentation? freshness = state.SyncFreshness is { } raw
            ? SyncFreshnessPresentation.From(raw, now)
            : null;

        // With three members, two having non-blank display names, the panel shows "2 of 3 named"
        // in the current culture; no roster gives null.
        SharedRoster? roster = state.SharedRoster;
        return new()
        {
            Binding = state.SharedBoard is null ? "Local project" : "Collective board",
            LocalEvents = state.Board?.EventCount,
            LastRefresh = freshness?.Match(
                updated: label => label,
                problem: (_, _) => null,
                silent: () => null),
            LastError = freshness?.Match(
                updated: _ => null,
                problem: (message, _) => message,
                silent: () => null),
            Account = state.Auth is AuthSessionState.SignedIn signedIn
                ? signedIn.Session.User.Email
                : "Not signed in",
            CanRefresh = state.AcceptsGesture,
            CachedEvents = state.SyncDiagnostics?.CachedEvents,
            LocalEventLogPath = state.SyncDiagnostics?.LocalEventLogPath,
            ServerLatestSequence = state.SyncDiagnostics?.ServerLatestSequence,
            ViewerPersonId = state.SyncDiagnostics?.ViewerPersonId,
            WorkspaceMembers = roster is null
                ? null
                : string.Create(
                    CultureInfo.CurrentCulture,
                    $"{roster.Members.Count(member => !string.IsNullOrWhiteSpace(member.DisplayName))} of {roster.Members.Count} named"),
        };
    }
}
