namespace Welsabex.App.Shell;

// The first screen, as plain data, so the content is testable
// apart from the screen that shows it.

// One numbered step: a line of text, plus an optional accessory at its end.
public abstract record AgentConnectAccessory
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so None, Add and Copy are
    /// the only possible accessories.
    /// </summary>
    private AgentConnectAccessory() { }

    public sealed record None : AgentConnectAccessory
    {
        private None() { }

        public static None Instance { get; } = new();
    }

    public sealed record Add(string Url) : AgentConnectAccessory;

    public sealed record Copy(string Value, string Label) : AgentConnectAccessory;
}

public sealed record AgentConnectStep(
    string Text,
    AgentConnectAccessory Accessory)
{
    /// <summary>
    /// A step built from text alone carries None rather than null.
    /// </summary>
    public AgentConnectStep(string text) : this(text, AgentConnectAccessory.None.Instance) { }

    public bool IsAdd => Accessory is AgentConnectAccessory.Add;
}

// The whole first screen.
public sealed record AgentConnectGuide(
    AgentConnectHandoff Handoff,
    ValueList<AgentConnectStep> Steps,
    string Footnote)
{
    public bool OffersSetupPrompt => Handoff == AgentConnectHandoff.Command;
}
