/*
 * An immutable record grouping an agent's glyph, word, heading, referent and tone.
 */
namespace Welsabex.Boundary;

public sealed record AgentState(
    AgentStateGlyph Glyph,
    string			Word,
    string			Heading,
    string          Referent,
    AgentTone       Tone
    );
