using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>The phase the open brief's editor is in. The editor acts only by becoming a new phase.</summary>
public abstract record BriefEditPhase
{
    /// <summary>
    /// The private constructor keeps the set of phases closed, so only the records nested here can
    /// be phases.
    /// </summary>
    private BriefEditPhase() { }

    /// <summary>No save in flight; the editor is open. <c>Message</c> is the line shown beside it.</summary>
    public sealed record Editing(string? Message = null) : BriefEditPhase;

    /// <summary>Waiting on a reply to a save. <see cref="IsResend"/> marks a repeated attempt;
    /// <c>false</c> is the ordinary first save.</summary>
    public sealed record Saving : BriefEditPhase
    {
        /// <summary>
        /// Only Instance and Resend are created here, and being records they compare by IsResend.
        /// </summary>
        private Saving() { }

        public bool IsResend { get; private init; }

        public static BriefEditPhase.Saving Instance { get; } = new() { IsResend = false };
        public static BriefEditPhase.Saving Resend { get; } = new() { IsResend = true };
    }

    /// <summary>Sections changed on the other side since the edit was based on them.</summary>
    public abstract record Conflict : BriefEditPhase
    {
        private Conflict() { }

        /// <summary>A refusal came back; <c>AtLeast</c> is the refusal's <c>CurrentRevision</c>, the lowest
        /// document revision that counts as news.</summary>
        public sealed record Waiting : Conflict
        {
            private Waiting(long? atLeast)
            {
                AtLeast = atLeast;
            }

            public long? AtLeast { get; }

            internal static BriefEditPhase.Conflict.Waiting After(BriefRefusal refusal)
                => new(refusal.CurrentRevision);

            /// <summary>Whether the read is past the edit's base revision and reaches at least
            /// <c>AtLeast</c>.</summary>
            internal bool HoldsTheirs(BriefRead read, BriefEdit edit)
                => read.DocumentRevision > edit.BaseRevision
                   && read.DocumentRevision >= AtLeast.GetValueOrDefault();
        }

        /// <summary>The conflict was cleared by the user typing.</summary>
        public sealed record Cleared : Conflict
        {
            private Cleared() { }

            public static BriefEditPhase.Conflict.Cleared Instance { get; } = new();
        }

        /// <summary>The conflicting sections against the read <c>On</c>, with the choice made so far for
        /// each. <c>Message</c> is derived from <c>Sections</c>.</summary>
        public sealed record Held : Conflict, IEquatable<BriefEditPhase.Conflict.Held>
        {
            private Held(BriefRead on, ImmutableArray<BriefSectionKey> sections, ImmutableDictionary<BriefSectionKey, BriefConflictChoice> choices)
            {
                On = on;
                Sections = sections;
                Choices = choices;
            }

            public BriefRead On { get; }

            public ImmutableArray<BriefSectionKey> Sections { get; }

            public ImmutableDictionary<BriefSectionKey, BriefConflictChoice> Choices { get; }

            public string Message => BriefWords.Conflict(Sections);

            /// <summary>Whether every conflicting section has a choice.</summary>
            public bool IsChosen => Sections.All(Choices.ContainsKey);

            /// <summary>The sections where the edit and the read conflict, in section order, with no
            /// choices yet. Null when no section conflicts.</summary>
            internal static BriefEditPhase.Conflict.Held? Found(BriefEdit edit, BriefRead on)
            {
                // Section order is fixed here, so equality does not depend on the order the parts
                // arrive in.
                ImmutableArray<BriefSectionKey> conflicts = BriefSectionKeys.InOrder(BriefConflicts.Parts(edit, on).Where(part => part.Conflicts).Select(part => part.Section));
                // It returns null rather than an empty Held, so a Held always has at least one
                // section.
                return conflicts.IsEmpty ? null : new BriefEditPhase.Conflict.Held(on, conflicts, ImmutableDictionary<BriefSectionKey, BriefConflictChoice>.Empty);
            }

            /// <summary>Records a choice for one section; a present choice is replaced. Null for a
            /// section not in the conflict.</summary>
            public BriefEditPhase.Conflict.Held? Choose(BriefSectionKey section, BriefConflictChoice choice)
                => Sections.Contains(section) ? new BriefEditPhase.Conflict.Held(On, Sections, Choices.SetItem(section, choice)) : null;

            public BriefConflictChoice? ChoiceFor(BriefSectionKey section)
                => Choices.TryGetValue(section, out BriefConflictChoice choice) ? choice : null;

            /// <summary>
            /// On is compared only by its two revisions. Sections must match in order, while
            /// Choices match as a set of pairs, whatever their enumeration order.
            /// </summary>
            public bool Equals(BriefEditPhase.Conflict.Held? other)
                => other is not null
                   && On.DocumentRevision == other.On.DocumentRevision && On.BriefRevision == other.On.BriefRevision
                   && Sections.SequenceEqual(other.Sections)
                   && Choices.Count == other.Choices.Count && Choices.All(pair => other.Choices.TryGetValue(pair.Key, out BriefConflictChoice theirs) && theirs == pair.Value);

            /// <summary>
            /// This must agree with Equals, so it hashes the same revisions and walks Choices in
            /// key order. Two equal dictionaries then hash alike.
            /// </summary>
            public override int GetHashCode()
            {
                HashCode code = new();
                code.Add(On.DocumentRevision);
                code.Add(On.BriefRevision);
                foreach (BriefSectionKey section in Sections) code.Add(section);
                foreach (KeyValuePair<BriefSectionKey, BriefConflictChoice> pair in Choices.OrderBy(pair => pair.Key))
                {
                    code.Add(pair.Key);
                    code.Add(pair.Value);
                }
                return code.ToHashCode();
            }
        }
    }

    /// <summary>It is not known whether the save stood. <c>Sent</c> is what was sent, <c>Message</c> the
    /// words shown for it.</summary>
    public sealed record Uncertain(BriefWrite? Sent, string Message) : BriefEditPhase;

    /// <summary>The editor closed; terminal. <c>Message</c> is the words shown for it.</summary>
    public sealed record Stopped(string Message) : BriefEditPhase;
}
