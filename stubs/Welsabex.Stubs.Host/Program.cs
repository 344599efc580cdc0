// Stand-in for the Welsabex host process: the separate program the app starts to keep each project's
// board, the project catalog and the shared (synced) projects, spoken to one JSON line per request over
// stdin and stdout by 004's WelsabexHostClient, WelsabexCatalogClient and WelsabexSyncClient.
// Started as `project|catalog|sync <workspaceRoot> [apiBaseUrl]` (HostLaunch); keeps its state in files
// under the workspace folder (Store); answers failures with the protocol's error kinds; logs to stderr
// only; exits on `quit` or at the end of its input.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Welsabex.Boundary;
using Welsabex.Stubs.Host;

if (args.Length < 2 || args[0] is not ("project" or "catalog" or "sync"))
{
    Console.Error.WriteLine("usage: Welsabex.Stubs.Host project|catalog|sync <workspaceRoot> [apiBaseUrl]");
    return 2;
}

string kind = args[0];
Store store = new(Path.GetFullPath(args[1]));
Directory.CreateDirectory(store.Root);
IHostKind host = kind switch
{
    "project" => new ProjectHost(store),
    "catalog" => new CatalogHost(store),
    _ => new SyncHost(store, new SharedDirectory(store, args.Length > 2 ? args[2] : null)),
};

// One session of each kind per workspace: a second one answers every request with alreadyRunning.
FileStream? held;
try
{
    held = new FileStream(Path.Combine(store.Root, "." + kind + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
}
catch (IOException)
{
    held = null;
}

Console.Error.WriteLine($"host stand-in: {kind} session on {store.Root}" + (held is null ? " (already running elsewhere)" : ""));
using StreamReader input = new(Console.OpenStandardInput(), new UTF8Encoding(false));
using StreamWriter output = new(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
while (input.ReadLine() is { } line)
{
    bool quit = false;
    HostResponse reply = Answer(line, ref quit);
    output.WriteLine(JsonSerializer.Serialize(reply, IntroductionWriter.Options));
    if (quit) break;
}

held?.Dispose();
Console.Error.WriteLine($"host stand-in: {kind} session ends");
return 0;

HostResponse Answer(string line, ref bool quit)
{
    string? id = null;
    try
    {
        JsonObject request = JsonNode.Parse(line) as JsonObject
            ?? throw new HostFault(HostErrorKind.MalformedRequest, "A request is one JSON object.");
        Req req = new(request);
        id = req.Text("id");
        string op = req.Text("op") ?? throw new HostFault(HostErrorKind.MissingField, "The request names no op.");
        if (op == "quit")
        {
            quit = true;
            return new HostResponse { Id = id, Ok = true };
        }

        if (held is null)
        {
            throw new HostFault(HostErrorKind.AlreadyRunning, $"Another {kind} session holds this workspace.");
        }

        return host.Answer(op, req) with { Id = id, Ok = true };
    }
    catch (Exception failure)
    {
        var (errorKind, message) = failure switch
        {
            HostFault fault => (fault.Kind, fault.Message),
            IOException or UnauthorizedAccessException => (HostErrorKind.WriteFailed, failure.Message),
            JsonException or InvalidOperationException or FormatException => (HostErrorKind.MalformedRequest, failure.Message),
            _ => (HostErrorKind.InternalError, $"{failure.GetType().Name}: {failure.Message}"),
        };
        Console.Error.WriteLine($"host stand-in: request {id ?? "?"} refused ({errorKind}): {message}");
        return new HostResponse { Id = id, Ok = false, Error = new HostErrorPayload { Kind = errorKind, Message = message } };
    }
}

namespace Welsabex.Stubs.Host
{
    /// <summary>One launch kind: answers every op but quit.</summary>
    internal interface IHostKind
    {
        HostResponse Answer(string op, Req request);
    }

    /// <summary>A refusal the host answers with one of the protocol's error kinds.</summary>
    internal sealed class HostFault(HostErrorKind kind, string message) : Exception(message)
    {
        public HostErrorKind Kind { get; } = kind;
    }

    /// <summary>Typed reads of one request's fields.</summary>
    internal sealed class Req(JsonObject body)
    {
        public string? Text(string name) => body[name] is JsonValue value ? value.GetValue<string>() : null;

        public string Required(string name) =>
            Text(name) is { } text && !string.IsNullOrWhiteSpace(text)
                ? text
                : throw new HostFault(HostErrorKind.MissingField, $"The request has no \"{name}\".");

        public bool Flag(string name) => body[name] is JsonValue value && value.GetValue<bool>();

        public JsonNode? Node(string name) => body[name];

        public T? Read<T>(string name) => body[name] is { } node ? node.Deserialize<T>(BoundaryJson.Options) : default;

        /// <summary>The dispatched command: its one key names it, its value is the payload.</summary>
        public (string Name, JsonObject Payload) Command()
        {
            if (body["command"] is not JsonObject command)
            {
                throw new HostFault(HostErrorKind.MissingCommand, "The dispatch carries no command.");
            }

            if (command.Count != 1 || command.First().Value is not JsonObject payload)
            {
                throw new HostFault(HostErrorKind.MalformedRequest, "A command is one key naming it, whose value is its payload.");
            }

            return (command.First().Key, payload);
        }
    }
}
