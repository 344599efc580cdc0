/*
 * Names the glyph strings the agent board draws and the two fonts that render them. The For
 * overloads map a state glyph, a provider or a panel kind to its glyph, and any value not listed
 * falls to a default glyph. The provider overload also returns the font, because one provider's
 * mark is drawn with Symbols while the others use Icons.
 */
using Welsabex.App.Shell;
using Welsabex.Boundary;

using Microsoft.UI.Xaml.Media;

namespace Welsabex.App.Agents;

// The board's Segoe icons, one name per meaning the cards and lanes draw.
internal static class AgentGlyphs
{
	internal const string Clock = "\uE823";
	internal const string Chevron = "\uE70D";

	internal const string Link = "\uE71B";
	internal const string NoEvidence = "\uE738";
	internal const string Tag = "\uE8EC";
	internal const string After = "↪";

	internal const string Machine = "\uE7F8";

	/// <summary>
	/// Glyphs from the state and panel-kind maps are meant for this font; only the provider map
	/// says which font to use.
	/// </summary>
	internal static readonly FontFamily Icons = new("Segoe Fluent Icons");
	internal static readonly FontFamily Symbols = new("Segoe UI Symbol");

	internal static string For(AgentStateGlyph glyph) => glyph switch
	{
		AgentStateGlyph.NeedsYou => "\uE77B",
		AgentStateGlyph.Paused => "\uE769",
		AgentStateGlyph.ActionNeeded => "\uE7BA",
		AgentStateGlyph.Blocked => Clock,
		AgentStateGlyph.TestsFailing => "\uEA39",
		AgentStateGlyph.ReadyForReview => "\uE916",
		AgentStateGlyph.DraftReview => "\uE90F",
		AgentStateGlyph.Mergeable => "\uE9D9",
		AgentStateGlyph.Conflicting => "\uE7B8",
		AgentStateGlyph.BehindBase => "\uF0E3",
		AgentStateGlyph.Working => "\uE768",
		AgentStateGlyph.Waiting => "\uE7A7",
		AgentStateGlyph.Stale => "\uE896",
		AgentStateGlyph.Passing => "\uE708",
		AgentStateGlyph.Done => "\uE930",
		_ => "\uF16A",
	};

	// The provider's mark and the font that draws it.
	internal static (string Glyph, FontFamily Font) For(AgentProvider provider) => provider switch
	{
		AgentProvider.Codex => ("\uE756", Icons),
		AgentProvider.Claude => ("✦", Symbols),
		_ => ("\uE950", Icons),
	};

	/// <summary>
	/// Working panels use the same glyph as the Stale state.
	/// </summary>
	internal static string For(AgentPanelKind kind) => kind switch
	{
		AgentPanelKind.Working => "\uE896",
		AgentPanelKind.Settled => "\uE72E",
		_ => "\uE783",
	};
}
