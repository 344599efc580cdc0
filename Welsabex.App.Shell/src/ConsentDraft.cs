using System;
using System.Collections.Generic;
using System.Linq;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// One pending approval on the consent screen, owned as data: the requesting client's kind, the name the human gives it, and the granted scopes. <c>Scopes</c> is held in ordinal order without
/// duplicates, so an unedited draft compares equal to one drafted from a request that lists the same scopes in another order.
/// </summary>
public sealed record ConsentDraft(AgentConnectionClientKind Kind, string Label, ValueList<string> Scopes)
{
    /// <summary>
    /// Drafts the dialog the consent screen opens with: the default name for the client kind and project, with the requested scopes in ordinal order so the set compares stably across redraws.
    /// </summary>
    public static ConsentDraft For(AgentConsent consent)
    {
        ArgumentNullException.ThrowIfNull(consent);
        return new(consent.ClientKindHint, ConsentReview.DefaultAgentName(consent.ClientKindHint, consent.ProjectName), Sorted(consent.RequestedScopes));
    }

    /// <summary>
    /// Carries the human's answer to one scope with the name left untouched. A locked scope, or turning on a scope the consent did not request, hands back this same draft unchanged.
    /// </summary>
    public ConsentDraft Toggling(string scope, bool on, AgentConsent consent)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(consent);
        // && binds tighter than ||, so a locked scope is refused both ways, while a scope the
        // consent never requested can still be turned off.
        if (ConsentReview.IsScopeLocked(scope) || on && !consent.RequestedScopes.Contains(scope, StringComparer.Ordinal))
        {
            return this;
        }

        // Appending an already held scope makes a duplicate here; Sorted drops it, so turning a
        // held scope on again leaves Scopes equal.
        IEnumerable<string> granted = on ? Scopes.Append(scope) : Scopes.Where(held => !string.Equals(held, scope, StringComparison.Ordinal));
        return this with { Scopes = Sorted(granted) };
    }

    /// <summary>
    /// The draft's granted scopes as an ordinal set.
    /// </summary>
    public IReadOnlySet<string> ScopeSet => Scopes.ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Distinct then Order, both ordinal: ["b", "a", "b"] becomes ["a", "b"], which keeps drafts
    /// comparable by value.
    /// </summary>
    private static ValueList<string> Sorted(IEnumerable<string> scopes) => ValueList.Create(scopes.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray());
}
