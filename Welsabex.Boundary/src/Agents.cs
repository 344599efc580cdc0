/*
 * Declares the Agents reply as a closed two-case union. Readable carries a decoded board,
 * Unreadable carries the defect and detail, and Match makes every caller handle both. The
 * attribute routes its JSON through AgentBoardReplyConverter.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// The wire shapes of the Agents API. Records only.
/// </summary>

[JsonConverter(typeof(AgentBoardReplyConverter))]
public abstract record AgentBoardReply
{
    /// <summary>
    /// The private constructor limits the cases to the two nested records.
    /// </summary>
    private AgentBoardReply() { }

    public sealed record Readable(AgentBoard Board) : AgentBoardReply
    {
        public override T Match<T>(Func<AgentBoard, T> readable, Func<AgentWireDefect, string, T> unreadable) => readable(Board);
    }

    public sealed record Unreadable(AgentWireDefect Defect, string Detail) : AgentBoardReply
    {
        public override T Match<T>(Func<AgentBoard, T> readable, Func<AgentWireDefect, string, T> unreadable) => unreadable(Defect, Detail);
    }

    public abstract T Match<T>(Func<AgentBoard, T> readable, Func<AgentWireDefect, string, T> unreadable);
}

public sealed record AgentBoard(long Generation, DateTimeOffset AsOf, AgentBoardAvailability Availability)
{
    /// <summary>
    /// Each availability case carries its own ProjectId, so the board reads it by matching all
    /// five.
    /// </summary>
    public string ProjectId => Availability.Match(
        loading => loading.ProjectId, unavailable => unavailable.ProjectId,
        required => required.ProjectId, noAccess => noAccess.ProjectId, ready => ready.ProjectId);
}
