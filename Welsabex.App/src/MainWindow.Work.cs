/*
 * Builds the Work section's grids once and joins its views to the presenter. On each render it
 * picks what stands in the section: nothing, the Agents board, or the You board with either the
 * pane inspector or the expanded editor. The board, inspector, Agents board and drawer share one
 * stage grid, and the stage and the expanded editor share one row, so visibility alone decides
 * which is seen. Two flags remember what the last render left shown, so the board stands down and
 * the Agents board is released once, when they leave, rather than on every render.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Welsabex.App.Brief;
using Welsabex.App.Inspector;
using Welsabex.App.Shell;
using Welsabex.Boundary;

namespace Welsabex.App;

// The Work section: the task surface row, the sprint strip, the board or its loading frame with the inspector,
// the Agents board, the tech-debt drawer over them, and the expanded task editor.
internal sealed partial class MainWindow
{
    /// <summary>
    /// True while the last render showed the Work section; lets RenderWork call StandDown only on
    /// the change from shown to hidden.
    /// </summary>
    private bool _workShown;
    /// <summary>
    /// True while the last render showed the Agents board; HideAgents clears it.
    /// </summary>
    private bool _agentsShown;

    /// <summary>
    /// Returns the built grids for the constructor to keep. It reads _presenter for the back
    /// button's action, so the presenter must exist before this runs.
    /// </summary>
    private (Grid Work, Grid Stage, Grid Board, Grid Expanded) LayOutWork()
    {
        // The board and its loading frame fill the same cell; RenderWork shows the board only once
        // the load is Ready.
        var board = new Grid();
        board.Children.Add(_board.Root);
        board.Children.Add(_loading.Root);
        _inspector.Root.Width = Chrome.Metric("WelsabexInspectorWidth");
        _inspector.Root.Margin = new Thickness(16, 0, 0, 0);
        Grid.SetColumn(_inspector.Root, 1);
        // The Agents board and the drawer span both stage columns, covering the board's and the
        // inspector's place. Because they are added later they draw above them, with the drawer
        // topmost.
        Grid.SetColumnSpan(_agents.Root, 2);
        Grid.SetColumnSpan(_drawer.Root, 2);
        var stage = new Grid();
        // The board's column takes the remaining width, and the inspector's column sizes to the
        // inspector's fixed width.
        stage.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        stage.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        stage.Children.Add(board);
        stage.Children.Add(_inspector.Root);
        stage.Children.Add(_agents.Root);
        stage.Children.Add(_drawer.Root);

        // The expanded editor takes the stage's place; its way back is the board.
        var back = BriefFields.Quiet("Back to Tasks", true, _presenter.CollapseTask, "WelsabexAccent");
        back.HorizontalAlignment = HorizontalAlignment.Left;
        var expanded = new Grid { RowSpacing = 12 };
        // Row 0 holds the back button; row 1 holds the expanded editor, filling the rest.
        expanded.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        expanded.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_expanded.Root, 1);
        expanded.Children.Add(back);
        expanded.Children.Add(_expanded.Root);

        // Rows: the surface controls, then the sprint strip, then the stage and the expanded grid
        // together in the last row, one of them collapsed at a time.
        var work = new Grid { RowSpacing = 12, Padding = new Thickness(24, 0, 24, 24) };
        work.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        work.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        work.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_strip.Root, 1);
        Grid.SetRow(stage, 2);
        Grid.SetRow(expanded, 2);
        work.Children.Add(_surface.Root);
        work.Children.Add(_strip.Root);
        work.Children.Add(stage);
        work.Children.Add(expanded);
        return (work, stage, board, expanded);
    }

    private void JoinWork()
    {
        _surface.SwitchRequested += _presenter.SwitchTaskSurface;
        _surface.ProviderChosen += _presenter.ChooseAgentProvider;
        _surface.SprintChosen += _presenter.ChooseSprintFilter;
        _surface.TechDebtToggled += _presenter.ToggleTechDebtDrawer;
        _strip.BriefRequested += _presenter.OpenBriefPage;
        // The sprint surface is read from the presenter's state when the event fires, not when it
        // is joined, so it follows any surface switched to since.
        _strip.NoticeDismissed += () => _presenter.DismissBoardNotice(SprintSurfaceOf(_presenter.State));
        // Focus leaving the drawer goes straight to the surface controls' FocusTechDebt, without a
        // presenter call.
        _drawer.FocusLeft += _surface.FocusTechDebt;
        _drawer.CloseRequested += () => _presenter.CloseTechDebtDrawer(SprintSurfaceOf(_presenter.State));
        _drawer.PullRequested += (taskId, sprint) => _ = _presenter.PullFromTechDebtAsync(SprintSurfaceOf(_presenter.State), taskId, sprint);

        _board.MoveRequested += (cardId, lane) => _ = _presenter.MoveCardAsync(cardId, lane);
        _board.CreateRequested += _presenter.OpenCreator;
        _board.ClearRequested += () => _ = _presenter.ClearDoneAsync();
        _board.DeleteRequested += cardId => _ = _presenter.DeleteCardAsync(cardId);
        _board.CardSelected += _presenter.SelectCard;
        // Selecting and pressing a card both select it.
        _board.CardPressed += _presenter.SelectCard;
        _board.CardActivated += cardId =>
        {
            // Selection comes first, so the activated card is the selected one when ExpandTask
            // runs.
            _presenter.SelectCard(cardId);
            _presenter.ExpandTask();
        };
        _board.CapsuleActionInvoked += cardId => _ = _presenter.InvokeCapsuleActionAsync(cardId);
        // The choice is one of three cases (tech debt, a sprint, or a task kind), each mapped to
        // its presenter call; the resulting task is discarded.
        _board.BriefChosen += choice => _ = choice.Match(
            debt => _presenter.MoveTaskToTechDebtAsync(debt.TaskId),
            sprint => _presenter.MoveTaskToSprintAsync(sprint.TaskId, sprint.Target),
            kind => _presenter.SetTaskKindAsync(kind.TaskId, kind.Choice, kind.Shown));
        _board.HandOverNoticeDismissed += _presenter.DismissAgentNotice;
        _board.ShowOnAgentsBoardRequested += _presenter.ShowHandedOverTask;
        _loading.RetryRequested += () => _ = _presenter.RetryBoardAsync();

        // The pane and the expanded stage get identical handlers, so edits behave the same from
        // either.
        JoinInspector(_inspector);
        JoinInspector(_expanded);
        // Only the pane inspector hands focus back to the board's hand-over notice.
        _inspector.HandOverLeftWithFocus += _board.FocusHandOverNotice;

        _agents.CardSelected += taskId => _presenter.SelectAgentTask(taskId);
        _agents.CardExpandRequested += _presenter.ExpandAgentTask;
        _agents.DoneWindowChosen += _presenter.ChooseAgentDoneWindow;
        _agents.NoticeDismissed += _presenter.DismissAgentNotice;
        _agents.MoveToTechDebtRequested += taskId => _ = _presenter.MoveTaskToTechDebtAsync(taskId);
        _agents.RouteRequested += (taskId, machine) => _ = _presenter.RouteAgentTaskAsync(taskId, machine);
        _agents.Inspector.ExpandRequested += _presenter.ExpandAgentTask;
        _agents.Inspector.CloseDetailsRequested += () => _presenter.SelectAgentTask(null);
        _agents.Inspector.ActionRequested += taskId => _presenter.RequestAgentAction(taskId);
        // The sheet's detail marks its action requests with fromSheet; the board inspector's
        // requests use the default.
        _agentSheet.Detail.ActionRequested += taskId => _presenter.RequestAgentAction(taskId, fromSheet: true);
        // Both detail views answer requests, open targets and open output through the same
        // presenter calls.
        foreach (var detail in new[] { _agents.Inspector, _agentSheet.Detail })
        {
            detail.RespondRequested += _presenter.RespondToAgentRequest;
            detail.OpenRequested += _presenter.OpenAgentDetailTarget;
            detail.OutputRequested += (taskId, url) => _ = _presenter.OpenAgentOutputAsync(taskId, url);
        }
    }

    /// <summary>The task editor's events, the same from the pane and the expanded stage; the creator's
    /// relationship events reach the same methods as the task's.</summary>
    private void JoinInspector(InspectorView view)
    {
        view.TrackingRequested += tracked => _ = _presenter.SetContextTrackingAsync(tracked);
        view.DiscardDraftRequested += _presenter.DiscardDraft;
        view.TakeRequested += () => _ = _presenter.TakeTaskAsync();
        view.HandOverRequested += taskId => _ = _presenter.HandTaskToAgentsAsync(taskId);
        view.EditorLeft += () => _ = _presenter.LeaveEditorAsync();
        view.TitleSubmitted += () => _ = _presenter.SubmitTaskTitleAsync();
        view.CreateRequested += () => _presenter.OpenCreator(WorkLane.Backlog);
        view.ExpandRequested += _presenter.ExpandTask;
        view.TextEdited += _presenter.EditTaskText;
        view.MoveRequested += (cardId, lane) => _ = _presenter.MoveCardAsync(cardId, lane);
        view.CreatorTextEdited += _presenter.EditCreatorText;
        view.CreatorLaneChosen += _presenter.ChooseCreatorLane;
        view.CreateSubmitted += () => _ = _presenter.SubmitCreatorAsync();
        view.CreateCancelled += _presenter.CancelCreator;

        var relationships = view.Relationships;
        // Each handler is made once and added to both the task's and the creator's event, so one
        // delegate serves the pair.
        Action<BlockerKind> kind = chosen => _ = _presenter.ChooseBlockerKindAsync(chosen);
        Action<string> who = typed => _ = _presenter.TypeBlockerWhoAsync(typed);
        Action<PersonPresentation> person = chosen => _ = _presenter.ChooseBlockerPersonAsync(chosen);
        Action<string> what = typed => _ = _presenter.TypeBlockerWhatAsync(typed);
        Action clear = () => _ = _presenter.ClearTaskBlockerAsync();
        relationships.KindChosen += kind;
        relationships.WhoTyped += who;
        relationships.WhoChosen += person;
        relationships.WhatTyped += what;
        relationships.ClearRequested += clear;
        relationships.CreatorKindChosen += kind;
        relationships.CreatorWhoTyped += who;
        relationships.CreatorWhoChosen += person;
        relationships.CreatorWhatTyped += what;
        relationships.CreatorBlockerCleared += clear;
        relationships.PersonToggled += personId => _ = _presenter.ToggleAffectedPersonAsync(personId);
        relationships.AssumptionAdded += _presenter.AddAssumption;
        relationships.AssumptionRemoved += _presenter.RemoveAssumption;
        relationships.AssumptionTyped += _presenter.TypeAssumption;
        relationships.AssumptionWhoTyped += _presenter.TypeAssumptionLeader;
        relationships.AssumptionWhoChosen += _presenter.ChooseAssumptionLeader;
        // "Replace these words" unfreezes the blocker's fields, which the next drawing reads.
        relationships.Rewrote += () => Render(_presenter.State);
    }

    /// <summary>
    /// Runs on each render, also while Work is hidden, so it can notice the section being left.
    /// </summary>
    private void RenderWork(ShellState state, DateTimeOffset now)
    {
        var shown = state.Section == NavigationSection.Work && !state.ShowsBrief;
        Show(_work, shown);
        if (!shown)
        {
            // The board stands down and the Agents board is released only on the first render
            // after leaving Work; later hidden renders return at once.
            if (_workShown)
            {
                _workShown = false;
                _board.StandDown();
                HideAgents();
            }

            return;
        }

        _workShown = true;
        var agentBoard = AgentBoardPresentation.For(state);
        var row = TaskRowBrief.For(state, state.TaskSurface, now);
        _surface.Update(agentBoard);
        _surface.UpdateBrief(row);
        _strip.Update(row.Strip);
        _drawer.Update(row.Strip);

        // The expanded editor exists only on the You board. With TaskExpanded true but the Agents
        // surface chosen, expanded is false and the stage stays shown.
        var onAgents = state.TaskSurface == TaskSurface.Agents;
        var expanded = !onAgents && state.TaskExpanded;
        Show(_stage, !expanded);
        Show(_expandedStage, expanded);
        Show(_boardStage, !onAgents);
        Show(_inspector.Root, !onAgents);
        Show(_agents.Root, onAgents);
        if (onAgents)
        {
            _agentsShown = true;
            // The zone derived from the agent environment is handed to the age function for each
            // reported time.
            var zone = AgentBoardChrome.Zone(state.AgentEnvironment);
            AgentTaskDetailPresentation? detail = AgentTaskDetailPresentation.For(state);
            // The notice goes to the Agents board only while no overlay is open; otherwise it gets
            // null.
            _agents.Update(
                agentBoard,
                reportedAt => AgentBoardChrome.Age(reportedAt, agentBoard, zone),
                // The expanded detail is the sheet's, over the board.
                detail is { Expanded: false } ? detail : null,
                AgentTaskActionPresentation.For(agentBoard, state),
                state.Overlay is null ? AgentNoticePresentation.For(state) : null,
                AgentsBrief.For(state));
            return;
        }

        // On the You board, the Agents board is released if the previous render showed it.
        HideAgents();
        _loading.Update(state.BoardLoad);
        // The loading frame is always updated; the board itself shows only in the Ready state.
        Show(_board.Root, state.BoardLoad is BoardLoadState.Ready);
        _board.Update(
            BoardPresentation.For(state),
            state.SelectedCardId,
            state.AcceptsGesture,
            state.CelebrateDoneClear,
            state.DoneClear is DoneClearArming.Expected,
            AgentNoticePresentation.ForYouBoard(state));
        // Only the editor on screen is updated; the other is not updated this render.
        var editor = expanded ? _expanded : _inspector;
        editor.Update(state.EditorView, InspectorGates.For(state), state.Write is WriteCondition.Saving);
        editor.UpdateTracking(state);
    }

    /// <summary>The Agents board was just hidden: what its Done lane's title holds is released.</summary>
    private void HideAgents()
    {
        // The flag makes Hidden run once per hiding, however many renders follow.
        if (_agentsShown)
        {
            _agentsShown = false;
            _agents.Hidden();
        }
    }

    /// <summary>
    /// The Agents task surface maps to the Agents sprint surface; every other task surface maps to
    /// Board.
    /// </summary>
    private static SprintSurface SprintSurfaceOf(ShellState state) =>
        state.TaskSurface == TaskSurface.Agents ? SprintSurface.Agents : SprintSurface.Board;
}
