/*
 * Holds an agent operation's scope together with an immutable string-to-string map of notes.
 */
namespace Welsabex.App.Shell;

using System.Collections.Immutable;

internal sealed record AgentReopenDrafts(
    AgentOpScope Scope,
    ImmutableDictionary<string, string> Notes);
