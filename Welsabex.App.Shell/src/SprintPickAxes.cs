using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>Which of an account's projects one picker choice applies to.</summary>
public readonly record struct SprintPickKey(string Account, string Project, SprintSurface Surface);

/// <summary>
/// The shell's remembered sprint-filter choice, one per account, project,
/// and surface. An absent entry reads as
/// <see cref="SprintFilter.All"/>: the whole truth sits in
/// <see cref="Entries"/>, with default entries absent rather than spelled.
/// </summary>
public sealed record SprintPicks
{
    public static SprintPicks None { get; } = new(ImmutableDictionary<SprintPickKey, SprintFilter>.Empty);

    private SprintPicks(ImmutableDictionary<SprintPickKey, SprintFilter> entries)
    {
        Entries = entries;
    }

    /// <summary>The chosen picks; entries holding <see cref="SprintFilter.All"/> are never stored.</summary>
    public ImmutableDictionary<SprintPickKey, SprintFilter> Entries { get; }

    /// <summary>The pick one axis holds, <see cref="SprintFilter.All"/> when nothing has been chosen.</summary>
    public SprintFilter For(string accountId, string projectId, SprintSurface surface)
    {
        // A null account or project reads as All rather than throwing; only With rejects blank
        // ids.
        return accountId is not null && projectId is not null
            && Entries.TryGetValue(new SprintPickKey(accountId, projectId, surface), out SprintFilter pick)
            ? pick
            : SprintFilter.All;
    }

    /// <summary>
    /// Holding one pick for the axis: <see cref="SprintFilter.All"/> forgets
    /// the axis, most other picks overwrite whatever the axis held. Saving what
    /// is already held returns this collection unchanged, so a switch's
    /// re-announcement of its index writes and tells no one.
    /// </summary>
    public SprintPicks With(SprintPickKey key, SprintFilter pick)
    {
        // Blank ids are refused, matching the loader, which skips blank account and project names.
        ArgumentException.ThrowIfNullOrWhiteSpace(key.Account);
        ArgumentException.ThrowIfNullOrWhiteSpace(key.Project);
        ArgumentNullException.ThrowIfNull(pick);
        // One case removes the key, one leaves the entries as they were, and the other two
        // overwrite.
        ImmutableDictionary<SprintPickKey, SprintFilter> entries = pick.Match(
            () => Entries.Remove(key),
            () => Entries.SetItem(key, pick),
            _ => Entries.SetItem(key, pick),
            _ => Entries);
        // Returning this when nothing changed lets a caller decide by reference whether to save
        // and notify.
        return ReferenceEquals(entries, Entries) || Equals(new SprintPicks(entries))
            ? this
            : new SprintPicks(entries);
    }

    /// <summary>A collection of the entries given; any holding <see cref="SprintFilter.All"/> are spelled by absence.</summary>
    internal static SprintPicks Of(IEnumerable<KeyValuePair<SprintPickKey, SprintFilter>> entries)
    {
        ImmutableDictionary<SprintPickKey, SprintFilter>.Builder builder = ImmutableDictionary.CreateBuilder<SprintPickKey, SprintFilter>();
        foreach ((SprintPickKey key, SprintFilter pick) in entries)
        {
            // Later entries win: a duplicate key keeps its last pick, and an All there removes any
            // earlier one.
            if (pick == SprintFilter.All)
            {
                builder.Remove(key);
            }
            else
            {
                builder[key] = pick;
            }
        }

        return new SprintPicks(builder.ToImmutable());
    }

    /// <summary>
    /// Compares content, because two dictionaries holding the same picks are distinct instances.
    /// </summary>
    public bool Equals(SprintPicks other)
    {
        return other is not null
            && Entries.Count == other.Entries.Count
            && Entries.All(entry => other.Entries.TryGetValue(entry.Key, out SprintFilter pick) && pick == entry.Value);
    }

    /// <summary>
    /// Count alone keeps equal collections hashing alike, since equal content means equal counts.
    /// </summary>
    public override int GetHashCode() => Entries.Count;
}

/// <summary>
/// The picks on disk at %LocalApplicationData%\BravaTix\sprint-picks.json,
/// beside the device's other data: one quiet file a human editor can read,
/// held to the last filter each account, project, and surface's picker chose.
/// </summary>
public sealed class SprintPickStore
{
    public const string FileName = "sprint-picks.json";

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Only these surfaces are stored; this order fixes their order in the file, and the loader
    /// skips other names.
    /// </summary>
    private static readonly (SprintSurface Surface, string Name)[] Keys =
        [(SprintSurface.Board, "board"), (SprintSurface.Agents, "agents")];

