using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// The secondary action of an introduction coach card: its title, and whether
/// taking it leaves the tour.
public sealed record IntroductionCoachSecondary(string? Title, bool LeavesTour)
{
    public static IntroductionCoachSecondary None { get; } = new(null, false);

    /// Goes back a step and stays in the tour.
    public static IntroductionCoachSecondary Back { get; } = new("Back", false);

    /// Leaves the tour.
    public static IntroductionCoachSecondary Leave { get; } = new("Leave the tour", true);

    /// The affordance to offer for a step: a card's own secondary title when it
    /// has one, nothing for a card without one, and otherwise back or leave
    /// depending on whether the step declares a back action.
    public static IntroductionCoachSecondary For(IntroductionCoachStep? step)
    {
        if (step is null)
        {
            return None;
        }

        // A card with its own secondary title leaves the tour with that title.
        if (step.Card is { SecondaryTitle: { Length: > 0 } secondary })
        {
            // An empty title fails the pattern above and falls through to None.
            return new IntroductionCoachSecondary(secondary, true);
        }

        // A card without a title of its own offers nothing. Only cardless steps get back or leave.
        if (step.Card is not null)
        {
            return None;
        }

        // With no back action, the only way off the step is leaving the tour.
        var hasBackAction = step.BackAction is not null;
        return hasBackAction ? Back : Leave;
    }
}
