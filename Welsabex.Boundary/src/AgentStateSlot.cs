/*
 * Defines a closed three-case slot for an agent's state (a reopen offer, a plain note, or
 * nothing), read through Match, plus records carrying the reopen, stop and footer display texts.
 */
using System;

namespace Welsabex.Boundary
{
    public abstract record AgentStateSlot
    {
        /// <summary>
        /// Because the constructor is private, only the nested records can derive from this type,
        /// so Reopen, Note and None are the only cases.
        /// </summary>
        private AgentStateSlot()
        {
        }

        /// <summary>
        /// Each case calls exactly one callback, and Note passes only its Text, not the record
        /// itself.
        /// </summary>
        public abstract T Match<T>(Func<Reopen, T> reopen, Func<string, T> note, Func<T> none);

        public sealed record Reopen(string DoneNote, AgentReopenAction Action) : AgentStateSlot
        {
            public override T Match<T>(Func<Reopen, T> reopen, Func<string, T> note, Func<T> none) => reopen(this);
        }

        public sealed record Note(string Text) : AgentStateSlot
        {
            public override T Match<T>(Func<Reopen, T> reopen, Func<string, T> note, Func<T> none) => note(Text);
        }

        public sealed record None : AgentStateSlot
        {
            public override T Match<T>(Func<Reopen, T> reopen, Func<string, T> note, Func<T> none) => none();
        }
    }

    public sealed record AgentReopenAction(
        string Button,
        string ConfirmTitle,
        string ConfirmBody,
        string NotePlaceholder,
        string ConfirmButton,
        int NoteLimit);

    public sealed record AgentStopAction(
        string AttemptId,
        string Row,
        string Button,
        string ConfirmTitle,
        string ConfirmBody,
        string ConfirmButton);

    public sealed record AgentFooter(string Text, string Tooltip);
}
