/*
 * Represents the Connect sheet's body as a closed set of cases (loading, failed, reporting off,
 * guidance) and detects edits that only touched the new project name.
 */
namespace Welsabex.App.Shell;

public abstract record ConnectSheetBody
{
    /// <summary>
    /// The private constructor lets only the nested records derive from this type.
    /// </summary>
    private ConnectSheetBody() { }

    public sealed record Loading : ConnectSheetBody
    {
        private Loading() { }

        /// <summary>
        /// Loading carries no data, so one shared instance serves every use.
        /// </summary>
        public static Loading Instance { get; } = new();
    }

    public sealed record Failed(string Message) : ConnectSheetBody;

    public sealed record ReportingOff(
        string  Message,
        bool    OffersTurnOn,
        bool    OffersNewProject,
        string  NewProjectName,
        bool    CanTurnOn,
        bool    CanCreate,
        bool    IsWorking,
        string  Error
    ) : ConnectSheetBody;

    public sealed record Guidance(
        ValueList<ConnectFormRow>            Form,
        ValueList<ConnectStepPresentation>   Steps,
        ValueList<MarkdownRun>               Footnote,
        ConnectPromptCard?                   Prompt,
        string?                              WaitLine,
        ConnectWait?                         Wait,
        string                               CheckStatusTitle
    ) : ConnectSheetBody;

    /// <summary>
    /// Returns true only when both bodies are ReportingOff and equal once NewProjectName and
    /// CanCreate are blanked on each side, so a name change that flips CanCreate still counts.
    /// </summary>
    public static bool OnlyTheNameChanged(ConnectSheetBody before, ConnectSheetBody after)
        => before is ReportingOff b
        && after is ReportingOff a
        && b with { NewProjectName = string.Empty, CanCreate = false }
            == a with { NewProjectName = string.Empty, CanCreate = false };
}
