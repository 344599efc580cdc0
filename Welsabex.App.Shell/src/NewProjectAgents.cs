using System;

namespace Welsabex.App.Shell;

// The app's "start a project" step, as it proposes creating a project and the repository
// that closes its reporting loop. It bundles a flag for agentic work with the
// `NewProjectAgentsStep` the owner is on, so the shell can show the dedicated agents step
// and keep track of which step of the create ceremony the owner is on.
//
// "Will this project work in sprints?" is the plain UseWithAgents flag. Default off: a
// project defaults to the client-only model, and opting in means flipping the toggle.
public sealed record NewProjectAgents(bool UseWithAgents, NewProjectAgentsStep Step)
{
    // A fresh step: not opted into agents, its create page on form.
    public static NewProjectAgents Initial { get; } =
        new(UseWithAgents: false, NewProjectAgentsStep.Editing.Instance);

    // Where the create ceremony is. Every failure keeps its value and its distinctness:
    // they are different repairs, not one.
    public NewProjectAgentsStep Step { get; init; } = Step;

    // Moves to the given step. Moving onto a CreatedWithout... failure clears the draft and
    // its note, deliberately: a draft a failed attempt may have produced has no reason to
    // survive it. Only those steps clear, because only they can leave a stale draft behind.
    public NewProjectAgents At(NewProjectAgentsStep step)
    {
        // A failure step clears the draft but leaves UseWithAgents as it was, so WorksInSprints
        // reads false there even with the flag on. NotCreated keeps the draft because it is not
        // one of the matched steps.
        return step is NewProjectAgentsStep.CreatedWithoutReporting or
                   NewProjectAgentsStep.CreatedWithoutSprint
            ? this with { Step = step, Sprint = null, SprintNote = null }
            : this with { Step = step };
    }

    // The project's first draft sprint; null when the project does not use agents or nothing
    // was drafted. See SprintOneDraft for its contents.
    public SprintOneDraft? Sprint { get; init; } = null;

    // True only when the flag is on and a sprint was drafted.
    public bool WorksInSprints => UseWithAgents && Sprint is not null;

    // Explains an empty draft: why Sprint is null. Cleared together with Sprint when moving
    // onto a failure step, so a note never outlives the draft it explains.
    public string? SprintNote { get; init; }
}

// A project the owner is proposing, at the step of the create ceremony they are at.
// A closed hierarchy: each case holds exactly the data its step has.
public abstract record NewProjectAgentsStep
{
    /// <summary>
    /// A private constructor means only the records nested here can derive, which keeps the set of
    /// steps closed to these five cases.
    /// </summary>
    private NewProjectAgentsStep() { }

    // The ready state: the form.
    public sealed record Editing : NewProjectAgentsStep
    {
        /// <summary>
        /// Editing has no fields, so every instance would be equal anyway. This one shared instance
        /// is the only way to get one.
        /// </summary>
        public static Editing Instance { get; } = new();
        /// <summary>
        /// Private, so code outside Editing cannot make a second instance and must use Instance.
        /// </summary>
        private Editing() { }
    }

    // The project was not created. A recoverable failure; the form is back.
    public sealed record NotCreated(string Name, string Message) : NewProjectAgentsStep;

    // Asking before proposing the repository.
    public sealed record Confirming(string Name) : NewProjectAgentsStep;

    // The proposal went out and awaits its reply.
    public sealed record Working(string Name) : NewProjectAgentsStep;

    // The project WAS created but the repository was not. `Message` carries the reason; this
    // case keeps it distinct from a project that was never created at all.
    public sealed record CreatedWithoutReporting(string Name, Guid WorkspaceId, string Message) : NewProjectAgentsStep;

    // Project and repository BOTH exist, but the project was created without its sprint.
    // `Message` carries why.
    public sealed record CreatedWithoutSprint(string Name, Guid WorkspaceId, string Message) : NewProjectAgentsStep;
}
