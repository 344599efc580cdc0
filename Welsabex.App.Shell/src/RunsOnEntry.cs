namespace Welsabex.App.Shell;

/// <summary>
/// One entry of the project picker's "Runs on" second gate: a registered
/// machine to offer as this project's runner, marking which one it is on
/// now. <c>Id</c> null is the synthetic "this machine" row. Built in the
/// shell so LeftNav and the forest words cannot drift over the rule.
/// </summary>
public sealed record RunsOnEntry(Guid? Id, string Name, bool IsCurrent);
