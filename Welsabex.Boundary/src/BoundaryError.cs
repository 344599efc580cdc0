namespace Welsabex.Boundary;

/// <summary>
/// A failure at the host boundary: how the app should treat it, the words for the user, and the
/// detail for diagnostics. <see cref="Kind"/> and <see cref="Refusal"/> are set when the host said so.
/// </summary>
public sealed record BoundaryError
{
    public BoundaryFailureTreatment Treatment { get; init; }
    public string UserMessage { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public HostErrorKind Kind { get; init; }
    public HeadsUpAnswerRefusal? Refusal { get; init; }

    /// <summary>A defect on this side or in what the host sent; never answered with a restart.</summary>
    public static BoundaryError Bug(string detail) => new()
    {
        Treatment = BoundaryFailureTreatment.ReportBug,
        UserMessage = "Something went wrong inside Welsabex.",
        Detail = detail,
    };

    /// <summary>The host is gone or cannot be trusted; the clients answer this with one restart.</summary>
    public static BoundaryError HostUnavailable(string userMessage, string detail) => new()
    {
        Treatment = BoundaryFailureTreatment.HostUnavailable,
        UserMessage = userMessage,
        Detail = detail,
    };

    /// <summary>
    /// The host's own error. Its message reaches the user only where it is an answer to the user's
    /// request (a refusal); the detail is always <c>"Kind: message"</c>.
    /// </summary>
    public static BoundaryError FromHost(HostErrorPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        (BoundaryFailureTreatment treatment, string userMessage) = payload.Kind switch
        {
            HostErrorKind.PreconditionUnmet or HostErrorKind.CommandRejected or HostErrorKind.Refused =>
                (BoundaryFailureTreatment.ShowMessage, payload.Message),
            HostErrorKind.AlreadyRunning =>
                (BoundaryFailureTreatment.AlreadyOpen, "This workspace is already open in another Welsabex window."),
            HostErrorKind.AlreadySyncing =>
                (BoundaryFailureTreatment.AlreadySyncingElsewhere, "This account is already syncing in another Welsabex window."),
            HostErrorKind.AuthorizationRejected =>
                (BoundaryFailureTreatment.RefreshCredential, "Sign in again to keep syncing."),
            HostErrorKind.ReconcileRequired =>
                (BoundaryFailureTreatment.ReconcileFirst, "Welsabex needs to catch up with your account first."),
            HostErrorKind.WriteFailed =>
                (BoundaryFailureTreatment.RetrySave, "Welsabex could not save that change. Try again."),
            HostErrorKind.LoadFailed =>
                (BoundaryFailureTreatment.WorkspaceUnreadable, "Welsabex could not read this workspace."),
            _ => (BoundaryFailureTreatment.ReportBug, "Something went wrong inside Welsabex."),
        };
        return new BoundaryError
        {
            Treatment = treatment,
            UserMessage = userMessage,
            Detail = payload.Kind + ": " + payload.Message,
            Kind = payload.Kind,
            Refusal = payload.Refusal,
        };
    }
}
