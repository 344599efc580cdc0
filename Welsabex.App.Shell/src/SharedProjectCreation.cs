using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// A shared-project creation request a person typed, before anything is decided about it.
///
/// The name is exactly what to display; its limit is counted in characters, not bytes.
public sealed record SharedProjectRequest
{
    /// <summary>
    /// The constructor is private, so every request has come through Parse's checks.
    /// </summary>
    private SharedProjectRequest(
        string normalizedName,
        SharedBoardMode boardMode,
        Guid? ownerTeamId)
    {
        NormalizedName = normalizedName;
        BoardMode = boardMode;
        OwnerTeamId = ownerTeamId;
    }

    public string NormalizedName { get; }
    public SharedBoardMode BoardMode { get; }
    public Guid? OwnerTeamId { get; }

    /// Normalises the name (trims, rejects a blank or over-length name), requires a board,
    /// and refuses an empty owner team id for a board that needs an owner.
    public static SharedProjectRequestParse Parse(
        string? name,
        SharedBoardMode boardMode,
        Guid? ownerTeamId)
    {
        // A null name throws instead of returning a Rejected message.
        ArgumentNullException.ThrowIfNull(name);

        // A whitespace-only name trims to empty and is rejected below.
        var trimmed = name.Trim();
        if (trimmed.Length == 0)
        {
            return new SharedProjectRequestParse.Rejected("Enter a project name.");
        }

        // The limit counts runes, so a character outside the Basic Multilingual Plane counts once:
        // 255 such characters pass, although the string's Length is 510.
        if (trimmed.EnumerateRunes().Count() > WorkspacesClient.MaxNameRunes)
        {
            return new SharedProjectRequestParse.Rejected(SharedProjectCreationCopy.NameTooLong);
        }

        // Guid.Empty is refused only for the two board modes the server creates.
        if (boardMode is SharedBoardMode.Personal or SharedBoardMode.Collective
            && ownerTeamId == Guid.Empty)
        {
            return new SharedProjectRequestParse.Rejected(
                "Choose who owns the project.");
        }

        // Any board mode other than these two is rejected, including an unset value.
        if (boardMode is not SharedBoardMode.Personal and not SharedBoardMode.Collective)
        {
            return new SharedProjectRequestParse.Rejected("Choose a board for the project.");
        }

        return new SharedProjectRequestParse.Valid(new SharedProjectRequest(
            trimmed,
            boardMode,
            ownerTeamId));
    }
}

/// The shell's reading of creation input: a request to send, or what to tell the person.
public abstract record SharedProjectRequestParse
{
    /// <summary>
    /// The private constructor leaves the nested Valid and Rejected records as the only cases, so
    /// Match covers every result.
    /// </summary>
    private SharedProjectRequestParse()
    {
    }

    public sealed record Valid(SharedProjectRequest Request) : SharedProjectRequestParse
    {
        public override T Match<T>(
            Func<SharedProjectRequest, T> valid,
            Func<string, T> rejected)
        {
            return valid(Request);
        }
    }

    public sealed record Rejected(string Message) : SharedProjectRequestParse
    {
        public override T Match<T>(
            Func<SharedProjectRequest, T> valid,
            Func<string, T> rejected)
        {
            return rejected(Message);
        }
    }

    public abstract T Match<T>(
        Func<SharedProjectRequest, T> valid,
        Func<string, T> rejected);
}

/// A named project about to be created: the normalised request plus the client-generated
/// creation identity that is sent with it.
public sealed record PendingSharedProjectCreation
{
    public PendingSharedProjectCreation(
        SharedProjectRequest request,
        Guid clientCreationId)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Every pending creation carries a non-empty client creation id.
        if (clientCreationId == Guid.Empty)
        {
            throw new ArgumentException(
                "An intent needs its client creation id.",
                nameof(clientCreationId));
        }

        Request = request;
        ClientCreationId = clientCreationId;
    }

    public SharedProjectRequest Request { get; }
    public Guid ClientCreationId { get; }
}

/// The server's verdict on a project creation, as the shell reads it.
public abstract record SharedProjectCreationOutcome
{
    /// <summary>
    /// Only Created and Failed can derive from this record, so Match covers every outcome.
    /// </summary>
    private SharedProjectCreationOutcome()
    {
    }

    /// The project was created.
    public sealed record Created(
        string ProjectId,
        Guid WorkspaceId,
        Guid ServerProjectId) : SharedProjectCreationOutcome
    {
        public override T Match<T>(
            Func<Created, T> created,
            Func<Failed, T> failed)
        {
            return created(this);
        }
    }

    /// The creation failed; whether the intent is kept follows from the failure case.
    public sealed record Failed(
        SharedProjectCreationFailure Case,
        string Message) : SharedProjectCreationOutcome
    {
        public bool KeepsIntent => SharedProjectCreationRules.KeepsIntent(Case);

        public override T Match<T>(
            Func<Created, T> created,
            Func<Failed, T> failed)
        {
            return failed(this);
        }
    }

    public abstract T Match<T>(
        Func<Created, T> created,
        Func<Failed, T> failed);
}
