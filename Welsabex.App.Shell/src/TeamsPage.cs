using System;
using System.Collections.Immutable;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>The "new team" draft the card holds.</summary>
public sealed record TeamCreateDraft(string Name, Guid Key, string? Error);

/// <summary>An outcome message for the card.</summary>
public sealed record TeamCardMessage(string Text, bool IsError);
