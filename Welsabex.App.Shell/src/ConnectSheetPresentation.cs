namespace Welsabex.App.Shell;

using System;
using System.Linq;
using Welsabex.SharedApi;

/// <summary>
///     What the Connect sheet should show, already joined to the rows it is about: the title, the
///     dismiss action's name, and the body. The view never consults <c>Sheet.Flow.Setup</c> for a name or URL or command at
///     render time — every name, URL, and command inside <see cref="ConnectSheetBody.Guidance" /> is copied out of
///     the <see cref="AgentConnectionSetup" /> the host loaded, already resolved.
/// </summary>
/// <param name="Title">The sheet's navigation title, from <c>AgentConnectSheetPresentation.Title</c> joined with the project's name.</param>
/// <param name="DismissTitle">
///     The leading toolbar item's title: Cancel until the flow connects, Done after — the same
///     button, changing its title, matching the web sheet.
/// </param>
/// <param name="Body">What the sheet's scroll content shows.</param>
public sealed record ConnectSheetPresentation(string Title, string DismissTitle, ConnectSheetBody Body)
{
    /// <summary>
    ///     Joins the sheet's own state to its overlay's connection kind (and to the shared project a first-time bind
    ///     needs a name from) into what to show.
    /// </summary>
    public static ConnectSheetPresentation For(ShellState state, ConnectSheetOverlay overlay)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(overlay);

        ConnectSheetState? sheet = state.Connections.Sheet;

        if (sheet is null)
        {
            // No loaded state yet. The standard opens the sheet in a "reading setup" phase immediately —
            // there is no phase that has surrendered without loading anything. This branch is the projection's own
            // honest guess at what the first frame shows before the host's load task has run.
            return new(AgentConnectSheetPresentation.Title(overlay.Kind, null),
                       AgentConnectSheetPresentation.DismissTitle(false),
                       ConnectSheetBody.Loading.Instance);
        }

        // Of the two kickoffs, only the named-project path names anyone by their shared name. The picker path's
        // title is just the connection's kind's own words until the kickoff stands up — the same fallback the
        // standard uses.
        string? sharedName = sheet.Flow.ProjectId is { } projectId
            ? state.BoundSharedProject(projectId)?.Item3
            : null;

