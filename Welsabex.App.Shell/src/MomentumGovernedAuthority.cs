namespace Welsabex.App.Shell;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using Welsabex.Boundary;

/// <summary>
/// Contain the explicit bridge that makes the existing workspace momentum authority
/// targetable by Discussion without widening governance to unrelated screens.
/// </summary>
public static class MomentumGovernedAuthority
{
    /// <summary>
    /// FetchOutcomeFor matches this exact text, so editing it changes how signed-in sessions are
    /// classified.
    /// </summary>
    private const string MomentumSignalsNotApplicableExplanation =
        "Workspace momentum signals require a signed-in online session.";

    private const string MomentumSignalsSharedProjectExplanation =
        "Workspace momentum signals require a shared project.";

    /// <summary>
    /// Re-clip moved signals inside the reducer, where actor/kernel commands cannot
    /// compare authority boundaries before activation.
    /// </summary>
    internal static ShellState Reconcile(ShellState previous, ShellState next)
    {
        // Scope is a record struct, so this compares all six fields by value, with case-sensitive
        // strings. A change only in the case of an ID still counts as a move.
        var boundaryMoved = Scope.For(previous) != Scope.For(next);
        if (boundaryMoved)
        {
            // A move discards any signals carried into the new scope. Signed-in accounts get the
            // shared-project reason, which FetchOutcomeFor maps to Failure rather than
            // NotApplicable.
            next = next.MomentumSignalsResolved(new MomentumSignals.NotApplicable(
                next.SignedInAccountId == null
                    ? MomentumSignalsNotApplicableExplanation
                    : MomentumSignalsSharedProjectExplanation));
        }
        // Host is compared only by whether it is Ready, so switching between two non-ready
        // conditions keeps ownership.
        if (!boundaryMoved && next.MomentumFetchAttempt == previous.MomentumFetchAttempt &&
            next.MomentumSignals == previous.MomentumSignals &&
            next.MomentumRange == previous.MomentumRange &&
            (next.Host is HostCondition.Ready) == (previous.Host is HostCondition.Ready))
        {
            return next;
        }
        // Discussion ownership never survives a new evidence attempt, board entry,
        // range change, account change, or retry.
        return next with
        {
            MomentumGoverned = null,
            MomentumGovernedReplyFailed = false
        };
    }

    /// <summary>
    /// Derive the full semantic evidence that justifies system authorship from one
    /// immutable shell snapshot.
    /// </summary>
    public static MomentumAuthority? For(Welsabex.App.Shell.ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var signedIn = state.SignedInAccountId;
        var binding = state.ActiveSharedBinding;
        if (binding == null)
        {
            // Only absence of any shared binding is personal. A present but
            // malformed/switchable binding has no explicit personal-board mode.
            return MomentumAuthority.LocalPersonal();
        }
        // An explicit personal mode on a present binding yields no authority at all. This differs
        // from a missing binding, which yields personal authority.
        if (binding.BoardMode == ProjectBoardMode.LocalPersonal)
        {
            return null;
        }
        // Blank or whitespace IDs become null, so Loaded signals cannot satisfy the shared check
        // below.
        var workspace = string.IsNullOrWhiteSpace(binding.WorkspaceId)
            ? null
            : binding.WorkspaceId;
        var project = string.IsNullOrWhiteSpace(binding.ServerProjectId)
            ? null
            : binding.ServerProjectId;
        // A Loaded response counts only when its expected project matches the binding's project,
        // ignoring case. A response for another project falls through and is reported as Failure.
        if (state.MomentumSignals is MomentumSignals.Loaded loaded &&
            workspace != null && project != null &&
            string.Equals(
                loaded.ExpectedServerProjectId, project, StringComparison.OrdinalIgnoreCase))
        {
            // A loaded DTO is semantic workspace proof even without an LWW ETag.
            // It can never be signed-out personal authority.
            return MomentumAuthority.Shared(
                binding.BoardMode, signedIn, workspace, project,
                loaded.FacadeResponse);
        }
        return MomentumAuthority.SharedWithoutResponse(
            binding.BoardMode, signedIn, workspace, project,
            FetchOutcomeFor(state.MomentumSignals, signedIn != null),
            DiagnosticFor(state.MomentumSignals));
    }

