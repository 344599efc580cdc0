namespace Welsabex.App.Shell;

using System.Diagnostics.Contracts;

using Welsabex.Boundary;

/// <summary>The shell's explicit-sync outcome: the merge applied, or refused by the boundary.
/// <para>Two arms: <c>Applied</c> carries the reconciled <see cref="SyncSession"/>; <c>Refused</c> carries the boundary's structured reason, and the board is unchanged.</para></summary>
public abstract record SyncOutcome
{
    /// <summary>Folds the sync outcome.
    /// <para><c>Applied</c> carries the reconciled <see cref="SyncSession"/>.</para>
    /// <para><c>Refused</c> carries the boundary's structured refusal verbatim.</para></summary>
    [Pure]
    public abstract T Match<T>(Func<SyncSession, T> applied, Func<BoundaryError, T> refused);

    /// <summary>
    /// The private constructor leaves Applied and Refused as the only outcomes, so a two-function
    /// Match covers every case.
    /// </summary>
    private SyncOutcome()
    {
    }

    /// <summary>The applied sync.</summary>
    public sealed record Applied : SyncOutcome
    {
        /// <summary>The reconciled sync session.</summary>
        public SyncSession Projection { get; init; }

        /// <summary>Creates the applied case.</summary>
        public Applied(SyncSession Projection) : base()
        {
            this.Projection = Projection;
        }

        /// <summary>Deconstructs the applied case.</summary>
        public void Deconstruct(out SyncSession Projection)
        {
            // This is hand-written, like the one in Refused, so positional patterns such as
            // Applied(var session) still work alongside the explicit constructor.
            Projection = this.Projection;
        }

        /// <inheritdoc/>
        public override T Match<T>(Func<SyncSession, T> applied, Func<BoundaryError, T> refused) =>
            applied(Projection);
    }

    /// <summary>The boundary refused the sync: the structured reason, the board unchanged.</summary>
    public sealed record Refused : SyncOutcome
    {
        /// <summary>The structured reason.</summary>
        public BoundaryError Error { get; init; }

        /// <summary>Creates the refused case.</summary>
        public Refused(BoundaryError Error) : base()
        {
            this.Error = Error;
        }

        /// <summary>Deconstructs the refused case.</summary>
        public void Deconstruct(out BoundaryError Error)
        {
            Error = this.Error;
        }

        /// <inheritdoc/>
        public override T Match<T>(Func<SyncSession, T> applied, Func<BoundaryError, T> refused) => refused(Error);
    }
}
