/*
 * Pins the JSON that crosses between the app and the host process: requests built by
 * WelsabexHostClient and HostRequest are serialized with BoundaryJson.Options and compared as
 * exact text, and replies are read back through Interpret followed by Snapshot. A reply that
 * failed, names another request or cannot be parsed must surface as a WelsabexHostException whose
 * BoundaryError carries a treatment and a detail. The last test fixes how lanes and timestamps are
 * spelled on the wire and which spellings are refused in either direction.
 */
using System.Text.Json;
using Welsabex.Boundary;

namespace Welsabex.Tests;

public class BoundaryTests
{
    /// <summary>
    /// Uses the shared boundary options, so the expected strings check key naming, key order and
    /// left-out nulls exactly as the host receives them.
    /// </summary>
    private static string Line<T>(T value) => JsonSerializer.Serialize(value, BoundaryJson.Options);

    [Fact]
    public void BoardReadDispatchAndSyncDispatchAreWrittenAsTheHostReadsThem()
    {
        // The arguments passed as null are absent from the output rather than written as null.
        Assert.Equal(
            """{"headsUp":true,"id":"1","itemID":"item-9","op":"board","vocabulary":true}""",
            Line(WelsabexHostClient.BoardRequest("1", "item-9", headsUp: true, null, null, vocabulary: true)));
        Assert.Equal(
            """{"command":{"moveItemToLane":{"commandID":"c-1","itemID":"item-1","lane":"inProgress"}},"id":"2","introductionVersion":3,"op":"dispatch"}""",
            Line(WelsabexHostClient.DispatchRequest("2", WorkLaneCommands.Move("c-1", "item-1", WorkLane.InProgress)!, null, false, 3, null)));
        // A move to the Unknown lane yields no command at all.
        Assert.Null(WorkLaneCommands.Move("c-1", "item-1", WorkLane.Unknown));
        // The credential's token and user id sit at the top level beside the command, and the item
        // id comes from BoardRequestOptions.ForItem.
        Assert.Equal(
            """{"accessToken":"T","authUserID":"u-1","command":{"claimWorkItem":{"commandID":"c-9","itemID":"item-1"}},"id":"3","itemID":"item-1","op":"syncDispatch"}""",
            Line(HostRequest.SyncDispatch("3", new SyncCredential("T", "u-1"), WorkspaceCommand.ForClaimWorkItem("c-9", "item-1"), BoardRequestOptions.ForItem("item-1"))));
    }

    [Fact]
    public void AnOkReplyWithoutAnIdBecomesTheBoard()
    {
        // The reply has no id yet is accepted for request "7", and its board becomes the snapshot.
        BoardSnapshot board = WelsabexHostClient.Snapshot(WelsabexHostClient.Interpret("7",
            """{"ok":true,"eventCount":4,"board":[{"id":"backlog","title":"Backlog","activeItems":[{"id":"i1","status":"backlog"}]}]}"""));

        Assert.Equal(4, board.EventCount);
        Assert.Equal(WorkLane.Backlog, board.Columns[0].Id);
        Assert.Equal("i1", board.Columns[0].ActiveItems[0].Id);
    }

    /// <summary>
    /// Cases, in order: a host error kind asks for the save to be retried; a failure with no error
    /// payload is a bug; a reply for another id or an unparseable reply counts as the host being
    /// unavailable; success with no board is a bug.
    /// </summary>
    [Theory]
    [InlineData("""{"id":"7","ok":false,"error":{"kind":"writeFailed","message":"disk full"}}""", BoundaryFailureTreatment.RetrySave, "WriteFailed: disk full")]
    [InlineData("""{"id":"7","ok":false}""", BoundaryFailureTreatment.ReportBug, "Unknown: The host reported a failure with no error payload.")]
    [InlineData("""{"id":"8","ok":true,"board":[],"eventCount":1}""", BoundaryFailureTreatment.HostUnavailable, "Reply id \"8\" does not match")]
    [InlineData("""{"id":"7","ok":true,}""", BoundaryFailureTreatment.HostUnavailable, "The host's reply was not a response")]
    [InlineData("""{"id":"7","ok":true,"eventCount":1}""", BoundaryFailureTreatment.ReportBug, "The host reported success without a board.")]
    public void AFailedOrUntrustworthyReplyIsClassified(string reply, BoundaryFailureTreatment treatment, string detail)
    {
        BoundaryError error = Assert.Throws<WelsabexHostException>(
            () => WelsabexHostClient.Snapshot(WelsabexHostClient.Interpret("7", reply))).Error;

        Assert.Equal(treatment, error.Treatment);
        // Only the start of the detail is fixed, so it may carry more text after it.
        Assert.StartsWith(detail, error.Detail);
    }

    [Fact]
    public void WireEnumsAndDatesTravelAsTheirSpellings()
    {
        // Lanes are written and read by their spellings; an unknown spelling reads as Unknown, a
        // bare number is refused, and writing Unknown throws, so it cannot reach the host.
        Assert.Equal("\"inProgress\"", Line(WorkLane.InProgress));
        Assert.Equal(WorkLane.Done, JsonSerializer.Deserialize<WorkLane>("\"done\"", BoundaryJson.Options));
        Assert.Equal(WorkLane.Unknown, JsonSerializer.Deserialize<WorkLane>("\"sideways\"", BoundaryJson.Options));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<WorkLane>("2", BoundaryJson.Options));
        Assert.Throws<JsonException>(() => Line(WorkLane.Unknown));

        CatalogProject project = JsonSerializer.Deserialize<CatalogProject>(
            """{"id":"p1","lastOpenedAt":"2026-06-04T20:31:00Z"}""", BoundaryJson.Options)!;
        Assert.Equal(new DateTimeOffset(2026, 6, 4, 20, 31, 0, TimeSpan.Zero), project.LastOpenedAt);
        // After shifting the offset by two hours the value is still written in UTC with a Z, so
        // the same instant travels whatever the local offset.
        Assert.Contains(
            "\"lastOpenedAt\":\"2026-06-04T20:31:00Z\"",
            Line(project with { LastOpenedAt = project.LastOpenedAt!.Value.ToOffset(TimeSpan.FromHours(2)) }));
        // A date not in the expected form throws instead of reading as no date.
        Assert.Throws<JsonException>(
            () => JsonSerializer.Deserialize<CatalogProject>("""{"lastOpenedAt":"4 June 2026"}""", BoundaryJson.Options));
    }
}
