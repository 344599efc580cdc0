// 表示したいものだけを 1 度に 1 つ
//
// The button label and whether it can respond, as well as the accessible name of an
// agent request.
//
// It came grown from 2 separately asked questions that took the same place on the
// screen. A page that can take an answer now, and an exchange whose state overrides
// that decision. Asking both at every call site is where the dependence crept in:
// when several places each decide whether a button is enabled, one place will
// eventually get it wrong, and a button that can be pressed while the page has gone
// is the same trap the screen readers cannot see, because the button *looks* usable.
//
// So there is exactly one question now: what is this button showing. A ready state
// carries its own label and enablement. A busy state carries what the response area
// speaks while the exchange is in flight, and has no way to be enabled at all -
// there is no label to switch on that the next thing to finish would then have to
// switch off.
namespace Welsabex.App.Shell;

/// <summary>
/// What the agent request button is showing. One variant at a time, so a ready button
/// cannot be enabled while an exchange is in flight, and the place that speaks for the
/// button cannot fall behind the answer it is waiting on.
/// </summary>
public abstract record AgentActionButton
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so Ready, Busy and Retired are
    /// the whole set and every Match call handles all of them.
    /// </summary>
    private AgentActionButton()
    {
    }

    /// <summary>
    /// The button's text. Also what a screen reader announces, unless the response area
    /// is speaking for it.
    /// </summary>
    /// <param name="Enabled">Whether the button can be pressed.</param>
    public sealed record Ready(string Label, bool Enabled) : AgentActionButton
    {
        /// <inheritdoc />
        public override T Match<T>(
            Func<Ready, T> ready,
            Func<Busy, T> busy,
            Func<T> retired) => ready(this);
    }

    /// <summary>
    /// An exchange is in flight, and the response area is the better place to say so,
    /// because the button's focus has moved into it.
    /// </summary>
    /// <param name="Spoken">What that region announces.</param>
    public sealed record Busy(string Spoken) : AgentActionButton
    {
        /// <inheritdoc />
        public override T Match<T>(
            Func<Ready, T> ready,
            Func<Busy, T> busy,
            Func<T> retired) => busy(this);
    }

    /// <summary>
    /// There is no agent here to talk to, and every screen collapses the request and
    /// its answer away rather than dressing some other component up for the job - so
    /// this names that it has nothing left, rather than adopting the shape of one of
    /// the variants above.
    /// </summary>
    public sealed record Retired : AgentActionButton
    {
        /// <summary>
        /// Retired has no fields, so as records every Retired compares equal, including a
        /// separately constructed one; Instance just saves allocating.
        /// </summary>
        public static Retired Instance { get; } = new();

        /// <inheritdoc />
        public override T Match<T>(
            Func<Ready, T> ready,
            Func<Busy, T> busy,
            Func<T> retired) => retired();
    }

    /// <summary>Calls the function that matches the variant being shown.</summary>
    public abstract T Match<T>(
        Func<Ready, T> ready,
        Func<Busy, T> busy,
        Func<T> retired);
}
