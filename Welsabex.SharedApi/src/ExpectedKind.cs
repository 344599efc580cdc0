namespace Welsabex.SharedApi;

/// A known kind's raw wire token from the last catalog read, sent back as this request's compare-and-set
/// check. Raw, not a decoded SourceKind: decoding it here would mean refusing an already-stored kind this
/// build didn't read before. Null, where this is passed in, unconditionally overwrites whatever is stored.
public sealed record ExpectedKind(string Raw);
