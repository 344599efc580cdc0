namespace Welsabex.App.Shell;

/// <summary>
/// A demo-only drawer line the browser host pre-fills into a strip — the
/// Blazor pages hold their drawer rows as demo records, so the page
/// crosses the seam as plain id+title parts rather than the host's row
/// type. Never populated by the WPF host, which hydrates live.
/// </summary>
public sealed record TechDebtRow(string Id, string Title, string? Summary = null)
{
    /// <summary>A row for the drawer from a lane card's id and title.</summary>
    public static TechDebtRow Of(string id, string title, string? summary) =>
        new(id, title, string.IsNullOrWhiteSpace(summary) ? null : summary);
}
