/*
 * Represents a task link as either a visible task with its details or a hidden one carrying only a
 * display title, read through Match.
 */
namespace Welsabex.Boundary;

public abstract record AgentTaskLink {
  public abstract T Match<T>(Func<Visible, T> visible, Func<string, T> hidden);

  public sealed record Visible(
    string Id,
    string Title,
    AgentTaskBoard Board,
    string Status,
    bool IsDone,
    string Spoken) : AgentTaskLink {
    public override T Match<T>(Func<Visible, T> visible, Func<string, T> hidden)
      => visible(this);
  }

  public sealed record Hidden(string DisplayTitle) : AgentTaskLink {
    public override T Match<T>(Func<Visible, T> visible, Func<string, T> hidden)
      => hidden(DisplayTitle);
  }

  /// <summary>
  /// The private constructor lets only the nested records derive, so Match's two callbacks cover
  /// every instance.
  /// </summary>
  AgentTaskLink() {}
}
