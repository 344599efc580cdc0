using System;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// The relationship between a blocking Item you are making and an Item it blocks.
public abstract record UnblockingTaskLink
{
    private readonly string _blockedItemId;

    /// <summary>
    /// The private constructor means only the nested records can derive, so a link is always
    /// Awaiting, Sent or Made.
    /// </summary>
    private UnblockingTaskLink(string blockedItemId) => _blockedItemId = blockedItemId;

    /// The Id of the existing Item this new Item unblocks.
    public string BlockedItemId => _blockedItemId;

    /// The link after command has landed, having created the Item createdItemId (empty when none was created).
    public abstract UnblockingTaskLink Landed(WorkspaceCommand command, string createdItemId);

    /// No blocking Item yet; landing a command leaves it as it is.
    public sealed record Awaiting : UnblockingTaskLink
    {
        public Awaiting(string blockedItemId) : base(blockedItemId) { }
        public override UnblockingTaskLink Landed(WorkspaceCommand command, string createdItemId) => this;
    }

    /// CommandId names the command that creates the blocking Item. Landed with that command becomes Made when an
    /// Item was created, else goes back to Awaiting; any other command leaves it as it is.
    public sealed record Sent : UnblockingTaskLink
    {
        private readonly string _commandId;

        public Sent(string blockedItemId, string commandId) : base(blockedItemId)
        {
            // Landed matches on this id, so a blank one could never be matched.
            ArgumentException.ThrowIfNullOrWhiteSpace(commandId);
            _commandId = commandId;
        }

        public string CommandId => _commandId;

        public override UnblockingTaskLink Landed(WorkspaceCommand command, string createdItemId)
        {
            ArgumentNullException.ThrowIfNull(command);
            // Only the landing of the matching create command moves the link, so other commands
            // landing first leave it Sent.
            if (!string.Equals(command.CreateCommandId(), CommandId, StringComparison.Ordinal)) return this;
            // A null or empty id fails the length pattern, so the link goes back to Awaiting and
            // the blocker can be sent again.
            string? made = createdItemId is { Length: > 0 } value ? value : null;
            return made is null ? new Awaiting(BlockedItemId) : new Made(BlockedItemId, made);
        }
    }

    /// The blocking Item has been created as CreatedItemId and can be linked to the blocked Item.
    public sealed record Made : UnblockingTaskLink
    {
        private readonly string _createdItemId;

        public Made(string blockedItemId, string createdItemId) : base(blockedItemId)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(createdItemId);
            _createdItemId = createdItemId;
        }

        public string CreatedItemId => _createdItemId;

        /// <summary>
        /// Made is final: later landings, even a repeat of the create command, never change it.
        /// </summary>
        public override UnblockingTaskLink Landed(WorkspaceCommand command, string createdItemId) => this;
    }
}
