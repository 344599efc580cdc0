namespace Welsabex.App.Shell;

/// <summary>
/// Immutable state carrier for the task-creator panel.
/// <para>
/// Tracks whether the panel is open and whether the draft has a title.
/// All transitions produce new instances — no mutation.
/// </para>
/// </summary>
public sealed record TaskCreatorState
{
	/// <summary>Singleton closed state — the initial.</summary>
	public static TaskCreatorState Closed { get; } = new(isOpen: false, draftHasTitle: false);

	/// <summary>
	/// Private, so Closed and Open are the only ways to get a state; a closed panel therefore never
	/// reports a titled draft.
	/// </summary>
	private TaskCreatorState(bool isOpen, bool draftHasTitle)
	{
		IsOpen = isOpen;
		DraftHasTitle = draftHasTitle;
	}

	/// <summary>Factory for the open state with explicit title flag.</summary>
	public static TaskCreatorState Open(bool draftHasTitle)
		=> new(isOpen: true, draftHasTitle: draftHasTitle);

	/// <summary>
	/// Get-only, so a with expression cannot change these flags.
	/// </summary>
	public bool IsOpen { get; }
	public bool DraftHasTitle { get; }
}
