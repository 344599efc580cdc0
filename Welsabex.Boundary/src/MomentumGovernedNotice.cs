/*
 * A JSON-bound notice holding display text, an optional detail string and a SignalTone; Text
 * defaults to empty when absent.
 */
namespace Welsabex.Boundary;

using System.Text.Json.Serialization;

public sealed record MomentumGovernedNotice
{
	[JsonPropertyName("detail")]
	public string? Detail { get; init; }

	[JsonPropertyName("text")]
	public string Text { get; init; } = "";

	[JsonPropertyName("tone")]
	public SignalTone Tone { get; init; }
}
