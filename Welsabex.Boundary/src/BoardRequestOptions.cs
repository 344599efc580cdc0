using System;

namespace Welsabex.Boundary;

public sealed record BoardRequestOptions
{
    public string? ItemId { get; init; }

    public AgentBoardQuery AgentBoardQuery { get; init; }

    public bool HeadsUp { get; init; }

    public bool Vocabulary { get; init; }

    public bool ShowsTechDebtDrawer { get; init; }

    public bool ShowsBriefHeadsUp { get; init; }

    public bool ShowsDropRequestDetails { get; init; }

    public bool ShowsBriefProposals { get; init; }

    public bool ShowsHandToAgents { get; init; }

    public SprintFilter SprintFilter
    {
        get;
        init
        {
            // Unreadable filters are rejected because they have no wire spelling. Null passes this
            // check.
            if (value is not null && value.IsUnreadable)
            {
                throw new ArgumentException(
                    message: "An unreadable sprint pick has no wire spelling; send the pick remembered before it.",
                    paramName: nameof(SprintFilter));
            }

            // Null falls back to All, so the filter is never null once set.
            field = value ?? SprintFilter.All;
        }
    } = SprintFilter.All;

    /// <summary>
    /// Every other option keeps its default.
    /// </summary>
    public static BoardRequestOptions ForItem(string itemId) => new()
    {
        ItemId = itemId,
    };
}
