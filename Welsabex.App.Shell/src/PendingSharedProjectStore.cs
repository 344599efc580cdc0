using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>The app-local escrow for a queued shared-project creation.</summary>
/// <remarks>
/// <para>
/// One <c>pending-shared-project.json</c> under the local application data folder holds one
/// queued creation per staff account: the request the staffer typed plus the key the server
/// deduplicates on, so the creation survives a restart and can be retried.
/// </para>
/// <para>
/// Keyed per staff account, not per machine, so one account's launch never takes over
/// another account's queued creation.
/// </para>
/// <para>
/// File format. Nested map <c>{"pending": {"&lt;account id&gt;": { ...intent }}}</c>; per account
/// an object <c>{"name","boardMode","ownerTeamId","clientCreationId"}</c>, with <c>name</c>
/// trimmed text, <c>boardMode</c> the literal "personal"/"collective", <c>clientCreationId</c>
/// a non-empty UUID and <c>ownerTeamId</c> null or a non-empty UUID; any other shape is
/// corrupt. A corrupt value is set aside, never POSTed. Quarantined entries live in an object
/// <c>{"unreadable": ...}</c> at the top level, which is never read back as an intent.
/// </para>
/// </remarks>
public sealed class PendingSharedProjectStore
{
    /// <summary>File name of the escrow (<c>pending-shared-project.json</c>).</summary>
    public const string FileName = "pending-shared-project.json";

    private const string PendingKey = "pending";
    private const string UnreadableKey = "unreadable";

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _path;

