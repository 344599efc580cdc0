namespace Welsabex.SharedApi;

/// <summary>What one kind of request says when it fails.</summary>
/// <param name="timeout">The whole sentence for a request that timed out.</param>
/// <param name="couldNotFetchPrefix">Begins every other failure's sentence, ending in ": ".</param>
/// <param name="subject">What the request is about, in a few words.</param>
/// <param name="isMutation">The request changes something, so a failure may follow a change that happened.</param>
public sealed class RequestSentences(string timeout, string couldNotFetchPrefix, string subject, bool isMutation)
{
    public string Timeout { get; } = timeout;

    public string CouldNotFetchPrefix { get; } = couldNotFetchPrefix;

    public string Subject { get; } = subject;

    public bool IsMutation { get; } = isMutation;
}
