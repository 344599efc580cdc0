/*
 * Models the three outcomes of reading a pending shared-project creation: unreadable, empty, or
 * holding an intent. Callers branch through Match, which calls only the callback for the actual
 * case and returns its result.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using Welsabex.Boundary;

namespace Welsabex.App.Shell
{
    public abstract record PendingRead
    {
        /// <summary>
        /// The private constructor means only the nested records can derive, so no other case can
        /// exist and Match covers every outcome.
        /// </summary>
        private PendingRead() { }

        public sealed record Unreadable : PendingRead
        {
            /// <summary>
            /// This case carries no data, so callers reuse one shared instance.
            /// </summary>
            public static Unreadable Instance { get; } = new Unreadable();

            private Unreadable() { }

            public override T Match<T>(
                Func<T> unreadable,
                Func<T> empty,
                Func<PendingSharedProjectCreation, T> pending) => unreadable();
        }

        public sealed record Empty : PendingRead
        {
            public static Empty Instance { get; } = new Empty();

            private Empty() { }

            public override T Match<T>(
                Func<T> unreadable,
                Func<T> empty,
                Func<PendingSharedProjectCreation, T> pending) => empty();
        };

        public sealed record Pending(PendingSharedProjectCreation Intent) : PendingRead
        {
            public override T Match<T>(
                Func<T> unreadable,
                Func<T> empty,
                Func<PendingSharedProjectCreation, T> pending) => pending(Intent);
        }

        public abstract T Match<T>(
            Func<T> unreadable,
            Func<T> empty,
            Func<PendingSharedProjectCreation, T> pending);
    }
}
