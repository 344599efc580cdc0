/*
 * Maps an IntroductionLeaveOutcome to one of three responses: do nothing, ask for a project name,
 * or show an error message. Callers branch on the result through Match rather than by type tests.
 */
using System;

namespace Welsabex.App.Shell;

public abstract record IntroductionLeaveResponse
{
	/// <summary>
	/// Private, so only the nested records can derive from it, which keeps the three Match branches
	/// complete.
	/// </summary>
	private IntroductionLeaveResponse() { }

	public static IntroductionLeaveResponse Resolve(
	    IntroductionLeaveOutcome outcome,
	    string? lastError) {
	    ArgumentNullException.ThrowIfNull(outcome);
	    // Both opened and notOnIntroduction give Nothing. A failure shows lastError, or
	    // FallbackError when lastError is null.
	    return outcome.Match<IntroductionLeaveResponse>(
	        opened: _ => Nothing.Instance,
	        needsNewProject: () => AskForProjectName.Instance,
	        failed: () => new ShowError(
	            lastError ?? FallbackError),
	        notOnIntroduction: () => Nothing.Instance);
	}

	public abstract T Match<T>(
	    Func<T> nothing,
	    Func<T> askForProjectName,
	    Func<string, T> showError);

	public const string FallbackError =
	    "Your project could not be opened. Start Here is unchanged.";

	public sealed record Nothing : IntroductionLeaveResponse
	{
		private Nothing() { }

		public static Nothing Instance { get; } = new();

		public override T Match<T>(
	        Func<T> nothing,
	        Func<T> askForProjectName,
	        Func<string, T> showError) =>
	        nothing();
	}

	public sealed record AskForProjectName : IntroductionLeaveResponse
	{
		private AskForProjectName() { }

		public static AskForProjectName Instance { get; } = new();

		public override T Match<T>(
	        Func<T> nothing,
	        Func<T> askForProjectName,
	        Func<string, T> showError) =>
	        askForProjectName();
	}

	/// <summary>
	/// The only case that carries data. Its Message is handed to the showError branch.
	/// </summary>
	public sealed record ShowError(string Message) : IntroductionLeaveResponse
	{
		public override T Match<T>(
	        Func<T> nothing,
	        Func<T> askForProjectName,
	        Func<string, T> showError) =>
	        showError(Message);
	}
}
