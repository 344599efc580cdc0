using Welsabex.Boundary;

namespace Welsabex.App.Shell;

// WHO the interface has in mind: the workspace's answer to that, GROUNDED or a GUESS, or no
// answer yet. `NotAsked` until the question has actually been asked — while it is still
// `NotAsked`, the interface asks and ASSUMES NOTHING.
public abstract record ViewerClaim
{
    /// <summary>
    /// Every notice except the not-asked one opens with this, so the customer always learns first
    /// that only the account name changes.
    /// </summary>
    private const string saysWho =
        "Saving changes your account name only.";

    /// <summary>
    /// Opens a quote that the caller closes with "”" after the person's name.
    /// </summary>
    private const string sharedPersonTail =
        " This workspace also has a person named “";

    /// <summary>
    /// The private constructor means the five nested records are the only cases, so each Match call
    /// must handle every state.
    /// </summary>
    private ViewerClaim()
    {
    }

    /// <summary>
    /// Exactly one callback runs, chosen by the case. Adding a case changes this signature and so
    /// every caller.
    /// </summary>
    public abstract T Match<T>(Func<T> notAsked, Func<PersonPresentation, T> identified,
        Func<PersonPresentation, ViewerResolution, T> guessed, Func<T> nobody, Func<T> unreadable);

    public sealed record NotAsked() : ViewerClaim
    {
        /// <summary>
        /// Shared instance for a case that carries no data. Equality on records makes any other
        /// instance compare equal anyway.
        /// </summary>
        public static NotAsked Instance { get; } = new();

        public override T Match<T>(Func<T> notAsked, Func<PersonPresentation, T> identified,
            Func<PersonPresentation, ViewerResolution, T> guessed, Func<T> nobody, Func<T> unreadable) =>
            notAsked();
    }

    // One person maps to this account, and the route that found them is account-grounded.
    public sealed record Identified(PersonPresentation Person) : ViewerClaim
    {
        /// <summary>
        /// This is the only case where MayRenameWorkspacePerson is true.
        /// </summary>
        public override T Match<T>(Func<T> notAsked, Func<PersonPresentation, T> identified,
            Func<PersonPresentation, ViewerResolution, T> guessed, Func<T> nobody, Func<T> unreadable) =>
            identified(Person);
    }

    // A real answer, reached by a route that is not account-grounded. Says WHAT it did: that is
    // the whole distinction.
    public sealed record Guessed(PersonPresentation Person, ViewerResolution Resolution)
        : ViewerClaim
    {
        /// <summary>
        /// The resolution is kept because the notice words JustSampleData differently from every
        /// other guess.
        /// </summary>
        public override T Match<T>(Func<T> notAsked, Func<PersonPresentation, T> identified,
            Func<PersonPresentation, ViewerResolution, T> guessed, Func<T> nobody, Func<T> unreadable) =>
            guessed(Person, Resolution);
    }

    // The workspace holds no person for this account.
    public sealed record Nobody() : ViewerClaim
    {
        public static Nobody Instance { get; } = new();

        public override T Match<T>(Func<T> notAsked, Func<PersonPresentation, T> identified,
            Func<PersonPresentation, ViewerResolution, T> guessed, Func<T> nobody, Func<T> unreadable) =>
            nobody();
    }

    // The resolve could not read the workspace.
    public sealed record Unreadable() : ViewerClaim
    {
        public static Unreadable Instance { get; } = new();

        public override T Match<T>(Func<T> notAsked, Func<PersonPresentation, T> identified,
            Func<PersonPresentation, ViewerResolution, T> guessed, Func<T> nobody, Func<T> unreadable) =>
            unreadable();
    }

    // The caveat shown beside the profile control: which state the account name is being saved
    // under. `null` while nothing has been asked yet.
    public string? ProfileNotice => Match(
        () => null,
        person => saysWho + " Welsabex knows you are “" + person.Name +
            "” in this workspace, but renaming that here is not built yet.",
        (person, resolution) => resolution == ViewerResolution.JustSampleData
            ? saysWho + " This workspace still holds the sample person “" + person.Name + "”, so there is nothing of yours here to rename."
            : saysWho + sharedPersonTail + person.Name +
                "”, and Welsabex cannot tell whether that is you — so it is left alone.",
        () => saysWho + " This workspace holds no people yet, so there is nothing here to rename.",
        () => saysWho + " Welsabex could not read who this workspace thinks you are, so it is left alone.");

    // Whether the workspace's own person may be renamed along with the account: only when that
    // person is grounded in the account. A guess never is.
    public bool MayRenameWorkspacePerson => Match(
        () => false,
        _ => true,
        (_, _) => false,
        () => false,
        () => false);

    // Account identity uses `ViewerResolutions.IsAccountGrounded`. Every other resolution is a
    // guess; the caveat names it. No heads-up at all means nothing has been asked yet.
    public static ViewerClaim From(HeadsUpPresentation? headsUp) => headsUp?.Match<ViewerClaim>(
        () => NotAsked.Instance,
        () => Nobody.Instance,
        () => Unreadable.Instance,
        w => ViewerResolutions.IsAccountGrounded(w.ResolvedBy)
            ? new Identified(w.Viewer)
            : new Guessed(w.Viewer, w.ResolvedBy))
        ?? NotAsked.Instance;
}
