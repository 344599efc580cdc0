/*
 * A fake HTTP handler that answers every request through the given function and never touches the
 * network. Before answering, it records each request's method, URL, bearer token and body text in
 * Sent, so tests can check what a client sent.
 */
using System.Net;
using System.Text;

namespace Welsabex.Tests;

/// <summary>Answers every request with <paramref name="answer"/> and keeps what was sent.</summary>
internal sealed class StubHttp(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Bearer holds only the token part of the Authorization header, without the scheme. Body is
    /// null when the request had no content.
    /// </summary>
    public List<(HttpMethod Method, string Url, string? Bearer, string? Body)> Sent { get; } = [];

    /// <summary>
    /// The factory builds a new response for each request, so every call gets its own content
    /// object carrying the same status and JSON.
    /// </summary>
    public static StubHttp Json(HttpStatusCode status, string body) =>
        new(_ => new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });

    /// <summary>
    /// The handler is passed to HttpClient, which disposes it along with the client by default.
    /// Sent is still readable after that.
    /// </summary>
    public HttpClient Client() => new(this);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read as text before answering, so it is captured even if the request content
        // is disposed later.
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        Sent.Add((request.Method, request.RequestUri!.AbsoluteUri, request.Headers.Authorization?.Parameter, body));
        // The request is recorded before the answer function runs, so a throwing answer still
        // leaves the request in Sent.
        return answer(request);
    }
}
