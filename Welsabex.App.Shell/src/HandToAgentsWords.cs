using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The words the hand-over surfaces share.
/// </summary>
public static class HandToAgentsWords
{
    /// <summary>The action's name, everywhere it appears.</summary>
    public const string Action = "Hand to Agents…";

    /// <summary>The hand-over's own status, for the changes strip.</summary>
    public const string Sending = "Handing to your agents";

    /// <summary>The button the confirmation offers besides the action.</summary>
    public const string ShowOnAgentsBoard = "Show on the Agents Board";

    /// <summary>
    /// The settle did not run. Never "the task didn't move": it may already have.
    /// </summary>
    public const string Unconfirmed =
        "Welsabex couldn’t confirm the hand-over. Check the Agents board after the next "
        + "update before you try again.";

    /// <summary>A request that needed an account and the session had none.</summary>
    public const string SignedOut = "Sign in to Welsabex Buzz to hand tasks to agents.";

    /// <summary>
    /// The edit that beat this hand-over onto the server made the settle clash.
    /// </summary>
    public const string EditNotSaved =
        "Your last change to this task wasn’t saved, so it wasn’t handed over. "
        + "Check it and try again.";

    /// <summary>The server answered, and the item is as it was.</summary>
    public const string NotHandedOver =
        "Welsabex couldn’t hand this task to your agents. Nothing changed — try again.";

    /// <summary>
    /// The confirmation to show before handing — absent when the hand-over needs
    /// none.
    /// </summary>
    public static ConfirmationPrompt? ConfirmFor(AgentHandOver handOver) => handOver switch
    {
        AgentHandOver.Move => new ConfirmationPrompt(
            "Hand this task to your agents?",
            "It moves to the Agents board, in the same lane. You can’t move it back.",
            "Hand to Agents",
            false),
        AgentHandOver.TransferAndMove => new ConfirmationPrompt(
            "Take this task and hand it to your agents?",
            "It becomes yours and moves to the Agents board, in the same lane. "
            + "You can’t move it back.",
            "Take and Hand to Agents",
            false),
        AgentHandOver.NoAssistedRoute => null,
    };

    /// <summary>Whether an outcome can offer "Show on the Agents Board".</summary>
    public static bool OffersShow(AgentEnrollOutcome outcome)
    {
        // A null outcome throws here instead of reading as "no offer".
        ArgumentNullException.ThrowIfNull(outcome);
        // Only the first case decides by its own flag, so the button appears just when that flag
        // is true. The other five cases never offer it, whatever they carry.
        return outcome.Match(
            onAgentsBoard => onAgentsBoard,
            () => false,
            () => false,
            () => false,
            (_) => false,
            (_) => false);
    }
}
