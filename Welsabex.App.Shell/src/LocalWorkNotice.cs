using Welsabex.Boundary;

namespace Welsabex.App.Shell;

#region LocalWorkNotice

/// <summary>
/// The sentence the app says while it holds the visitor's work before they have said any key —
/// the surface that says the condition exists. The event has always said it:
/// <see cref="Shell.Events.IEvent.LocalWorkCaption"/> carries it for <c>InitializationComplete</c>. The
/// app now says it itself, because the ledger's win-event does not reach the Strip and <c>Welsabex status</c>
/// is verb-only. This type is that caption's vocabulary: one home
/// for the sentence, the event projects it, the Strip renders it.
/// </summary>
/// <remarks>
/// <para>
/// <b>Three cases, not two.</b> The event's caption collapses them — "kept" on both sides of an unread
/// catalog — because the whisper is best-effort and the next whisper corrects it. The app's surface is not:
/// on the intake path <i>is everything still here</i> is the one fact the visitor's path waits on, and the
/// frame when there is no catalog to read yet is not "readable, and nothing kept" — it is <i>we have not
/// looked yet</i>. Saying "kept" there, before the read, is the same lie the Strip's words-before-nothing
/// bug told.
/// </para>
/// <para>
/// <b>Nothing kept is an absence, not a sentence.</b> Local work's emptiness announces nothing — not on the
/// event, and not here. An app that kept no projects has said nothing about them yet, and <i>nothing kept</i>
/// is the exact sentence a returning visitor must not hear: "your
/// projects on this PC are kept" the moment one signs in, when there is nothing to keep. So emptiness says
/// nothing — <see cref="For"/> answers it with <see cref="None"/>, whose sentence is no value at all, and a
/// sentence Welsabex does not say is an absence a board shows no line for.
/// </para>
/// <para>
/// <b>Invariant: a kept notice names at least one project.</b> The constructor enforces it — an empty kept
/// frame has no honest reading (it is the lie above with the lid open), so making it unrepresentable is the
/// cheap honest path, and <see cref="Kept.ProjectNames"/> never invents one: the names are the catalog's
/// own.</para>
/// <para>
/// <b>The names close the LWCC carve-out failure mode</b>:
/// the carve-out stayed empty because the app surfaced the local state as an opaque "shape" — a sentence the
/// visitor cannot act on by naming. The notice now names the thing: saying what is kept is what makes the
/// state legible. A prose space, not diagram space — named items in the sentence, not an abstraction nobody
/// can say aloud.
/// </para>
/// </remarks>
public abstract record LocalWorkNotice
{
    private LocalWorkNotice()
    {
    }

    /// <summary>The sentence the notice says; <c>null</c> when it says nothing.</summary>
    public abstract string? Sentence { get; }

    /// <summary>The turn-1 line, before local state has been read. Names nothing: it cannot, yet.</summary>
    public sealed record Unread(bool CatalogFailed) : LocalWorkNotice
    {
        /// <summary>
        /// The empty <b>state</b> reads <see cref="None"/>, never this — an absent catalog-read line on the
        /// return frame ("displays nothing … until the app has something true to say").
        /// So the two states read apart: not-yet-read waits, not-readable says so.
        /// </summary>
        public override string? Sentence =>
            CatalogFailed
                ? "Welsabex could not read your projects on this PC. Nothing has been changed or removed."
                : "Reading your projects on this PC…";
    }

    /// <summary>The catalog was read and holds at least one project — named, never counted.</summary>
    public sealed record Kept : LocalWorkNotice
    {
        public Kept(IReadOnlyList<string> projectNames)
        {
            ArgumentNullException.ThrowIfNull(projectNames);
            if (projectNames.Count == 0)
            {
                throw new ArgumentException(
                    "A kept notice names at least one project; a catalog with none is LocalWorkNotice.None.",
                    nameof(projectNames)
                );
            }

            ProjectNames = projectNames;
        }

        /// <summary>The catalog's own project names, in catalog order. None is ever invented.</summary>
        public IReadOnlyList<string> ProjectNames { get; }

