using System.Collections.Immutable;

namespace Welsabex.SharedApi;

/// <param name="Area">A named standards area.</param>
/// <param name="Items">The area's rules.</param>
public sealed record BriefStandard(string Area, ImmutableArray<string> Items);
