/*
 * Applies sprint-settings changes, toggles context tracking on the selected card, signs out and
 * switches projects. Each path updates the immutable shell state through Replace, awaits remote
 * work, then compares captured counters (_accountGeneration, the notice generation) or targets
 * against current values and drops the result if they moved. Sign-out and project switch both
 * flush held edits first and stop if that flush leaves edits unsent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public sealed partial class ShellPresenter : IDisposable
{
	/// <summary>
	/// The new settings state is shown at once; a remote write happens only when the step carries
	/// both sent settings and a target.
	/// </summary>
	private async Task ApplySprintsSettingsStepAsync((SprintsSettingsState Settings, SentSettings? Sent) step)
	{
		Replace(State with { SprintsSettings = step.Settings });
		SentSettings? sent = step.Sent;
		if (sent is null || step.Settings.Target is not { } target)
			return;
		int generation = _accountGeneration;
		BriefRefusal? refusal = null;
		BriefWriteResult result = BriefWriteResult.None;
		try
		{
			result = await WithBriefTokenAsync<BriefWriteResult>(
				token => WriteSprintsSettingsAsync(token, target, sent)).ConfigureAwait(true);
		}
		catch (SharedApiException error)
		{
			refusal = BriefRefusal.From(error);
		}
		catch (Exception error) when (error is not OperationCanceledException)
		{
			refusal = BriefRefusal.Unreached("Welsabex couldn’t confirm this change. Try again: it won’t be saved twice.");
		}
		// The outcome is dropped if the account changed or the settings now point at another
		// target while the write was awaited.
		if (generation != _accountGeneration || State.SprintsSettings.Target != target)
			return;
		ReplaceSprintsSettings(settings => SettleSprintsSettings(settings, sent, result, refusal));
		await RefreshSprintsSettingsAsync().ConfigureAwait(true);
		if (State.Brief.Target == target)
			await RefreshBriefAsync().ConfigureAwait(true);
		// A null refusal or one that still means the change landed resets the board brief and
		// rereads the board and sync state.
		if (refusal is null || BriefRefusals.MeansLanded(refusal))
		{
			Replace(State with { BoardBrief = BoardBriefRead.NotAsked.Instance });
			RefreshSprintBoard();
			await RereadSyncAfterWriteAsync().ConfigureAwait(true);
		}
	}

	public async Task SetContextTrackingAsync(bool tracked)
	{
		// Ignored unless the selected task is a context task and no tracking change is already
		// pending.
		if (!State.SelectedTaskIsContext || State.IsTrackingPending)
			return;
		if (State.ActiveProjectId is not { } projectId || State.SelectedCardId is not { } cardId)
			return;
		int noticeGeneration = _session.NoticeGeneration;
		int accountGeneration = _accountGeneration;
		Replace(State with { IsTrackingPending = true, TrackingError = null });
		CatalogOutcome outcome = await _catalog.SetContextTrackingAsync(projectId, cardId, tracked, default).ConfigureAwait(true);
		// Stale results are discarded when the notice generation, active project, account or a
		// project switch changed during the await.
		if (noticeGeneration != _session.NoticeGeneration || State.ActiveProjectId != projectId
			|| State.SwitchTarget is not null || accountGeneration != _accountGeneration)
			return;
		Replace(outcome.Match<ShellState>(
			result => State.WithCatalog(new CatalogCondition.Ready(result.Catalog)) with { IsTrackingPending = false },
			error => State with { IsTrackingPending = false, TrackingError = error.UserMessage }));
	}

	public async Task SignOutAsync()
	{
		IAuthSessionStore? auth = _auth;
		if (auth is null)
			return;
		// Sign-out waits for the edit flush at most SignOutSendBound. Keys refused during that
		// wait, for example before {a} and after {a, b} giving [b], are recorded and sign-out
		// stops.
		if (State.EditsGoToSharedBoard)
		{
			HashSet<HeldEditKey> handedBackBefore = State.RefusedEdits.Select(edit => edit.Key).ToHashSet();
			await Task.WhenAny(FlushEditsAsync(), Task.Delay(SignOutSendBound)).ConfigureAwait(true);
			HeldEditKey[] stopped = State.RefusedEdits.Select(edit => edit.Key)
				.Where(key => !handedBackBefore.Contains(key)).ToArray();
			if (stopped.Length != 0)
			{
				Replace(State with { SignOutStoppedFor = [.. State.SignOutStoppedFor, .. stopped] });
				return;
			}
		}
		// Failures from the auth store are ignored, and the notice is cleared either way; Post is
		// used because the continuation above runs with ConfigureAwait(false).
		try
		{
			await auth.SignOutAsync(default).ConfigureAwait(false);
		}
		catch (Exception)
		{
		}
		Post(() => Replace(State.WithAuthNotice(null)));
	}

	public async Task<bool> SwitchToProjectAsync(string projectId, string? retiringIntroductionId = null)
	{
		ArgumentNullException.ThrowIfNull(projectId);
		// Returns false while another transition or switch is running or the project isn't
		// switchable and listed in a ready catalog; an already active project with a ready host
		// just closes the switcher.
		if (_transitionInFlight || State.SwitchTarget is not null)
			return false;
		if (!State.CanSwitchToProject(projectId)
			|| State.Catalog is not CatalogCondition.Ready ready
			|| ready.Catalog.Projects.FirstOrDefault(project => project.Id == projectId) is not { } row)
			return false;
		if (row.Id == ready.Catalog.ActiveProjectID && State.Host is HostCondition.Ready)
		{
			Replace(State.SwitcherShown(false));
			return true;
		}
		BoardLoadContext? context = BoardLoadDiagnostics.IsEnabled ? CurrentBoardContext : null;
		using IDisposable? correlation = context is null ? null : BoardLoadDiagnostics.Correlate(context);
		using IDisposable handlerMeasure = BoardLoadDiagnostics.Measure("project-switch-handler");
		BoardLoadDiagnostics.Mark("accepted-handler");
		// Blocks re-entry for the whole switch; the finally clears it on every exit path.
		_transitionInFlight = true;
		int generation = _accountGeneration;
		try
		{
			bool flushed;
			using (BoardLoadDiagnostics.Measure("draft-flush"))
				flushed = await FlushEditsAsync().ConfigureAwait(true);
			if (!flushed)
			{
				Replace(State.SwitcherShown(false));
				return false;
			}
			// The flush awaited, so account, switchability and the catalog row are checked again
			// and the fresher row is used.
			if (generation != _accountGeneration || !State.CanSwitchToProject(projectId)
				|| State.Catalog is not CatalogCondition.Ready current
				|| current.Catalog.Projects.FirstOrDefault(project => project.Id == projectId) is not { } refreshed)
				return false;
			row = refreshed;
			LeaveProject();
			BoardLoadContext? switched = context is null ? null : CurrentBoardContext! with { ProjectId = row.Id };
			if (context is not null && switched is not null)
				BoardLoadDiagnostics.LinkContexts(context, switched);
			using IDisposable? switchedCorrelation = switched is null ? null : BoardLoadDiagnostics.Correlate(switched);
			_syncLoop?.InvalidateContext();
			Replace(State.SwitchingProject(new ProjectSwitchTarget(row.Id, row.Name)));
			// Per-project seed and introduction flags are reset before the catalog marks the new
			// project opened.
			_seedSent = false;
			_introductionSeedAttempted = false;
			_introductionEntryRouted = false;
			_projectOpened = true;
			CatalogOutcome outcome;
			using (BoardLoadDiagnostics.Measure("catalog-mark-opened"))
				outcome = await _catalog.MarkProjectOpenedAsync(row.Id, default, retiringIntroductionId).ConfigureAwait(true);
			BoardLoadDiagnostics.Mark("catalog-open-completed");
			CatalogProject opened = row;
			// Success and failure each finish through their own handler, whose result is returned.
			return await outcome.Match<Task<bool>>(
				snapshot => CompleteProjectSwitchAsync(snapshot, opened),
				error => FailProjectSwitchAsync(error, opened)).ConfigureAwait(true);
		}
		finally
		{
			_transitionInFlight = false;
		}
	}
}
