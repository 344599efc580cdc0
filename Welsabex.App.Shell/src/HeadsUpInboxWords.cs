namespace Welsabex.App.Shell {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Welsabex.Boundary;

    /// <summary>
    /// The words and pure numbers the heads-up inbox shows — the rows, the result count, the filter
    /// chips and their counters, and the two empty states. They live apart from the player so the
    /// truths they tell can be proven without standing up the whole window. These are numbers the
    /// store already holds; counting and labelling them here is faithful by construction.
    /// </summary>
    public static class HeadsUpInboxWords {
        /// <summary>
        /// Used as a chip word, Chip turns this into "All 4" for a count of 4. Chip adds no plural
        /// and shows zero as "All 0".
        /// </summary>
        public const string All              = "All";
        public const string QueueEmptyTitle  = "Nothing’s waiting on you";
        public const string FilteredEmptyTitle = "Nothing of this kind is waiting";
        public const string FilteredEmptyDetail =
            "Other decisions are still waiting on you — clear the filter to see them.";

        /// <summary>One filter chip's label and its counter.</summary>
        public static string Chip(string word, int count) => $"{word} {count}";

        /// <summary>
        /// The empty-queue detail. It always teaches the two things that can land here — a tagged
        /// assumption, and a blocker that names the person — and names a drop request and a
        /// proposed change only when those kinds can land, so it never promises what the queue
        /// cannot be showing.
        /// </summary>
        public static string QueueEmptyDetail(IEnumerable<HeadsUpItemKind> kinds) {
            // A null sequence throws rather than falling back to the shorter text.
            ArgumentNullException.ThrowIfNull(kinds);
            // Any stops at the first Task or ProposalApproval, so kinds is walked at most once. An
            // empty sequence gives the shorter text.
            var tagged = kinds.Any(kind => kind is HeadsUpItemKind.Task or HeadsUpItemKind.ProposalApproval);
            return tagged
                ? "When someone raises an assumption that tags you or a blocker that names you, "
                  + "an agent asks to drop a task of yours, or an agent proposes a change to the "
                  + "Brief, it lands here so work can keep moving."
                : "When someone raises an assumption that tags you, or a blocker that names you, "
                  + "it lands here so work can keep moving.";
        }
    }
}
