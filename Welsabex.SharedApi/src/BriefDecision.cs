namespace Welsabex.SharedApi;

/// <summary>
/// A decision recorded during a sprint (or as a lasting architectural decision).
/// </summary>
/// <param name="Scope">"sprint" | "lasting" – see <see cref="SprintScope"/> / <see cref="LastingScope"/>.</param>
public sealed record BriefDecision(Guid? Id, string Scope, Guid? SprintId, DateOnly Date, string Text)
{
    /// <summary>
    /// Scope value used when the decision applies only to the current sprint.
    /// </summary>
    public const string SprintScope = "sprint";

    /// <summary>
    /// Scope value used when the decision should live across sprints (architecture/policy).
    /// </summary>
    public const string LastingScope = "lasting";
}