    /// <summary>
    /// Preserve the domain's exact missing-arm semantics without scattering them in
    /// Shell callers.
    /// </summary>
    public static MomentumFetchOutcome FetchOutcomeFor(
        MomentumSignals signals, bool signedIn)
    {
        ArgumentNullException.ThrowIfNull(signals);
        // Checking and Loaded map to Failure because For only gets here when no matching loaded
        // response proves authority.
        return signals.Match(
            notApplicable: failure => signedIn &&
                failure.Reason != MomentumSignalsNotApplicableExplanation
                ? MomentumFetchOutcome.Failure : MomentumFetchOutcome.NotApplicable,
            checking: _ => MomentumFetchOutcome.Failure,
            loaded: _ => MomentumFetchOutcome.Failure,
            failed: failed => FetchOutcomeFor(MomentumSignalsAvailability.Of(failed)),
            rejected: _ => MomentumFetchOutcome.PermanentFailure);
    }

    /// <summary>
    /// Convert the already-classified air-gap vocabulary directly, so retryable
    /// signed-in transport cannot masquerade as not-applicable or permanent failure.
    /// </summary>
    public static MomentumFetchOutcome FetchOutcomeFor(
        MomentumAvailability availability) => availability switch
    {
        MomentumAvailability.Loaded => MomentumFetchOutcome.Failure,
        MomentumAvailability.NotApplicable => MomentumFetchOutcome.NotApplicable,
        MomentumAvailability.TransportFailed => MomentumFetchOutcome.TransportFailed,
        MomentumAvailability.ProtocolFailed => MomentumFetchOutcome.ProtocolFailed,
        MomentumAvailability.ServerFailed => MomentumFetchOutcome.ServerFailed,
        MomentumAvailability.Rejected or
        MomentumAvailability.Unauthorized or
        MomentumAvailability.Forbidden or
        MomentumAvailability.Checking or
        MomentumAvailability.Unavailable or
        MomentumAvailability.Unknown => MomentumFetchOutcome.PermanentFailure,
    };

    /// <summary>
    /// Only Failed and Rejected carry a reason worth surfacing, and every other state has no
    /// diagnostic.
    /// </summary>
    private static string? DiagnosticFor(MomentumSignals signals) => signals switch
    {
        MomentumSignals.Failed failed => failed.Reason,
        MomentumSignals.Rejected rejected => rejected.Reason,
        _ => null,
    };

    /// <summary>Immutable boundary key used by the reducer to invalidate ownership.</summary>
    internal readonly record struct Scope(
        string? Account,
        string? Project,
        string? Workspace,
        string? ServerProject,
        ProjectBoardMode? Mode,
        bool? Switchable)
    {
        /// <summary>
        /// Build the key from the signed-in account, the active project and its shared binding.
        /// </summary>
        internal static Scope For(Welsabex.App.Shell.ShellState state) =>
            new(
                state.SignedInAccountId,
                state.ActiveProjectId,
                state.ActiveSharedBinding?.WorkspaceId,
                state.ActiveSharedBinding?.ServerProjectId,
                state.ActiveSharedBinding?.BoardMode,
                state.ActiveSharedBinding?.IsSwitchable);
    }
}

/// <summary>Label a governed notice with tone keys rather than a color type.</summary>
public sealed record MomentumGovernedPresentedNotice(
    string Text,
    string Detail,
    MomentumBannerIcon Icon,
    string ToneForegroundKey,
    string ToneWashKey);

/// <summary>Label a governed row without re-evaluating the semantic actor.</summary>
public sealed record MomentumGovernedPresentedRow(
    string Id,
    string Title,
    bool IsPlaceholder,
    string Detail,
    string BandLabel,
    string BandToneForegroundKey,
    string BandToneWashKey,
    IReadOnlyList<string> Tags,
    string OwnerLine,
    string WaitingLabel,
    string AccessibilityLabel,
    bool CanOpen);
