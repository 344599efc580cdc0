/*
 * Holds a redirect target string paired with the moment it expires.
 */
using System;

namespace Welsabex.SharedApi;

/// <summary>
/// Value equality compares RedirectTo ordinally and ExpiresAt as an instant.
/// </summary>
public sealed record AgentConsentCallback(string RedirectTo, DateTimeOffset ExpiresAt);
