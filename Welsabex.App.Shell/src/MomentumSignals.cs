using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The reject-only carrier of a project counter reading: the counters have not been read yet, are being read, could
/// not be read, were read, or could not be accepted.
/// </summary>
/// <remarks>
/// Never trusted, summarized, used to make a decision, or an action trigger. A reading may be rejected, or reported as
/// not applicable, but never trusted.
/// </remarks>
public abstract record MomentumSignals
{
    /// <summary>
    /// Private, so the cases are the records nested here, which can reach this constructor. Adding
    /// a case means adding another nested record and another delegate to Match, which every
    /// existing case and every caller must then supply.
    /// </summary>
    private MomentumSignals()
    {
    }

    /// <summary>Dispatch, naming every case's payload.</summary>
    public abstract T Match<T>(
        Func<NotApplicable, T> notApplicable,
        Func<Checking, T> checking,
        Func<Loaded, T> loaded,
        Func<Failed, T> failed,
        Func<Rejected, T> rejected);

    /// <summary>
    /// No FacadeResponse is present — the counters have never been read.
    /// </summary>
    public sealed record NotApplicable(string Reason) : MomentumSignals
    {
        /// <inheritdoc />
        public override T Match<T>(
            Func<NotApplicable, T> notApplicable,
            Func<Checking, T> checking,
            Func<Loaded, T> loaded,
            Func<Failed, T> failed,
            Func<Rejected, T> rejected) => notApplicable(this);
    }

    /// <summary>
    /// The counters' last reading could not be accepted. Reject-only.
    /// </summary>
    public sealed record Rejected(string Reason) : MomentumSignals
    {
        /// <inheritdoc />
        public override T Match<T>(
            Func<NotApplicable, T> notApplicable,
            Func<Checking, T> checking,
            Func<Loaded, T> loaded,
            Func<Failed, T> failed,
            Func<Rejected, T> rejected) => rejected(this);
    }

    /// <summary>The counters are being read right now. Reject-only.</summary>
    public sealed record Checking : MomentumSignals
    {
        /// <summary>The single shared Checking value.</summary>
        public static readonly Checking Instance = new();

        /// <inheritdoc />
        public override T Match<T>(
            Func<NotApplicable, T> notApplicable,
            Func<Checking, T> checking,
            Func<Loaded, T> loaded,
            Func<Failed, T> failed,
            Func<Rejected, T> rejected) => checking(this);
    }

    /// <summary>
    /// The counters were read, together with the server project id the reading is expected to belong to.
    /// </summary>
    /// <remarks>Never an action trigger.</remarks>
    public sealed record Loaded(string FacadeResponse, string ExpectedServerProjectId) : MomentumSignals
    {
        /// <inheritdoc />
        public override T Match<T>(
            Func<NotApplicable, T> notApplicable,
            Func<Checking, T> checking,
            Func<Loaded, T> loaded,
            Func<Failed, T> failed,
            Func<Rejected, T> rejected) => loaded(this);
    }

    /// <summary>
    /// The counters could not be read. Never a rejection of past data. Reject-only.
    /// </summary>
    /// <remarks>Never an action trigger.</remarks>
    public sealed record Failed(
        string Reason,
        MomentumAvailability Availability = MomentumAvailability.ServiceUnavailable) : MomentumSignals
    {
        /// <inheritdoc />
        public override T Match<T>(
            Func<NotApplicable, T> notApplicable,
            Func<Checking, T> checking,
            Func<Loaded, T> loaded,
            Func<Failed, T> failed,
            Func<Rejected, T> rejected) => failed(this);
    }
}
