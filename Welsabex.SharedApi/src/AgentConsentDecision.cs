using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsabex.SharedApi;

/// Approve or decline a consent request. The closed union means exactly two cases exist.
public abstract record AgentConsentDecision
{
    internal abstract string Spelling { get; }

    /// <summary>
    /// Only the nested records can call this, which keeps the set of cases closed.
    /// </summary>
    private AgentConsentDecision() { }

    /// ClientKind, Scopes and NewAgentLabel echo the request verbatim.
    public sealed record Approval : AgentConsentDecision
    {
        /// <summary>
        /// Internal, so outside code must go through Approve, which validates and copies the
        /// scopes.
        /// </summary>
        internal Approval(AgentConnectionClientKind clientKind, IReadOnlyList<string> scopes, string newAgentLabel)
        {
            ClientKind = clientKind;
            Scopes = scopes;
            NewAgentLabel = newAgentLabel;
        }

        public AgentConnectionClientKind ClientKind { get; }

        public IReadOnlyList<string> Scopes { get; }

        public string NewAgentLabel { get; }

        internal override string Spelling => "approve";

        /// <summary>
        /// Compared by value, with the scopes compared in order using ordinal string equality.
        /// </summary>
        public bool Equals(Approval? other) => other is not null
            && ClientKind == other.ClientKind
            && NewAgentLabel == other.NewAgentLabel
            && Scopes.SequenceEqual(other.Scopes, StringComparer.Ordinal);

        /// <summary>
        /// Count rather than value, hashing every scope would cost per lookup and the two still agree.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(ClientKind, NewAgentLabel, Scopes.Count);

        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append("Approval");
            builder.Append(" { ");
            // Approval always prints its members, so a space precedes the closing brace.
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        protected override bool PrintMembers(System.Text.StringBuilder builder)
        {
            // The base has no public members to print and returns false, so no separator precedes
            // ClientKind.
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("ClientKind = ");
            builder.Append(ClientKind.ToString());
            builder.Append(", Scopes = ");
            builder.Append(Scopes);
            builder.Append(", NewAgentLabel = ");
            builder.Append(NewAgentLabel);
            return true;
        }
    }

    /// Validates the arguments and mints an approval holding its own copy of the scopes.
    public static Approval Approve(AgentConnectionClientKind clientKind, IReadOnlyList<string> scopes,
        string newAgentLabel)
    {
        ArgumentNullException.ThrowIfNull(scopes);
        // A whitespace-only label passes this check.
        ArgumentException.ThrowIfNullOrEmpty(newAgentLabel);
        // Rejects integers cast to the enum that match no named member.
        if (!Enum.IsDefined(clientKind))
        {
            throw new ArgumentOutOfRangeException(nameof(clientKind));
        }
        // An empty list and duplicate scopes are accepted; only null entries fail.
        if (scopes.Any(scope => scope is null))
        {
            throw new ArgumentException("A scope is null.", nameof(scopes));
        }
        // Copy at mint, so later changes to the caller's list do not reach the approval.
        return new Approval(clientKind, [.. scopes], newAgentLabel);
    }

    /// Nothing to carry, so a shared instance is all that is needed.
    public sealed record Decline : AgentConsentDecision
    {
        public static Decline Instance { get; } = new();

        private Decline() { }

        internal override string Spelling => "deny";

        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append("Decline");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// Prints nothing, so the text is always "Decline { }".
        /// </summary>
        protected override bool PrintMembers(System.Text.StringBuilder builder) => base.PrintMembers(builder);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Decline has no fields, so any two instances compare equal; the reference check only
        /// short-circuits.
        /// </summary>
        public bool Equals(Decline? other) => ReferenceEquals(this, other) || base.Equals(other);
    }
}
