using System.Text.Json.Serialization;

namespace Welsabex.SharedApi;

/// <summary>
/// HTTP client for availability declarations: the signed-in person's own, a workspace's, and
/// saving or removing one of one's own.
/// </summary>
/// <remarks>
/// <c>GET /api/v1/availability</c> and <c>GET /api/v1/availability/workspaces/{ws}</c> answer
/// arrays; <c>POST /api/v1/availability[/{id}]</c> creates or updates and answers the saved
/// declaration; <c>DELETE /api/v1/availability/{id}</c> removes. Days are <c>yyyy-MM-dd</c>.
/// </remarks>
public sealed class AvailabilityClient : IAvailabilityClient, IDisposable
{
    /// <summary>
    /// 1024 × 1024 = 1,048,576 bytes is the cap on every reply this client reads.
    /// </summary>
    public const long MaxBodyBytes = 1024 * 1024; // 1 MiB cap.

    private static readonly RequestSentences ReadSentences = new(
        timeout: "Away declarations timed out. Try again.",
        couldNotFetchPrefix: "Away declarations could not be fetched: ",
        subject: "away declarations",
        isMutation: false);

    /// <summary>
    /// A write that times out or fails may still have been saved, so its sentences send the person
    /// to Refresh rather than saying nothing happened.
    /// </summary>
    private static readonly RequestSentences WriteSentences = new(
        timeout: "Saving time away timed out. Refresh to check whether it was saved.",
        couldNotFetchPrefix: "The time away may not have been saved. Refresh to check: ",
        subject: "time away",
        isMutation: true);

    private const string Root = "/api/v1/availability";

    private readonly HttpClient _http;

    public AvailabilityClient() : this(new HttpClient(CappedJsonRequest.CreateNonRedirectingHandler())) { }

    /// <summary>This client takes ownership of <paramref name="http"/>.</summary>
    internal AvailabilityClient(HttpClient http) => _http = http;

    public async Task<IReadOnlyList<AvailabilityDeclaration>> ListMineAsync(Uri baseUrl, string token, CancellationToken cancellationToken = default)
    {
        var payload = await SendAsync(baseUrl, token, HttpMethod.Get, Root, null, ReadSentences, cancellationToken).ConfigureAwait(false);
        return CappedJsonRequest.DecodeRows<DeclarationDto, AvailabilityDeclaration>(payload, ReadSentences, dto => dto.ToDomain());
    }

    public async Task<IReadOnlyList<AvailabilityEntry>> ListWorkspaceAsync(Uri baseUrl, string token, Guid workspaceId, CancellationToken cancellationToken = default)
    {
        // The "D" format gives 32 hex digits in hyphenated groups.
        var payload = await SendAsync(baseUrl, token, HttpMethod.Get, Root + "/workspaces/" + workspaceId.ToString("D"), null, ReadSentences, cancellationToken)
            .ConfigureAwait(false);
        return CappedJsonRequest.DecodeRows<EntryDto, AvailabilityEntry>(payload, ReadSentences, dto => dto.ToDomain());
    }

    public async Task<AvailabilityDeclaration> SaveAsync(Uri baseUrl, string token, Guid? id, AvailabilityRequest declaration, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(declaration);
        // This is checked before any request. Equal days are allowed and make time away of a
        // single day.
        if (declaration.EndsOn < declaration.StartsOn)
            throw new ArgumentException("Time away ends on or after its first day.", nameof(declaration));
        var body = new Dictionary<string, object?>
        {
            ["kind"] = declaration.Kind,
            ["availability"] = declaration.Availability,
            ["starts_on"] = declaration.StartsOn,
            ["ends_on"] = declaration.EndsOn,
        };
        // With an id, the POST goes to /{id} and updates that declaration. Without one, it goes to
        // the root and creates a new one.
        var payload = await SendAsync(baseUrl, token, HttpMethod.Post, id is { } existing ? Root + "/" + existing.ToString("D") : Root, body,
            WriteSentences, cancellationToken).ConfigureAwait(false);
        // The saved declaration is the reply's whole point, so an unreadable one fails with the write's sentence.
        return CappedJsonRequest.DecodeRows<DeclarationDto, AvailabilityDeclaration>("[" + payload + "]", WriteSentences, dto => dto.ToDomain())
            is [var saved] ? saved : throw new SharedApiException(WriteSentences.CouldNotFetchPrefix + "the response was incomplete.");
    }

    public Task RemoveAsync(Uri baseUrl, string token, Guid id, CancellationToken cancellationToken = default) =>
        SendAsync(baseUrl, token, HttpMethod.Delete, Root + "/" + id.ToString("D"), null, WriteSentences, cancellationToken);

    public void Dispose() => _http.Dispose();

    private Task<string> SendAsync(Uri baseUrl, string token, HttpMethod method, string path, object? body, RequestSentences sentences, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        // A blank or whitespace-only token throws before any request is sent.
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        return CappedJsonRequest.SendAsync(_http, method, baseUrl, path, token, body, MaxBodyBytes, sentences, cancellationToken);
    }

    /// <summary>A row without an id, a kind, an availability or both days is dropped.</summary>
    internal sealed record DeclarationDto
    {
        [JsonPropertyName("id")] public Guid? Id { get; init; }
        [JsonPropertyName("kind")] public AvailabilityKind? Kind { get; init; }
        [JsonPropertyName("availability")] public AvailabilityMode? Availability { get; init; }
        [JsonPropertyName("starts_on")] public DateOnly? StartsOn { get; init; }
        [JsonPropertyName("ends_on")] public DateOnly? EndsOn { get; init; }

        internal AvailabilityDeclaration? ToDomain() =>
            this is { Id: { } id, Kind: { } kind, Availability: { } availability, StartsOn: { } starts, EndsOn: { } ends } && id != Guid.Empty
                ? new AvailabilityDeclaration(id, kind, availability, starts, ends)
                : null;
    }

    internal sealed record EntryDto
    {
        [JsonPropertyName("user_id")] public Guid? UserId { get; init; }
        [JsonPropertyName("display_name")] public string? DisplayName { get; init; }
        [JsonPropertyName("kind")] public AvailabilityKind? Kind { get; init; }
        [JsonPropertyName("availability")] public AvailabilityMode? Availability { get; init; }
        [JsonPropertyName("starts_on")] public DateOnly? StartsOn { get; init; }
        [JsonPropertyName("ends_on")] public DateOnly? EndsOn { get; init; }

        internal AvailabilityEntry? ToDomain() =>
            this is { UserId: { } user, Kind: { } kind, Availability: { } availability, StartsOn: { } starts, EndsOn: { } ends } && user != Guid.Empty
                ? new AvailabilityEntry(user, DisplayName, kind, availability, starts, ends)
                : null;
    }
}
