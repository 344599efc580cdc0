/*
 * Works the Heads Up inbox through the shell, using items that wait on the viewer from the sample
 * board or from a shared project. SampleAsync loads the sample workspace and answers the viewer
 * and one task. InboxAsync waits until the Heads Up presentation is Waiting and its rows meet a
 * condition, then returns those rows. The tests answer rows through the Presenter and wait for the
 * row count to drop.
 */
using Welsabex.App.Shell;
using Welsabex.Boundary;

namespace Welsabex.Tests;

/// <summary>Job 18: the Heads Up inbox and its answers, on a local project's board.</summary>
public sealed class HeadsUpTests(StandIns stand) : IClassFixture<StandIns>
{
    [Fact]
    public async Task A_blocked_task_and_an_assumption_wait_in_Heads_Up_until_they_are_answered()
    {
        await using var shell = await Shell.StartAsync(stand);
        var (viewer, sketch) = await SampleAsync(shell);
        // Blocking the sketch task on the viewer for a decision adds a blocker row beside the
        // sample's one assumption, making two rows.
        await shell.Session.DispatchAsync(WorkspaceCommand.ForUpdateBlockerFields(
            "block", sketch, BlockerKind.Decision, new BlockerWho { Person = new PersonReference { Id = viewer } }, "Pick a style"), headsUp: true);
        var rows = await InboxAsync(shell, rows => rows.Count == 2);

        shell.Presenter.SelectHeadsUpRow(rows.Single(row => row.Kind == HeadsUpItemKind.Assumption));
        Assert.True(HeadsUpDetail.For(shell.State).Controls.Decide);
        // Proceed settles the assumption with its comment, leaving only the blocker row.
        await shell.Presenter.AnswerHeadsUpDecisionAsync(HeadsUpDecisionAnswer.Proceed, "Monthly it is.");
        var blocker = Assert.Single(await InboxAsync(shell, rows => rows.Count == 1));

        shell.Presenter.SelectHeadsUpRow(blocker);
        Assert.Equal(sketch, HeadsUpDetail.For(shell.State).ClearsBlockerFor);
        // Clearing the blocker empties the inbox and leaves no pending answers behind.
        await shell.Presenter.ClearBlockerAsync(sketch);
        await InboxAsync(shell, rows => rows.Count == 0);
        Assert.Empty(shell.State.HeadsUpAnswers);
    }

    [Fact]
    public async Task A_blank_comment_sends_nothing_and_an_answer_the_host_refuses_shows_its_words_under_the_row()
    {
        await using var shell = await Shell.StartAsync(stand);
        await SampleAsync(shell);
        var assumption = Assert.Single(await InboxAsync(shell, rows => rows.Count == 1));
        shell.Presenter.SelectHeadsUpRow(assumption);

        // A comment of only whitespace is dropped before anything is sent, so no answer is
        // recorded.
        await shell.Presenter.AnswerHeadsUpDecisionAsync(HeadsUpDecisionAnswer.Comment, "  ");
        Assert.Empty(shell.State.HeadsUpAnswers);

        // Someone answered first, on a read the inbox has not seen yet.
        await shell.Session.DispatchAsync(WorkspaceCommand.ForResolveAssumption(
            "elsewhere", null, assumption.Key.Assumption!.Value, AssumptionResolutionOutcome.MaintainedAsProvided, "")!);
        // The inbox still shows the assumption, so Stop is sent and refused; the refusal's words
        // become the row's answer text.
        await shell.Presenter.AnswerHeadsUpDecisionAsync(HeadsUpDecisionAnswer.Stop, "");
        Assert.Equal("This assumption is settled already.", HeadsUpDetail.For(shell.State).Answer?.Text);
    }

    [Fact]
    public async Task A_brief_change_an_agent_proposed_is_accepted_from_Heads_Up()
    {
        await using var shell = await Shell.StartAsync(stand);
        var (workspace, project) = await AccountTests.ShareP1Async(shell);
        // The agent files a proposal that changes the brief's impact section; the reply carries
        // the proposal id.
        var filed = await shell.AgentAsync("proposals", new { sections = new { impact = new { text = "Teams ship weekly" } } });
        shell.Presenter.Navigate(NavigationSection.HeadsUp);
        var row = Assert.Single(await InboxAsync(shell, rows => rows.Count == 1));

        shell.Presenter.SelectHeadsUpRow(row);
        Assert.Equal(["Accept", "Reject"], HeadsUpDetail.For(shell.State).Proposal!.Buttons.Select(button => button.Title));
        await shell.Presenter.AnswerHeadsUpProposalAsync(ProposalAnswer.Accept);
        // The answer is looked up by the brief's workspace and project, plus the proposal id.
        Assert.IsType<ProposalAnswerState.Answered>(shell.State.ProposalAnswers.For(new BriefTarget(workspace, project), (Guid)filed["proposal_id"]!));
        await InboxAsync(shell, rows => rows.Count == 0);
    }

    /// <summary>Loads the sample board; answers the viewer and the id of its unblocked backlog task.</summary>
    private static async Task<(string Viewer, string Sketch)> SampleAsync(Shell shell)
    {
        await shell.Session.DispatchAsync(WorkspaceCommand.ForLoadSampleWorkspace("sample"), headsUp: true);
        // Waiting for WaitingOn makes sure the viewer is known before it is read below.
        var state = await shell.Until(state => state.HeadsUpInbox?.WaitingOn is not null);
        var cards = Assert.IsType<HostCondition.Ready>(state.Host).Board.Columns.SelectMany(column => column.ActiveItems);
        // The task is found by its title on the sample board.
        return (state.HeadsUpInbox!.WaitingOn!.Viewer.Id, cards.Single(card => card.Title == "Sketch the onboarding").Id);
    }

    /// <summary>
    /// The cast holds because the state the wait returns is one whose presentation was already
    /// Waiting.
    /// </summary>
    private static async Task<IReadOnlyList<HeadsUpRow>> InboxAsync(Shell shell, Func<IReadOnlyList<HeadsUpRow>, bool> done) =>
        ((HeadsUpPresentation.Waiting)HeadsUpPresentation.For(await shell.Until(state =>
            HeadsUpPresentation.For(state) is HeadsUpPresentation.Waiting waiting && done(waiting.AllRows)))).AllRows;
}
