/*
 * Immutable record tied to a sprint and command, with exactly two variants: End, or Reopen with an
 * optional new end date.
 */
namespace Welsabex.App.Shell;

public abstract record BriefConfirm
{
    /// <summary>
    /// The private constructor lets only nested records derive, so End and Reopen are the only
    /// possible variants.
    /// </summary>
    private BriefConfirm() { }

    public required Guid SprintId { get; init; }

    public required int Number { get; init; }

    public required Guid CommandId { get; init; }

    public string? Message { get; init; }

    public bool IsSending { get; init; }

    public BriefWrite Sent { get; init; }

    public sealed record End : BriefConfirm
    {
    }

    public sealed record Reopen(DateOnly? NewEnd) : BriefConfirm
    {
    }
}
