/*
 * Serializes the Agents board and operation replies with System.Text.Json. Each Read buffers one
 * JSON value, passes its root to AgentBoardCodec and wraps the result as Readable. An
 * AgentWireException becomes an Unreadable reply holding its defect and message, so
 * deserialization does not fail. Each Write emits only Readable replies.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// The Agents wire read and write, case for case.
/// </summary>

internal sealed class AgentBoardReplyConverter : JsonConverter<AgentBoardReply>
{
    public override AgentBoardReply Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Buffering the whole value first moves the reader past it, so a decoding failure below
        // still leaves the serializer at the next token.
        using var document = JsonDocument.ParseValue(ref reader);
        // Only AgentWireException is turned into a reply; any other exception from the codec
        // propagates to the caller.
        try { return new AgentBoardReply.Readable(AgentBoardCodec.ReadBoard(AgentWireObject.Root(document.RootElement, "agentBoard"))); }
        catch (AgentWireException agent) { return new AgentBoardReply.Unreadable(agent.Defect, agent.Message); }
    }

    public override void Write(Utf8JsonWriter writer, AgentBoardReply value, JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(value);
        // Match needs a result type, so the board branch returns a throwaway null. The unreadable
        // branch throws, so a reply that failed to read can never be serialized again.
        value.Match<object?>(board => { AgentBoardCodec.WriteBoard(writer, board); return null; },
            (defect, detail) => throw new JsonException($"An agentBoard was {defect} ({detail}) and has no wire spelling, so it must not be sent back. If the Agents wire has changed, read the new shape in AgentBoardCodec."));
    }
}

internal sealed class AgentOperationReplyConverter : JsonConverter<AgentOperationReply>
{
    public override AgentOperationReply Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        try { return new AgentOperationReply.Readable(AgentBoardCodec.ReadOperation(AgentWireObject.Root(document.RootElement, "agentOperation"))); }
        catch (AgentWireException agent) { return new AgentOperationReply.Unreadable(agent.Defect, agent.Message); }
    }

    public override void Write(Utf8JsonWriter writer, AgentOperationReply value, JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(value);
        value.Match<object?>(operation => { AgentBoardCodec.WriteOperation(writer, operation); return null; },
            (defect, detail) => throw new JsonException($"An agentOperation was {defect} ({detail}) and has no wire spelling, so it must not be sent back. If the Agents wire has changed, read the new shape in AgentBoardCodec."));
    }
}
