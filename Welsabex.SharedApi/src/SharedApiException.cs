using System.Text.Json;

namespace Welsabex.SharedApi;

/// <summary>
/// A product API call that did not give its answer: the sentence to show, and what the server or
/// the transport said about it.
/// </summary>
/// <param name="message">The one sentence for the person.</param>
/// <param name="token">The server's refusal code (<c>detail.code</c>), or a client-side marker.</param>
/// <param name="statusCode">The reply's status, when a reply came.</param>
/// <param name="isDefiniteRefusal">The server said no in words (a <c>detail.code</c>), not just by status.</param>
/// <param name="detail">The error envelope's <c>detail</c> object, for the fields a caller reads.</param>
/// <param name="isTransport">The request failed on the way: no reply, a timeout, or one past the cap.</param>
public sealed class SharedApiException(
    string message,
    string? token = null,
    int? statusCode = null,
    bool isDefiniteRefusal = false,
    JsonElement? detail = null,
    bool isTransport = false) : Exception(message)
{
    public string? Code { get; } = token;

    public int? StatusCode { get; } = statusCode;

    public bool IsDefiniteRefusal { get; } = isDefiniteRefusal;

    public JsonElement? Detail { get; } = detail;

    public bool IsTransport { get; } = isTransport;
}
