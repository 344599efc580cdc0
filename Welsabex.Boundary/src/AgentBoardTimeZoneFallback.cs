using System.Text.Json;

namespace Welsabex.Boundary;

/// <summary>
/// The `host request carries a time zone this host knows`
/// acceptance clause's two ends: the boundary's own predicate
/// ([<see cref="TimeZoneKnown.Of"/>], per
/// `DUZ-e7d96805-validate-wire-boundary-predicates`) decides at
/// the boundary's door, before any exchange, and this wrapper
/// backstops the <i>per</i> exchange: a host predating that
/// validation rejects an unknown zone with exactly its wording (a
/// MalformedRequest) rather than acting, and this wrapper retries
/// just that message once with the UTC fallback and caches the
/// rejection for the client's lifetime (per the epoch's
/// constraints). It touches the <i>request only</i> — the verb's
/// response still finishes the exchange. Where the predicate is
/// clean, a host's own answer never meets this; where it rejects
/// just that one value, the host still validates every verb but
/// AgentBoardCheck before acting, so re-sending just that message
/// cannot double an action.
/// </summary>
internal sealed partial class AgentBoardTimeZoneFallback
{
    // Decided at most once per client instance: the same host
    // rejects the omission for the same reason every time, and a
    // client talks to one host. `(zone, wording)`: only a clean
    // rejection that is this value's OWN (the message must name the
    // SAME zone, this caller's wording merely trailing it) may
    // engage it — a rejection of anything else proceeds and is
    // judged when it is itself sent.
    private (string Zone, BoundaryError Error)? _rejected;

    /// <summary>
    /// Makes at most two exchanges per call: the request as given, then once more in UTC only after
    /// this zone's own rejection.
    /// </summary>
    internal async Task<HostResponse> ExchangeAsync(
        HostRequest request,
        Func<HostRequest, CancellationToken, Task<HostResponse>> exchange,
        CancellationToken cancellationToken)
    {
        // Absent means the host default, not a failure: a host
        // predating the field is already answering with it.
        if (TimeZoneKnown.Of(request) is not { } zone)
        {
            return await exchange(request, cancellationToken).ConfigureAwait(false);
        }

        // Once rejected, the fallback goes out from the start, so
        // the clause costs exactly one exchange rather than one on
        // every refresh.
        if (_rejected is { } rejected && rejected.Zone == zone)
        {
            // Applies only when the cached zone equals this request's zone; a request naming
            // another zone goes out unchanged first.
            return await exchange(WithUtcTimeZone(request), cancellationToken)
                .ConfigureAwait(false);
        }

        try
        {
            return await exchange(request, cancellationToken).ConfigureAwait(false);
        }
        // Only a MalformedRequest whose detail is exactly the wording for this same zone counts.
        // For zone "Europe/Oslo" the detail must end with `knows: "Europe/Oslo".`. Any other fault
        // propagates unchanged.
        catch (WelsabexHostException fault) when (RejectedTimeZone(fault.Error, zone))
        {
            // Cached before the retry, so later calls with this zone skip the rejected attempt
            // even if the UTC retry also fails.
            _rejected = (zone, fault.Error);
            // The retry's result is returned as is, fault or not, so the fallback is never
            // retried.
            return await exchange(WithUtcTimeZone(request), cancellationToken)
                .ConfigureAwait(false);
        }
    }

    // PINNED EXCEPTION (debt tracked by
    // DUZ-e430d533-structured-host-rejection-error-kind): the host hands
    // a faulted exchange as an AgentBoardError whose only recognisably
    // ours predicate is the Boundary-originated MalformedRequest kind
    // plus exactly its own wording, since the host ships no structured
    // code to match on. Detail is the host's own text, carried intact
    // and never rendered: looking naming the host's own error vocabulary
    // is the replaceable us-to-us case; a structured kind would make
    // this a kind comparison.
    private static bool RejectedTimeZone(BoundaryError error, string zone) =>
        error.Kind == HostErrorKind.MalformedRequest &&
        error.Detail == "MalformedRequest: \"agentBoardQuery.timeZone\" is not a " +
            "time zone this host knows: \"" + zone + "\".";
}
