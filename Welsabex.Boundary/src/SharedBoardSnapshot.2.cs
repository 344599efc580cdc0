namespace Welsabex.Boundary;

/// <summary>
/// One round trip's worth of shared-project state: the truthful session, the
/// rendered board, and — on a mutation — whether its outbox event landed.
/// </summary>
public sealed record SharedBoardSnapshot
{
    /// <summary>
    /// Required because FocusedBoard reads Sync.ActiveProject; a snapshot without a session cannot
    /// decide which board is truthful.
    /// </summary>
    public required SyncSession Sync { get; init; }
    /// <summary>
    /// Raw board as sent; renderers should read FocusedBoard, which hides this once no shared
    /// project is active.
    /// </summary>
    public IReadOnlyList<BoardColumn>? Board { get; init; }
    /// <summary>Present only on mutation responses. False means the event was
    /// <i>queued</i> for resend, not lost and not applied.</summary>
    public bool? Delivered { get; init; }
    /// <summary>
    /// Set only when a mutation created an item; null on reads and on other mutations.
    /// </summary>
    public string? CreatedItemId { get; init; }

    /// <summary>
    /// The open-task inspection result: a mutation's own
    /// re-read when the edited picker is still open, else the shared detail
    /// read behind it. <c>null</c> when no detail was requested — never a
    /// detail for a different mutation than the one named here.
    /// </summary>
    public TaskDetail? Detail { get; init; }

    /// <summary>
    /// The board, but only while the session that published it still points
    /// at a shared project. Once the focused target returns to Local FS the
    /// spine still carries the last <c>Board</c> the server sent, and a
    /// renderer that paints it anyway shows isolated shared rows indistinguishable
    /// from local tasks: a snapshot without a
    /// <c>sync.activeProject</c> is a truthful <i>local</i> board, so
    /// presenting it as the snapshot's board silently commits the lie the
    /// moment the operator can mutate a shared target through it.
    /// </summary>
    public IReadOnlyList<BoardColumn>? FocusedBoard =>
        Sync.ActiveProject is null ? null : Board;
}
