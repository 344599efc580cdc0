/*
 * Defines, as a JSON-named record, where momentum data comes from. It is either local personal
 * mode, where every other field stays null, or shared mode, which is tied to a board mode and
 * project identifiers. A shared instance carries either a facade response or a fetch outcome with
 * an optional message. The private constructor and private init setters make the three static
 * factories the way code builds instances, so their argument checks apply to everything they
 * produce.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

public sealed record MomentumAuthority
{
    [JsonPropertyName("accountUserID")]
    public string? AccountUserID { get; private init; }

    [JsonPropertyName("boardMode")]
    public ProjectBoardMode? BoardMode { get; private init; }

    [JsonPropertyName("facadeResponse")]
    public string? FacadeResponse { get; private init; }

    [JsonPropertyName("fetchOutcome")]
    public MomentumFetchOutcome? FetchOutcome { get; private init; }

    [JsonPropertyName("message")]
    public string? Message { get; private init; }

    [JsonPropertyName("mode")]
    public MomentumAuthorityMode Mode { get; private init; }

    [JsonPropertyName("serverProjectID")]
    public string? ServerProjectID { get; private init; }

    [JsonPropertyName("workspaceID")]
    public string? WorkspaceID { get; private init; }

    private MomentumAuthority()
    { }

    /// <summary>
    /// Only Mode is set, so board mode, IDs, response and outcome all stay null for local data.
    /// </summary>
    public static MomentumAuthority LocalPersonal() =>
        new()
        {
            Mode = MomentumAuthorityMode.LocalPersonal
        };

    /// <summary>
    /// Builds a shared instance that holds a fetched response. Workspace and project IDs must be
    /// non-blank, while the response only has to be non-null, so an empty string passes. The
    /// account user may be null, and FetchOutcome stays null.
    /// </summary>
    public static MomentumAuthority Shared(
        ProjectBoardMode boardMode,
        string? accountUserID,
        string workspaceID,
        string serverProjectID,
        string facadeResponse)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceID);
        ArgumentException.ThrowIfNullOrWhiteSpace(serverProjectID);
        ArgumentNullException.ThrowIfNull(facadeResponse);
        RequireKnown(boardMode);
        return new()
        {
            AccountUserID = accountUserID,
            BoardMode = boardMode,
            FacadeResponse = facadeResponse,
            Mode = MomentumAuthorityMode.Shared,
            ServerProjectID = serverProjectID,
            WorkspaceID = workspaceID
        };
    }

    /// <summary>
    /// Builds a shared instance with no response body. Unlike Shared, it accepts the IDs as given,
    /// null or blank included, and FacadeResponse stays null while the outcome and optional message
    /// stand in for it.
    /// </summary>
    public static MomentumAuthority SharedWithoutResponse(
        ProjectBoardMode boardMode,
        string? accountUserID,
        string? workspaceID,
        string? serverProjectID,
        MomentumFetchOutcome outcome,
        string? message = null)
    {
        RequireKnown(boardMode);
        // An Unknown outcome is rejected, just as RequireKnown rejects an Unknown board mode.
        if (outcome is MomentumFetchOutcome.Unknown)
        {
            throw new ArgumentOutOfRangeException(
                nameof(outcome),
                outcome,
                "An unknown fetch outcome has no wire spelling.");
        }
        return new()
        {
            AccountUserID = accountUserID,
            BoardMode = boardMode,
            FetchOutcome = outcome,
            Message = message,
            Mode = MomentumAuthorityMode.Shared,
            ServerProjectID = serverProjectID,
            WorkspaceID = workspaceID
        };
    }

    /// <summary>
    /// Guard used by both shared factories; the exception carries the parameter name and the
    /// rejected value.
    /// </summary>
    private static void RequireKnown(ProjectBoardMode boardMode)
    {
        if (boardMode is ProjectBoardMode.Unknown)
        {
            throw new ArgumentOutOfRangeException(
                nameof(boardMode),
                boardMode,
                "An unknown board mode has no wire spelling.");
        }
    }
}
