/*
 * Holds the two optional parts of the inbox payload, each null when its JSON property is absent.
 */
namespace Welsabex.Boundary
{
    public sealed record HeadsUpInbox
    {
        [global::System.Text.Json.Serialization.JsonPropertyName("viewerUnresolved")]
        public global::Welsabex.Boundary.HeadsUpViewerUnresolved? ViewerUnresolved { get; init; }

        [global::System.Text.Json.Serialization.JsonPropertyName("waitingOn")]
        public global::Welsabex.Boundary.HeadsUpWaitingOn? WaitingOn { get; init; }
    }
}
