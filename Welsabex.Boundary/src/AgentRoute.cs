namespace Welsabex.Boundary;

using System;
using System.Text.Json.Serialization;

/// <summary>
/// The fleet machine an orchestrator agent must run on to receive the answer.
///
/// <para>
/// One of two values, and the combination the two old wire fields could express is not
/// one of them: a spawn is either held on one machine — a task's own, or that of a
/// terminal closed against a device that is away — or it is held nowhere, because the
/// account that demanded it is catalogue-wide. The machine is what delivers the agent to
/// where the fact of it is, and the brief is what checks the delivery arrived; the route
/// and the scope that lets a name appear in a catalogue without meaning it are two acts
/// the agent makes, not one sentence.
/// </para>
///
/// <para>
/// Where that pairing is impossible the option does not exist. An agent reading
/// <c>holdOnMachine</c> under <c>account.scopeMachine: false</c> must never have to
/// reconcile the two; and an agent that receives a combination anyway must not receive a
/// value to reconcile — that is the voucher.
/// </para>
/// </summary>
public abstract record AgentRoute
{
    /// <summary>
    /// Each case must override this; with the private constructor, only MachineCase and
    /// NoMachineCase can derive.
    /// </summary>
    private protected abstract void Seal();

    /// <summary>Routes to one machine, or to none.</summary>
    public abstract T Match<T>(Func<string, T> machine, Func<T> noMachine);

    /// <summary>
    /// Closing the hierarchy makes the machine and none wire keys exclusive: each is non-null for
    /// exactly one case.
    /// </summary>
    private AgentRoute() { }

    /// <summary>The one place a spawn routes by machine.</summary>
    public static AgentRoute ToMachine(string machineId)
    {
        // Null, empty and whitespace ids throw, so a machine route always names one.
        ArgumentException.ThrowIfNullOrWhiteSpace(machineId);

        // A new instance per call; record equality compares Id, so two routes to the same machine
        // are equal.
        return new MachineCase(machineId);
    }

    /// <summary>A spawn held nowhere — the account behind it is catalogue-wide.</summary>
    public static AgentRoute NoMachine { get; } = new NoMachineCase();

    /// <summary>
    /// The addressed form <c>workflow.go</c> carries on its gate: route by it, name the
    /// account by <c>scopeMachine: false</c>, say where the spawn was held as <c>machine</c>.
    /// </summary>
    [JsonInclude, JsonPropertyName("machine")]
    internal WireIdPayload? MachineKey => this is MachineCase machine ? new WireIdPayload(machine.Id) : null;

    /// <summary>
    /// The sibling key, present together with <c>"machine": null</c> and nothing else;
    /// <c>none</c> is the only thing it may ever be.
    /// </summary>
    [JsonInclude, JsonPropertyName("none")]
    internal WireEmptyObject? NoneKey => this is NoMachineCase ? WireEmptyObject.Instance : null;

    /// <summary>Route to one machine, as the agent reads it; the machine's wire id rides along.</summary>
    /// <param name="Id">
    /// The <c>source.machineId</c> the addressed key carried; an <c>OpaqueRef</c> like the
    /// task id, so the value never varies by connection.
    /// </param>
    private sealed record MachineCase(string Id) : AgentRoute
    {
        private protected override void Seal() { }

        /// <summary>
        /// Passes the id unchanged, the same value MachineKey writes to the wire.
        /// </summary>
        public override T Match<T>(Func<string, T> machine, Func<T> noMachine) =>
            machine(Id);
    }

    /// <summary>
    /// No machine — the account behind the spawn is catalogue-wide and may be assembled on
    /// either; the detail is the route, the scope that shaped the name is its own field.
    /// </summary>
    private sealed record NoMachineCase : AgentRoute
    {
        private protected override void Seal() { }

        /// <summary>
        /// This case has no id, so noMachine takes no argument.
        /// </summary>
        public override T Match<T>(Func<string, T> machine, Func<T> noMachine) =>
            noMachine();
    }
}
