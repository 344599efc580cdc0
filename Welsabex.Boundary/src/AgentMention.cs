using System;

namespace Welsabex.Boundary;

/// <summary>A mention in a note: either a task it refers to, or plain text.</summary>
public abstract record AgentMention
{
    /// <summary>
    /// Private so Task and Text remain the only cases Match must cover.
    /// </summary>
    private AgentMention()
    {
    }

    /// <summary>
    /// Task names the nested record; its handler gets the whole record, Text's only its Value.
    /// </summary>
    public abstract T Match<T>(Func<Task, T> task, Func<string, T> text);

    /// <summary>A mention that refers to a task named in the note.</summary>
    public sealed record Task(string Caption, string Id, string Title, string Spoken) : AgentMention
    {
        public override T Match<T>(Func<Task, T> task, Func<string, T> text) => task(this);
    }

    /// <summary>Plain text carried verbatim — a word, or a bare
    /// (unresolved) mention.</summary>
    public sealed record Text(string Value) : AgentMention
    {
        public override T Match<T>(Func<Task, T> task, Func<string, T> text) => text(Value);
    }
}

/// <summary>One phase's status on the checklist of a run.</summary>
public sealed record AgentProgressPhase(string Caption, AgentCheckpointStatus Status);
