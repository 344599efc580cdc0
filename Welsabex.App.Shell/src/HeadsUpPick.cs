namespace Welsabex.App.Shell {
    using System;
    using Welsabex.Boundary;

    /// <summary>
    /// What to show on the heads-up stage once the inbox has listened to the queue. The queue is the
    /// core&#8217;s, and it streams, so no snapshot could fix the question when the player opened the
    /// inbox &#8212; and remembering what was on screen would keep a need the queue has already
    /// retired, against the promise that drawing from anywhere but the queue cannot be the truth
    /// (see <see cref="QueueStore"/>). The question is asked again, each time the queue speaks, of
    /// the queue: what<see cref="FirstShown"/> is, from what is there <i>now</i>.
    /// </summary>
    public abstract record HeadsUpPick {
        /// <summary>
        /// The private constructor lets only the nested records derive, so Match's three delegates
        /// always cover every case.
        /// </summary>
        private HeadsUpPick() { }

        /// <summary>
        /// The first thing on the floor — there is no single answer, so every listener is handed a
        /// pick to decode and gives the same one here (the shell's own selection, the inbox&#8217;s
        /// grid).
        /// </summary>
        private sealed record FirstShownPick : HeadsUpPick {
            /// <summary>
            /// Each case calls exactly one delegate, so a caller never needs a default branch.
            /// </summary>
            public override T Match<T>(Func<T> firstShown, Func<HeadsUpRef, T> row, Func<T> nothing) => firstShown();
        }

        /// <summary>The deck card with this <paramref name="Key"/>, however the queue is sorted.</summary>
        public sealed record Row(HeadsUpRef Key) : HeadsUpPick {
            /// <summary>
            /// Two rows compare equal by Key alone.
            /// </summary>
            public override T Match<T>(Func<T> firstShown, Func<HeadsUpRef, T> row, Func<T> nothing) => row(Key);
        }

        /// <summary>No card at all &#8212; the queue emptied while the player was deciding.</summary>
        private sealed record NothingPick : HeadsUpPick {
            public override T Match<T>(Func<T> firstShown, Func<HeadsUpRef, T> row, Func<T> nothing) => nothing();
        }

        /// <summary>
        /// FirstShownPick and NothingPick carry no fields, so record equality makes any two
        /// instances equal. One shared instance of each is enough.
        /// </summary>
        public static HeadsUpPick FirstShown { get; } = new FirstShownPick();

        public static HeadsUpPick Nothing { get; } = new NothingPick();

        /// <summary>Decode the pick against what the queue offers this instant.</summary>
        public abstract T Match<T>(Func<T> firstShown, Func<HeadsUpRef, T> row, Func<T> nothing);
    }
}
