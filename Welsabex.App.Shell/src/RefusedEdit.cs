using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>One refused task edit, kept until its notice is discarded.</summary>
/// <remarks>
/// Two producers. <see cref="Overtook"/> is the task having changed on the board before the edit was
/// sent. <see cref="Unconfirmed"/> is a write that neither succeeded nor carries an error status. The two
/// keep apart because they tell different things to the person: a write that may have been saved is
/// not described as one that wasn't.
/// </remarks>
public sealed record RefusedEdit(
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("projectId")] string ProjectId,
    [property: JsonPropertyName("commandId")] string CommandId,
    [property: JsonPropertyName("named")] string Named,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("overtaken")] bool Overtaken = false,
    [property: JsonPropertyName("reason")]
    [property: JsonConverter(typeof(RefusedEdit.StringOrNone))]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Reason = null,
    [property: JsonPropertyName("uncertain")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Uncertain = false)
{
    /// <summary>Reads a string value, and anything else as <see langword="null"/>.</summary>
    internal sealed class StringOrNone : JsonConverter<string?>
    {
        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Skip moves past the whole value, including a nested object or array, so the next
            // property is read from the right place.
            if (reader.TokenType == JsonTokenType.String) return reader.GetString();
            reader.Skip();
            return null;
        }
        public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
        {
            ArgumentNullException.ThrowIfNull(writer);
            if (value is null) writer.WriteNullValue(); else writer.WriteStringValue(value);
        }
    }

    /// <summary>The reason given when the task left the board before the write was confirmed.</summary>
    public const string LeftTheBoardReason = "the task left this board before Welsabex could confirm it.";

    /// <summary>The reason given when nothing that came back says the write was saved.</summary>
    public const string NotConfirmedReason = "Welsabex couldn't confirm it.";

    /// <summary>Added to the notice when a sign-out was stopped so the text can still be copied.</summary>
    public const string SignOutStoppedSentence =
        "You're still signed in so you can copy it. Sign out again to sign out anyway; it's kept for your next sign-in.";

    /// <summary>
    /// Null account or project ids, as from a record read without them, become empty so the key can
    /// still be built.
    /// </summary>
    [JsonIgnore] public HeldEditKey Key => new(AccountId ?? string.Empty, ProjectId ?? string.Empty, CommandId);

    /// <summary>The notice for this edit, with the text to copy.</summary>
    public HeldEditNotice Notice(int more, bool signOutStopped)
    {
        HeldEditKey key = Key;
        // Order matters: an uncertain write with a reason is checked first, so it reads "may not
        // have been saved" even when also overtaken. An uncertain write without a reason falls
        // through to the later arms.
        string row = this switch
        {
            { Reason: { } reason } when Uncertain => $"Your change to {Named} may not have been saved: {reason} ",
            { Overtaken: true } => "Your change to " + Named + " wasn't sent: it was changed on the board since. ",
            { } when string.IsNullOrWhiteSpace(Reason) is false =>
                $"Your change to {Named}: {Reason!.Trim()} The task shows what it had before. ",
            _ => "Your change to " + Named + " couldn't be saved, so the task shows what it had before. "
        };
        // A count of zero or less adds nothing; three gives " (3 more kept.)".
        return new HeldEditNotice(key,
            row + "Copy the text below if you still need it, then discard it." +
                (more > 0 ? $" ({more} more kept.)" : string.Empty) +
                (signOutStopped ? " " + SignOutStoppedSentence : string.Empty),
            Text, Retryable: false);
    }

    /// <summary>An edit not sent because the task changed on the board.</summary>
    public static RefusedEdit Overtook(string accountId, string projectId, string id,
        WorkItemCard card, TextResolution resolution)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(resolution);
        // The title goes through NameOf, so a blank card title shows as "a task".
        return new RefusedEdit(accountId, projectId, id, NameOf(card.Title), resolution.HandedBackText, Overtaken: true);
    }

    /// <summary>
    /// A write whose result the client cannot tell: the notice says it may not have been saved and
    /// gives <paramref name="why"/> as the reason.
    /// </summary>
    public static RefusedEdit Unconfirmed(string accountId, string projectId, string id, string named, string text,
        string why) => new(accountId, projectId, id, NameOf(named), text, Reason: why, Uncertain: true);

    /// <summary>
    /// An empty summary gives the title alone; otherwise a blank line separates them, as
    /// "Fix\n\nSteps".
    /// </summary>
    public static string TextOf(string title, string summary) =>
        summary.Length > 0 ? title + "\n\n" + summary : title;
    /// <summary>
    /// With no one named there is a single space after the colon; TrimEnd drops the trailing space
    /// left when what is empty.
    /// </summary>
    public static string BlockerOf(BlockerKind kind, string who, string what) =>
        (who.Length > 0 ? $"Blocker ({kind}): {who} {what}" : $"Blocker ({kind}): {what}").TrimEnd();
    /// <summary>
    /// The person's display name wins over the free text; with neither the result is an empty
    /// string.
    /// </summary>
    public static string WhoOf(BlockerWho who) => who?.Person?.DisplayName ?? who?.Text?.Value ?? string.Empty;
    /// <summary>A title that is absent or blank is not a name.</summary>
    public static string NameOf(string? title) =>
        title is { } named && named.Trim().Length > 0 ? "“" + named.Trim() + "”" : "a task";
}