        public override string? Sentence =>
            ProjectNames.Count == 1
                ? $"Your project on this PC is kept: {ProjectNames[0]}. It will open once you sign in."
                : $"Your projects on this PC are kept: {string.Join(", ", ProjectNames)}. They will open once you sign in.";

        public bool Equals(Kept? other) =>
            other is not null && ProjectNames.SequenceEqual(other.ProjectNames, StringComparer.Ordinal);

        public override int GetHashCode()
        {
            var hash = new HashCode();
            foreach (var name in ProjectNames)
            {
                hash.Add(name, StringComparer.Ordinal);
            }

            return hash.ToHashCode();
        }
    }

    /// <summary>
    /// Nothing is kept — no catalog folder, or one with no projects in it. No sentence, and no caption: the
    /// Strip shows nothing and the board writes no line, because an app that kept no projects has said
    /// nothing about them (see the type's <see cref="LocalWorkNotice"/> invariant note).
    /// </summary>
    public sealed record None : LocalWorkNotice
    {
        private None()
        {
        }

        /// <summary>The one nothing-is-kept reading — Nothing is one thing, not many.</summary>
        public static None Instance { get; } = new();

        public override string? Sentence => null;
    }

    /// <summary>
    /// The single classification, and its one rule: <i>has the catalog been read, and what does it hold?</i>
    /// A <see cref="WorkspaceOrigin.Fresh"/> workspace reads <see cref="None"/>, which says nothing.
    /// </summary>
    public static LocalWorkNotice For(WorkspaceOrigin origin, CatalogCondition catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        if (origin == WorkspaceOrigin.Fresh)
        {
            return None.Instance;
        }

        return catalog.Match<LocalWorkNotice>(
            () => new Unread(CatalogFailed: false),
            value =>
                value.Projects.Count == 0 ? None.Instance
                : new Kept([.. value.Projects.Select(project => project.Name)])
                , _ => new Unread(CatalogFailed: true)
        );
    }
}

#endregion

#region UpgradeAffordance

/// <summary>
/// What a board's plan line may end in — the local board's one honest decision, taken where
/// the knowledge is. <see cref="Purchase"/> is real only where it is served; <see cref="Nudge"/> is a sentence
/// with no control riding it (no broken affordance count). <see cref="WallEnding"/> is the
/// projection the event's <c>CapCaption</c> consumes.
/// </summary>
public abstract record UpgradeAffordance
{
    private UpgradeAffordance()
    {
    }

    public abstract T Match<T>(Func<None, T> none, Func<Purchase, T> purchase, Func<Nudge, T> nudge);

    /// <summary>Whether the line ends in the purchase control.</summary>
    public bool OffersPurchase => this is Purchase;

    /// <summary>The nudge sentence, when the line ends in one.</summary>
    public string? NudgeLine => (this as Nudge)?.Line;

    public PlanWallEnding WallEnding =>
        Match<PlanWallEnding>(
            _ => PlanWallEnding.Nothing.Instance,
            _ => PlanWallEnding.PurchaseControl.Instance,
            value => new PlanWallEnding.NudgeLine(value.Line)
        );

    /// <summary>Nothing under the wall to reach for — the line authors as bare reading.</summary>
    public sealed record None : UpgradeAffordance
    {
        public static readonly None Instance = new();

        public override T Match<T>(Func<None, T> none, Func<Purchase, T> purchase, Func<Nudge, T> nudge) =>
            none(this);
    }

    /// <summary>The wall's ending <i>is</i> the dollars-only Stripe-hosted control.</summary>
    public sealed record Purchase : UpgradeAffordance
    {
        public static readonly Purchase Instance = new();

        public override T Match<T>(Func<None, T> none, Func<Purchase, T> purchase, Func<Nudge, T> nudge) =>
            purchase(this);
    }

    /// <summary>
    /// The line ends in a sentence and no control: <see cref="WallEnding"/> carries that sentence as the
    /// line's ending.
    /// </summary>
    public sealed record Nudge(string Line) : UpgradeAffordance
    {
        public override T Match<T>(Func<None, T> none, Func<Purchase, T> purchase, Func<Nudge, T> nudge) =>
            nudge(this);
    }
}

#endregion