        // The dismiss title follows IsConnected alone, whatever the phase. Only the body depends
        // on the phase.
        return new(AgentConnectSheetPresentation.Title(sheet.Kind, sharedName),
                   AgentConnectSheetPresentation.DismissTitle(sheet.Flow.IsConnected),
                   BodyOf(sheet));
    }

    /// <summary>
    /// An unlisted phase throws rather than falling back to some default body.
    /// </summary>
    private static ConnectSheetBody BodyOf(ConnectSheetState sheet) =>
        sheet.Flow.Phase switch
        {
            ConnectPhase.ReadingSetup or ConnectPhase.Snapshotting => ConnectSheetBody.Loading.Instance,
            ConnectPhase.Failed { Message: var message } => new ConnectSheetBody.Failed(message),
            ConnectPhase.ReportingOff { Reason: var reason } => new ConnectSheetBody.ReportingOff(
                AgentReportingOffs.Message(reason),
                AgentReportingOffs.OffersTurnOn(reason),
                AgentReportingOffs.OffersNewProject(reason),
                sheet.NewProjectName,
                !sheet.IsWorking,
                AgentConnectSheetPresentation.CanCreateProject(
                    sheet.NewProjectName, sheet.IsWorking),
                sheet.IsWorking,
                sheet.ActionError),
            ConnectPhase.Guidance { Setup: var setup, Wait: var wait } => Guidance(sheet, setup, wait),
            _ => throw new ArgumentOutOfRangeException(nameof(sheet), sheet.Flow.Phase, "Not a phase this build knows."),
        };

    private static ConnectSheetBody.Guidance Guidance(ConnectSheetState sheet, AgentConnectionSetup setup,
        ConnectWait wait)
    {
        AgentConnectGuide guide = AgentConnectionSetups.Guide(setup, sheet.Kind);
        string title = AgentConnectionKinds.Title(sheet.Kind);

        // Name and URL rows exist only for the CopyOrOpen handoff. That is the same condition
        // under which ConnectSheetCopies.Text returns their values, so the rows never look up a
        // null.
        ValueList<ConnectFormRow> form = guide.Handoff is not AgentConnectHandoff.Web
            ? ValueList<ConnectFormRow>.Empty
            :
            [
                Row("Name", ConnectSheetCopies.Text(setup, sheet.Kind, ConnectSheetCopied.Name.Instance),
                    ConnectSheetCopied.Name.Instance),
                Row("URL", ConnectSheetCopies.Text(setup, sheet.Kind, ConnectSheetCopied.Url.Instance),
                    ConnectSheetCopied.Url.Instance),
            ];

        // Steps keep the guide's order. The zero-based index is each step's copy identity, the
        // same index ConnectSheetCopies.Text reads back.
        ValueList<ConnectStepPresentation> steps = ValueList.Create<ConnectStepPresentation>(
        [
            .. guide.Steps.Select((step, index) => Step(step, index)),
        ]);

        // Optional parts are null when absent. The footnote is parsed only if the guide has one,
        // the prompt card appears only with OffersSetupPrompt, and "Check status" appears only
        // once the wait has timed out.
        return new(form, steps,
            guide.Footnote is { } footnote ? MarkdownRun.Parse(footnote) : null,
            guide.OffersSetupPrompt
                ? new ConnectPromptCard(
                    $"Or let {title} do it: paste the setup prompt into {title}.",
                    Equals(sheet.Copied, ConnectSheetCopied.Prompt.Instance) ? "Copied" : "Copy setup prompt")
                : null,
            AgentConnectionWait.Line(wait, sheet.Kind),
            wait,
            wait is ConnectWait.TimedOut ? "Check status" : null);

        ConnectFormRow Row(string label, string value, ConnectSheetCopied item)
        {
            // Static Equals, so a null Copied just means this row does not show as copied.
            bool copied = Equals(sheet.Copied, item);
            // The action title lowercases the label: "Name" gives "Copy name", then "Copied name"
            // after a copy.
            return new(label, value, CopiedTitle(copied), copied ? $"Copied {label.ToLowerInvariant()}" : $"Copy {label.ToLowerInvariant()}", item);
        }

        ConnectStepPresentation Step(AgentConnectStep step, int index)
        {
            // Shown numbers are one-based: index 0 is step 1.
            int number = index + 1;
            ValueList<MarkdownRun> runs = MarkdownRun.Parse(step.Text);

            // Only Add accessories get an action title. Copy accessories get a copy line instead,
            // and other steps get neither.
            string? addTitle = step.Accessory is AgentConnectAccessory.Add ? $"Add to {title}…" : null;

            // The value comes from ConnectSheetCopies.Text with the same Step index, so the line
            // shows what that lookup yields for this step.
            ConnectCopyLine? line = step.Accessory is AgentConnectAccessory.Copy copy
                ? new(ConnectSheetCopies.Text(setup, sheet.Kind, new ConnectSheetCopied.Step(index)),
                    CopiedTitle(Equals(sheet.Copied, new ConnectSheetCopied.Step(index))),
                    Equals(sheet.Copied, new ConnectSheetCopied.Step(index))
                        ? "Copied"
                        : copy.Label,
                    new ConnectSheetCopied.Step(index))
                : null;

            return new(number, runs, step.IsAdd, addTitle, line);
        }
    }

    /// <summary>
    /// Form rows and step copy lines both use this, so they switch to the same word.
    /// </summary>
    internal static string CopiedTitle(bool copied) => copied ? "Copied" : "Copy";
}
