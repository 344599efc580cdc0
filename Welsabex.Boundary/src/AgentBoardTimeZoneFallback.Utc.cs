namespace Welsabex.Boundary;

internal sealed partial class AgentBoardTimeZoneFallback
{
    internal const string Utc = "UTC";

    /// <summary>The same request, its agent board query asking in UTC.</summary>
    internal static HostRequest WithUtcTimeZone(HostRequest request) =>
        request.AgentBoardQuery is not { } query
            ? request
            : request with
            {
                AgentBoardQuery = AgentBoardQuery.Create(
                    query.Generation, query.DoneWindow, query.Provider, query.SelectedTaskID,
                    query.Locale, Utc, query.SprintFilter),
            };
}

/// <summary>The time zone a request's agent board query names, if it names one.</summary>
internal static class TimeZoneKnown
{
    internal static string? Of(HostRequest request) =>
        request.AgentBoardQuery?.TimeZone is { Length: > 0 } zone ? zone : null;
}
