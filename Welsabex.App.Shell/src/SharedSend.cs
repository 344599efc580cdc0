using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// One command sent on the shared board, with what it was sent under: the answering board, the
/// account it was sent as, the Brief target and the sprint picked for it.
/// </summary>
public sealed record SharedSend(SharedBoardSnapshot Outcome, string? SentAs, BriefTarget? Target, SprintFilter Pick);

/// <summary>What walking the unbound shared projects to bind them came to, for one attempt.</summary>
public abstract record BindingWalkReport
{
    private BindingWalkReport() { }

    /// <summary>The walk could not run.</summary>
    public sealed record Failed(BoundaryError Error) : BindingWalkReport;

    /// <summary>The walk ran: the session it ended on, and the projects it failed to bind.</summary>
    public sealed record Walked(SyncSession Projection, IReadOnlyList<BindingWalkFailure> Failures) : BindingWalkReport;

    public T Match<T>(Func<BoundaryError, T> failed, Func<Walked, T> walked) => this switch
    {
        Failed f => failed(f.Error),
        Walked w => walked(w),
        _ => throw new InvalidOperationException("Not a walk report this build knows."),
    };
}
