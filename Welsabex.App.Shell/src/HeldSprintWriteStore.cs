using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.App.Shell;

/// <summary>
/// A sprint-close write the shell holds waiting out sign-in:
/// <c>%LocalAppData%\WelsabexBuzz\held-sprint-writes.json</c>. A scheduler detail, never the
/// owner's data; removing the file loses only "will retry".
/// </summary>
/// <remarks>
/// A read failure — a concurrent <c>Save</c> observed mid-write, or a transient lock — does not
/// resolve to an empty snapshot that the next save would write back.
/// </remarks>
public sealed class HeldSprintWriteStore
{
    public const string FileName = "held-sprint-writes.json";

    private readonly string _path;

    public HeldSprintWriteStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelsabexBuzz",
            FileName))
    {
    }

    /// <summary>
    /// Held writes this instance read on recovery and the caller's list does not carry; they are
    /// written back with every save.
    /// </summary>
    private ImmutableArray<HeldSprintWrite> _carried = ImmutableArray<HeldSprintWrite>.Empty;

    public HeldSprintWriteStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <summary>
    /// Once a read has failed, the store refuses to write until one succeeds. The
    /// snapshot it last read, or the empty one it never did, is not the truth — and
    /// writing it back is precisely what destroys a held dispatch.
    /// </summary>
    private bool _unreadable;

    /// <summary>Bounds the recovery retry to one read per store, not one per save.</summary>
    private bool _retried;

    public ImmutableArray<HeldSprintWrite> Load()
    {
        if (ReadFile() is { } held)
            return held;

        // Load still returns an empty list, but Save then refuses to write. That keeps this empty
        // list from replacing a file that may hold writes.
        _unreadable = true;
        return [];
    }

    public void Save(ImmutableArray<HeldSprintWrite> held)
    {
        // If this one retry fails, every later Save on this instance returns without writing.
        if (_unreadable && !_retried)
        {
            // One chance to recover: a concurrent Save ends within a rename's duration,
            // so the file is readable again by the time a later write comes through.
            _retried = true;
            if (ReadFile() is { } recovered)
            {
                _unreadable = false;
                // Entries read here join as carried writes; the filter below drops any that the
                // caller also holds.
                _carried = recovered;
            }
        }

        if (_unreadable)
            return;

        // Another instance may carry a held write this one never had. Keep it, unless the
        // caller's list holds the same account and task (the caller wins).
        _carried =
        [
            .._carried.Where(carried => !held.Any(own =>
                own.Account == carried.Account && own.TaskId == carried.TaskId)),
        ];
        // The caller's entries come first. Duplicates within the caller's own list are kept as
        // they are.
        var merged = held.AddRange(_carried);

        // A per-write temp name, not one shared sibling: no other instance can pre-exist it
        // nor race another instance's write of it.
        var temp = $"{_path}.{Guid.NewGuid():N}.tmp";

        try
        {
            var stored = merged.Select(entry => new Stored
            {
                Account = entry.Account,
                Workspace = entry.Target.WorkspaceId,
                Project = entry.Target.ProjectId,
                TaskId = entry.TaskId,
                Sprint = entry.SprintId,
                Command = entry.CommandId,
                Attempts = entry.Attempts,
                NextAttemptAt = entry.NextAttemptAt,
                NotFoundSince = entry.NotFoundSince,
            }).ToList();

            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(temp, JsonSerializer.Serialize(stored, Options));
            // Only the move touches the real path, so a failed write leaves the previous list in
            // place.
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort: the next save rewrites the whole list.
            try
            {
                // If this delete also fails, the stray .tmp file stays behind.
                File.Delete(temp);
            }
            catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Null means the read failed and the file may still be valid — distinct from an
    /// empty array, which is a file that says there are no held writes. Only a missing
    /// file, bad JSON, or the wrong shape are confident refusals; a damaged entry drops
    /// that entry and takes the rest.
    /// </summary>
    private ImmutableArray<HeldSprintWrite>? ReadFile()
    {
        try
        {
            // A missing file is a confident empty list, so a first run can save.
            if (!File.Exists(_path))
                return [];

            using var document = JsonDocument.Parse(File.ReadAllText(_path));
            if (document.RootElement.ValueKind != JsonValueKind.Array)
                return [];

            var held = ImmutableArray.CreateBuilder<HeldSprintWrite>();
            foreach (var element in document.RootElement.EnumerateArray())
                if (Read(element) is { } entry)
                    held.Add(entry);

            return held.ToImmutable();
        }
        catch (JsonException)
        {
            // Unparseable text counts as no held writes, and the next save replaces it.
            return [];
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return [];
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any other failure, such as a sharing violation or denied access, returns null and
            // blocks saving. Out-of-memory is not caught.
            return null;
        }
    }

    /// <summary>A single damaged entry drops that entry, not the held ones either side.</summary>
    private static HeldSprintWrite? Read(JsonElement element)
    {
        try
        {
            var item = element.Deserialize<Stored>(Options);
            // An entry needs a non-empty account and task and four non-empty ids. Negative
            // attempts become 0, and a missing next_attempt_at reads as DateTimeOffset.MinValue,
            // the earliest possible time.
            return item is { Account.Length: > 0, TaskId.Length: > 0 }
                    && item.Workspace != Guid.Empty && item.Project != Guid.Empty
                    && item.Sprint != Guid.Empty && item.Command != Guid.Empty
                ? new HeldSprintWrite(
                    item.Account,
                    new BriefTarget(item.Workspace, item.Project),
                    item.TaskId,
                    item.Sprint,
                    item.Command,
                    Math.Max(0, item.Attempts),
                    item.NextAttemptAt,
                    item.NotFoundSince)
                : null;
        }
        catch (JsonException)
        {
            // A field of the wrong JSON type throws here and drops only this entry.
            return null;
        }
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// This is the file's shape. The JsonPropertyName strings, not the property names, must match
    /// files already on disk.
    /// </summary>
    private sealed class Stored
    {
        [JsonPropertyName("account")]
        public string? Account { get; init; }

        [JsonPropertyName("workspace")]
        public Guid Workspace { get; init; }

        [JsonPropertyName("project")]
        public Guid Project { get; init; }

        [JsonPropertyName("task")]
        public string? TaskId { get; init; }

        [JsonPropertyName("sprint")]
        public Guid Sprint { get; init; }

        [JsonPropertyName("command")]
        public Guid Command { get; init; }

        [JsonPropertyName("attempts")]
        public int Attempts { get; init; }

        [JsonPropertyName("next_attempt_at")]
        public DateTimeOffset NextAttemptAt { get; init; }

        [JsonPropertyName("not_found_since")]
        public DateTimeOffset? NotFoundSince { get; init; }
    }
}
