namespace Welsabex.App.Shell;

/// <summary>Where one write stands: nothing in flight, sent and waiting for an
/// answer, or answered.</summary>
public abstract record BoardWritePhase
{
    /// <summary>
    /// Private, so Idle, Sending and Answered are the only phases.
    /// </summary>
    private BoardWritePhase()
    {
    }

    public sealed record Idle : BoardWritePhase
    {
        private Idle()
        {
        }

        public static Idle Instance { get; } = new Idle();
    }

    public sealed record Sending(BoardWrite Write, Guid CommandId) : BoardWritePhase
    {
    }

    /// <summary>
    /// Keeps the sent write and its command id.
    /// </summary>
    public sealed record Answered(BoardNotice Notice, Sending Unclear) : BoardWritePhase
    {
    }
}
