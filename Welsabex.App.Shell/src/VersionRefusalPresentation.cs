using System;
using System.Diagnostics.CodeAnalysis;
using Welsabex.Auth;

namespace Welsabex.App.Shell;

/// What a Refusal's page says, and what it can do — decided here so the view is a transcription of what the policy
/// already says. A Release build offers Reset; a Development build offers OpenAnyway and leaves the version check as
/// it is. Quit is always offered.
public sealed record VersionRefusalPresentation
{
    public required string Title { get; init; }
    public required string Body { get; init; }
    /// <summary>
    /// The label is fixed rather than required, so every presentation offers Quit.
    /// </summary>
    public string QuitLabel => "Quit";

    public required RefusalWayOut WayOut { get; init; }

    public static VersionRefusalPresentation For(Refusal refusal, BuildKind build)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        // The same own version is used in both body texts and in the Reset text.
        ReleaseVersion own = refusal.Own;
        return new()
        {
            Title = refusal.Match(_ => "A newer Welsabex has used this workspace", _ => "Welsabex could not check this workspace"),
            Body = refusal.Match(
                newer => $"Welsabex {newer.Recorded} has already opened your workspace, and this is Welsabex {own}. "
                    + "An older Welsabex can remove things a newer one added, so this one has not opened it. "
                    + $"Use Welsabex {newer.Recorded} or newer.",
                _ => "Welsabex keeps a note of the newest version that has opened your workspace, and this "
                    + $"copy (Welsabex {own}) could not read it. An older Welsabex can remove things a newer one added, "
                    + "so this one has not opened the workspace. If you have a newer Welsabex, use that."),
            WayOut = build switch
            {
                BuildKind.Release => new RefusalWayOut.Reset(
                    "If the newer Welsabex is broken and you need this one, you can reset the version check. "
                    + "Anything the newer Welsabex added to your workspace may be lost.",
                    $"Welsabex {own} will open your workspace. Anything a newer Welsabex added to it "
                    + "may be lost, and this cannot be undone."),
                BuildKind.Development => new RefusalWayOut.OpenAnyway(
                    "This is a development build, so you can open the workspace anyway. "
                    + "The version check is left as it is."),
                _ => throw new InvalidOperationException(),
            },
        };
    }
}
