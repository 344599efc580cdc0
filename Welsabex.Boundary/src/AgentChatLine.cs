/*
 * Models one agent chat line as immutable records: provider data, spoken text and tooltip, plus a
 * name and an app value that are each closed unions. Callers read those unions through Match,
 * which invokes the callback for the record's case and returns its result.
 */
namespace Welsabex.Boundary;

using System;

public sealed record AgentChatLine(
    AgentProvider     Provider,
    string			  ProviderTitle,
    AgentChatName     Name,
    AgentChatApp      App,
    string            Spoken,
    string            Tooltip
    );

public abstract record AgentChatName
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so Match covers every
    /// case.
    /// </summary>
    private AgentChatName()
    {
    }

    public abstract T Match<T>(Func<string, T> reported, Func<string, T> unreported);

    public sealed record Reported(
        string Text
        ) : AgentChatName
    {
        public override T Match<T>(Func<string, T> reported, Func<string, T> unreported)
            => reported(Text);
    }

    public sealed record Unreported(
        string DetailText
        ) : AgentChatName
    {
        public override T Match<T>(Func<string, T> reported, Func<string, T> unreported)
            => unreported(DetailText);
    }
}

public abstract record AgentChatApp
{
    private AgentChatApp()
    {
    }

    /// <summary>
    /// None passes no text, while DetailOnly and Both each pass their Text to their own callback.
    /// </summary>
    public abstract T Match<T>(Func<T> none, Func<string, T> detailOnly, Func<string, T> both);

    public sealed record None : AgentChatApp
    {
        public override T Match<T>(Func<T> none, Func<string, T> detailOnly, Func<string, T> both)
            => none();
    }

    public sealed record DetailOnly(
        string Text
        ) : AgentChatApp
    {
        public override T Match<T>(Func<T> none, Func<string, T> detailOnly, Func<string, T> both)
            => detailOnly(Text);
    }

    public sealed record Both(
        string Text
        ) : AgentChatApp
    {
        public override T Match<T>(Func<T> none, Func<string, T> detailOnly, Func<string, T> both)
            => both(Text);
    }
}
