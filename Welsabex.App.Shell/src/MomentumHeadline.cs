/*
 * Immutable record holding two strings, Emphasis and Remainder, with value-based equality.
 */
namespace Welsabex.App.Shell;

public sealed record MomentumHeadline(
    string Emphasis,
    string Remainder);
