using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>A failure as a surface shows it: heading, body, whether it offers a retry.</summary>
public sealed record FailurePresentation
{
    public required string Title { get; init; }

    public required string Body { get; init; }

    public FailureDisposition Disposition { get; init; } = FailureDisposition.Inline;

    public bool OffersRetry { get; init; }

    /// <summary>Whether <see cref="Body"/> is the host's own wording.</summary>
    public bool UsesHostWording { get; init; }

    public string? Detail { get; init; }

    /// <summary>A host or catalog failure, in the host's own words; a transient one offers a retry.</summary>
    public static FailurePresentation For(BoundaryError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        return new FailurePresentation
        {
            Title = "Something went wrong",
            Body = error.UserMessage,
            Disposition = error.Treatment is BoundaryFailureTreatment.FatalFailure or BoundaryFailureTreatment.ReportBug
                ? FailureDisposition.Fatal
                : FailureDisposition.Inline,
            OffersRetry = error.Treatment is BoundaryFailureTreatment.HostUnavailable or BoundaryFailureTreatment.RetrySave,
            UsesHostWording = true,
            Detail = error.Detail.Length == 0 ? null : error.Detail,
        };
    }
}
