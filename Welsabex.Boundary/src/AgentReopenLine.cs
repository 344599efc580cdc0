/*
 * Declares AgentReopenLine, an immutable record pairing a text with a note.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

public sealed record AgentReopenLine(string Text, string Note);
