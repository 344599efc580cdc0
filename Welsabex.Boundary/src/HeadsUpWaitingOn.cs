/*
 * Maps four JSON properties to the items list, the kind options, a resolution value and a viewer
 * reference.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary
{
    public sealed record HeadsUpWaitingOn
    {
        [JsonPropertyName("items")]
        public global::System.Collections.Generic.IReadOnlyList<global::Welsabex.Boundary.HeadsUpItem> Items { get; init; } = global::System.Array.Empty<global::Welsabex.Boundary.HeadsUpItem>();

        [JsonPropertyName("kindOptions")]
        public global::System.Collections.Generic.IReadOnlyList<global::Welsabex.Boundary.HeadsUpKindOption> KindOptions { get; init; } = global::System.Array.Empty<global::Welsabex.Boundary.HeadsUpKindOption>();

        [JsonPropertyName("resolvedBy")]
        public global::Welsabex.Boundary.ViewerResolution ResolvedBy { get; init; }

        [JsonPropertyName("viewer")]
        public global::Welsabex.Boundary.PersonReference Viewer { get; init; } = new global::Welsabex.Boundary.PersonReference();
    }
}
