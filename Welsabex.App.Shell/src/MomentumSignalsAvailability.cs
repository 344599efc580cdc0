using System;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// Maps a Momentum signals result into the Coaching availability the UI
/// uses to choose rows, cautious, or their own notice: a row can never be
/// shown when the description on it cannot be vouched for, and a failed
/// or refused request shows its own notice instead of rows.
/// </summary>
public static class MomentumSignalsAvailability
{
    public static MomentumAvailability Of(MomentumSignals signals)
    {
        ArgumentNullException.ThrowIfNull(signals);
        return signals.Match(
            _ => MomentumAvailability.NoSignals,
            _ => MomentumAvailability.Checking,
            _ => MomentumAvailability.Checking,
            failed => NeverRows(failed.Availability),
            _ => MomentumAvailability.Unavailable);
    }

    /// <summary>
    /// Normalizes a recognised wire answer. Delegates to
    /// <see cref="MomentumAvailabilityRules.Normalize"/>.
    /// </summary>
    public static MomentumAvailability FromWire(MomentumAvailability wire)
    {
        // Unlike the failed path, nothing is filtered after Normalize, so its result reaches the
        // UI as returned.
        return MomentumAvailabilityRules.Normalize(wire);
    }

    /// <summary>
    /// Maps a failed read of the signals answer to the reason shown: 404
    /// means the space has no measurable self, 403 means reading its
    /// signals is forbidden here, 409 means the account's Identity must
    /// be repaired, and anything else is an unavailable signals answer.
    /// </summary>
    public static MomentumAvailability FromFetchFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);

        // A non-SharedApiException gives a null status, which only the discard arm matches, so it
        // becomes Unavailable, as does any unlisted status code.
        return (failure as SharedApiException)?.StatusCode switch
        {
            404 => MomentumAvailability.NotApplicable,
            403 => MomentumAvailability.Forbidden,
            409 => MomentumAvailability.IdentityNeedsRepair,
            _ => MomentumAvailability.Unavailable
        };
    }

    /// <summary>
    /// A failed result can still carry an availability that would show rows, so after normalizing,
    /// CautiousDescription and Available become Unavailable and other notices pass through
    /// unchanged.
    /// </summary>
    private static MomentumAvailability NeverRows(MomentumAvailability availability)
    {
        MomentumAvailability normalized =
            MomentumAvailabilityRules.Normalize(availability);
        return normalized is MomentumAvailability.CautiousDescription
            or MomentumAvailability.Available
                ? MomentumAvailability.Unavailable
                : normalized;
    }
}