    public PendingSharedProjectStore() : this(
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelsabexBuzz",
            FileName))
    {
    }

    /// <summary>The file itself rather than the data directory, so tests need no sandbox.</summary>
    public PendingSharedProjectStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <summary>Reads this account's queued creation; a corrupt entry is quarantined.</summary>
    public PendingRead Read(Guid account)
    {
        var root = ReadRoot();
        if (root is null) return PendingRead.Unreadable.Instance;

        // The cast holds because ReadRoot only returns a root whose "pending" is an object.
        if (!((JsonObject)root[PendingKey]!).TryGetPropertyValue(Key(account), out var value))
        {
            return PendingRead.Empty.Instance;
        }

        if (value is not null && Lift(value) is { } intent)
        {
            return new PendingRead.Pending(intent);
        }

        // Whether or not the quarantine write succeeds, the entry is reported unreadable and never
        // returned as an intent.
        Quarantine(root, account);
        return PendingRead.Unreadable.Instance;
    }

    /// <summary>Keeps the intent until Clear or the next successful Save. False when the I/O said no.</summary>
    public bool Save(Guid account, PendingSharedProjectCreation intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        if (ReadRoot() is not { } root) return false;
        // This replaces any intent already queued for this account.
        return Write(root, pending => pending[Key(account)] = Lower(intent));
    }

    /// <summary>
    /// Drops the account's queued creation, but only the one with this client creation id;
    /// a different one queued in the meantime stays.
    /// </summary>
    public bool Clear(Guid account, Guid clientCreationId)
    {
        return Read(account).Match(
            () => false,
            () => true,
            current =>
            {
                // Another creation was queued in the meantime; this one counts as cleared and the
                // newer one is kept.
                if (current.ClientCreationId != clientCreationId) return true;
                return ReadRoot() is { } root && Write(root, pending => pending.Remove(Key(account)));
            });
    }

    /// <summary>
    /// Keys use the "D" form, 36 lowercase characters with hyphens; an entry stored under any other
    /// spelling of the same id is never found.
    /// </summary>
    private static string Key(Guid account) => account.ToString("D");

    private JsonObject? ReadRoot()
    {
        string text;
        try { text = File.ReadAllText(_path); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or folder reads as an empty map, so the first Save creates the file.
            return new JsonObject { [PendingKey] = new JsonObject() };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Other I/O failures give null, so callers report failure and nothing is written over
            // the file.
            return null;
        }

        try
        {
            // The "unreadable" object may be absent, but if present it has to be an object, so
            // Quarantine can cast it.
            if (JsonNode.Parse(text) is JsonObject root
                && root[PendingKey] is JsonObject pending
                && (!root.TryGetPropertyValue(UnreadableKey, out var dead) || dead is JsonObject))
            {
                foreach (var (_, entry) in pending)
                {
                    // Reading Count builds each nested object's property map inside the try, so a
                    // duplicate property name throws here and the file is set aside, rather than
                    // throwing later in Read or Write.
                    if (entry is JsonObject inner) _ = inner.Count;
                }

                if (dead is JsonObject quarantined) _ = quarantined.Count;
                return root;
            }
        }
        catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException)
        {
            // Malformed content falls through to the set-aside below.
        }

        // Set aside rather than overwritten: a write from a build that has since changed
        // shape must not be what destroys it.
        SetAside();
        return null;
    }

    /// <summary>
    /// Atomic replace through a sibling temp file, so readers see the old file or the new
    /// one, never a torn one.
    /// </summary>
    private bool Write(JsonObject root, Action<JsonObject> change)
    {
        var pending = (JsonObject)root[PendingKey]!;
        change(pending);

        // Each write gets its own temp name, so two writers never share a temp file, and CreateNew
        // never appends to a stale one.
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.UTF8.GetBytes(root.ToJsonString(Options)));
                // Flushed to disk before the move, so the rename never publishes content that is
                // not yet on disk.
                stream.Flush(flushToDisk: true);
            }

            File.Move(temp, _path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Best effort only; the write already reports false.
            try { File.Delete(temp); } catch (Exception inner) when (inner is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }

    /// <remarks>
    /// The moved entry is stored under <c>key@UTC-timestamp</c> rather than at bare
    /// <c>key</c>, so a second quarantine of the same account lands under a different key;
    /// "unreadable" is never read back as account state.
    /// </remarks>
    private void Quarantine(JsonObject root, Guid account)
    {
        var quarantined = root[UnreadableKey] as JsonObject;
        if (quarantined is null)
        {
            quarantined = new JsonObject();
            root[UnreadableKey] = quarantined;
        }

        Write(root, pending =>
        {
            var key = Key(account);
            var value = pending[key];
            pending.Remove(key);
            // Key looks like "<account>@" plus 17 UTC digits, down to the millisecond.
            quarantined[key + "@" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")] = value;
        });
    }

    private void SetAside()
    {
        try
        {
            // Without overwrite, an earlier set-aside copy is kept. If the move fails, the file
            // stays, but ReadRoot still returns null, so nothing is written over it.
            File.Move(_path, _path + ".unreadable-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"), overwrite: false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static JsonObject Lower(PendingSharedProjectCreation intent) => new()
    {
        ["name"] = intent.Request.NormalizedName,
        ["boardMode"] = intent.Request.BoardMode switch
        {
            SharedBoardMode.Personal => "personal",
            SharedBoardMode.Collective => "collective",
            SharedBoardMode.Unspecified => throw new ArgumentOutOfRangeException(nameof(intent), intent.Request.BoardMode, "Not a board mode the server knows."),
        },
        ["ownerTeamId"] = intent.Request.OwnerTeamId?.ToString("D"),
        ["clientCreationId"] = intent.ClientCreationId.ToString("D"),
    };

    /// <summary>
    /// The predicate for a readable entry; null for anything else. <c>ownerTeamId</c> may be
    /// absent or null; otherwise it has to be a non-empty UUID.
    /// </summary>
    private static PendingSharedProjectCreation? Lift(JsonNode entry)
    {
        if (entry is not JsonObject fields
            || fields["name"] is not JsonValue nameValue
            || !nameValue.TryGetValue<string>(out var name)
            || !string.Equals(name, name.Trim(), StringComparison.Ordinal))
        {
            return null;
        }

        if (fields["boardMode"] is not JsonValue modeValue
            || !modeValue.TryGetValue<string>(out var modeText)
            || Mode(modeText) is not { } boardMode)
        {
            return null;
        }

        if (fields["clientCreationId"] is not JsonValue keyValue
            || !keyValue.TryGetValue<string>(out var keyText)
            || !Guid.TryParse(keyText, out var clientCreationId)
            || clientCreationId == Guid.Empty)
        {
            return null;
        }

        if (!Id(fields, "ownerTeamId", out var ownerTeamId)) return null;

        // The request rules are checked once more here, and an entry they reject is quarantined
        // like any other corrupt one.
        return SharedProjectRequest.Parse(name, boardMode, ownerTeamId).Match<PendingSharedProjectCreation?>(
            request => new PendingSharedProjectCreation(request, clientCreationId),
            _ => null);
    }

    private static string? Text(JsonObject fields, string name) =>
        fields[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static SharedBoardMode? Mode(string? literal) => literal switch
    {
        "personal" => SharedBoardMode.Personal,
        "collective" => SharedBoardMode.Collective,
        _ => null,
    };

    /// <summary>
    /// Absent or null reads as no id; anything else that is not a non-empty UUID is a
    /// corrupt file.
    /// </summary>
    private static bool Id(JsonObject fields, string name, out Guid? id)
    {
        id = null;
        // This is true both for a missing property and for a JSON null.
        if (fields[name] is null) return true;

        if (Text(fields, name) is { } text
            && Guid.TryParse(text, out var parsed)
            && parsed != Guid.Empty)
        {
            id = parsed;
            return true;
        }

        return false;
    }
}