    private readonly string _path;

    public SprintPickStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BravaTix",
            FileName))
    {
    }

    public SprintPickStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <summary>
    /// The stored picks, or <see cref="SprintPicks.None"/> when the file is
    /// absent, unreadable, or not picks: a bare header when the shell starts.
    /// </summary>
    public SprintPicks Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return SprintPicks.None;
            }

            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(_path));
            // Entries reads lazily from the document, so Of must consume it before the using
            // disposes the document.
            return SprintPicks.Of(Entries(document.RootElement));
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            // Whatever has gone wrong with the file, picks are a convenience:
            // the shell comes up on a bare header rather than a crash.
            return SprintPicks.None;
        }
    }

    /// <summary>
    /// Written whole, through a temporary file beside the picks and moved
    /// over them, so a read never catches a half-written file; a write that
    /// cannot finish removes its temporary and lets the pick be chosen again.
    /// </summary>
    public void Save(SprintPicks picks)
    {
        ArgumentNullException.ThrowIfNull(picks);
        // A fresh name per save, the path plus 32 hex digits and .tmp, so two saves do not share a
        // temporary.
        string temporary = $"{_path}.{Guid.NewGuid():N}.tmp";
        try
        {
            // The shape written is {"accounts": {account: {project: {"board": filter, "agents":
            // filter}}}}.
            JsonObject accounts = new();
            // Ordinal ordering makes the same picks write the same text.
            foreach (IGrouping<string, KeyValuePair<SprintPickKey, SprintFilter>> byAccount in picks.Entries.GroupBy(entry => entry.Key.Account).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                JsonObject projects = new();
                foreach (IGrouping<string, KeyValuePair<SprintPickKey, SprintFilter>> byProject in byAccount.GroupBy(entry => entry.Key.Project).OrderBy(group => group.Key, StringComparer.Ordinal))
                {
                    JsonObject surfaces = new();
                    foreach ((SprintSurface surface, string name) in Keys)
                    {
                        // A missing surface yields a default pair whose Value is null; keys are
                        // unique, so at most one entry matches.
                        SprintFilter? pick = byProject.FirstOrDefault(entry => entry.Key.Surface == surface).Value;
                        if (pick is not null)
                        {
                            // The filter writes its own JSON, parsed back to a node so it nests in
                            // the tree.
                            surfaces[name] = JsonNode.Parse(Spelled(pick));
                        }
                    }

                    projects[byProject.Key] = surfaces;
                }

                accounts[byAccount.Key] = projects;
            }

            JsonObject root = new() { ["accounts"] = accounts };
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(temporary, root.ToJsonString(Options));
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // On IO and access failures the picks stay unsaved; any other exception still
            // propagates.
            try
            {
                File.Delete(temporary);
            }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
                // The temporary is ours: nothing that reads the store
                // touches it, and a later save names another.
            }
        }
    }

    private static IEnumerable<KeyValuePair<SprintPickKey, SprintFilter>> Entries(JsonElement root)
    {
        // Anything but an object holding an "accounts" object loads as no picks.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("accounts", out JsonElement accounts))
        {
            yield break;
        }

        if (accounts.ValueKind != JsonValueKind.Object)
        {
            yield break;
        }

        foreach (JsonProperty account in accounts.EnumerateObject())
        {
            // Blank names are skipped because With would refuse them as keys.
            if (account.Value.ValueKind != JsonValueKind.Object || string.IsNullOrWhiteSpace(account.Name))
            {
                continue;
            }

            foreach (JsonProperty project in account.Value.EnumerateObject())
            {
                if (project.Value.ValueKind != JsonValueKind.Object || string.IsNullOrWhiteSpace(project.Name))
                {
                    continue;
                }

                foreach (JsonProperty stored in project.Value.EnumerateObject())
                {
                    // Unknown surface names and non-object values are skipped, and a filter
                    // Restore rejects is dropped.
                    int known = Array.FindIndex(Keys, key => key.Name == stored.Name);
                    if (known < 0 || stored.Value.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    if (SprintFilter.Restore(stored.Value) is { } restored)
                    {
                        yield return new KeyValuePair<SprintPickKey, SprintFilter>(new SprintPickKey(account.Name, project.Name, Keys[known].Surface), restored);
                    }
                }
            }
        }
    }

    private static string Spelled(SprintFilter pick)
    {
        using MemoryStream stream = new();
        // The inner block disposes the writer, flushing it before the stream is read; otherwise
        // bytes could be missing.
        using (Utf8JsonWriter writer = new(stream))
        {
            pick.Store(writer);
        }

        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }
}
