// An action's message is the same wherever it is shown
//
// An answer is announced out of the request button, read from the heads-up, and drawn
// on a page's own board - always the same wording, because every one of those places
// was handed the same message and was free to dress it up differently from the next.
//
// Title, message, and failure, speak for the one place an answer belongs. What a
// page's own region enrols against and what the heads-up reads both ask for it,
// rather than each rebuilding its own rendering of the same presence and the same
// failure state.
namespace Welsabex.App.Shell;

/// <summary>
/// The visible part of an action's answer: the message, and whether it is a problem.
/// Everywhere an answer is shown shows exactly these 2 things, so a screen cannot
/// forget, reinterpret, or dress up one of them on its way to the next.
/// </summary>
/// <remarks>
/// What is absent matters as much as what is here. An answer carries no wording of
/// its own for telling someone to read it aloud; it is spoken through the area that
/// owns the answer.
/// </remarks>
/// <param name="Title">What the result is about.</param>
/// <param name="Message">The wording from the agent, already ready to show.</param>
/// <param name="IsProblem">
/// Whether the task could not be taken. Loud when it is, quiet when it is not.
/// </param>
/// <param name="Serial">Which answer this is.</param>
/// <param name="OffersShow">Whether the board can offer to show an enrolment.</param>
public sealed record AgentNoticePresentation(
    string Title,
    string Message,
    bool IsProblem,
    long Serial,
    bool OffersShow = false)
{
    /// <summary>How the close action is spoken by the region it closes.</summary>
    public const string DismissSpoken = "Dismiss action message";

    /// <summary>
    /// The result to show, or null when there is nothing to show.
    /// </summary>
    /// <remarks>
    /// The answer to a release is held back here; it belongs to the heads-up, which
    /// reads it through <see cref="ForHeadsUp"/>.
    /// </remarks>
    public static AgentNoticePresentation? For(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Read once, so the test and the copied fields come from the same notice.
        var notice = state.AgentNotice;
        // Release is the only request kept out here, so a Release notice goes to ForHeadsUp and
        // never to this page region.
        if (notice is null || notice.Request is AgentOperationRequest.Release)
            return null;
        // OffersShow stays false here; only ForYouBoard sets it. Serial is copied so two answers
        // with identical wording still compare unequal as records.
        return new AgentNoticePresentation(
            notice.TaskTitle,
            notice.Answer.Message,
            notice.Answer.IsProblem,
            notice.Serial);
    }

    /// <summary>
    /// A let-go, which has no page to put its answer on at all - neither holds a task
    /// to show, so there is nowhere for the page's board to enrol and put the result.
    /// </summary>
    public static AgentNoticePresentation? ForHeadsUp(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        var notice = state.AgentNotice;
        // This is the exact inverse of the test in For, so any non-null notice is returned by one
        // of the two and never by both.
        if (notice is null || notice.Request is not AgentOperationRequest.Release)
            return null;
        return new AgentNoticePresentation(
            notice.TaskTitle,
            notice.Answer.Message,
            notice.Answer.IsProblem,
            notice.Serial);
    }

    /// <summary>
    /// An enrolment, which does have a board to put its answer on, and may offer to
    /// show the handed-over task.
    /// </summary>
    public static AgentNoticePresentation? ForYouBoard(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        var notice = state.AgentNotice;
        // An Enroll notice also passes the test in For, so For and this method both return it;
        // only this one can have OffersShow set.
        if (notice is null || notice.Request is not AgentOperationRequest.Enroll)
            return null;
        // OffersShow comes from the shell state rather than from the notice itself.
        return new AgentNoticePresentation(
            notice.TaskTitle,
            notice.Answer.Message,
            notice.Answer.IsProblem,
            notice.Serial,
            state.CanShowHandedOverTask);
    }
}
