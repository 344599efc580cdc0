namespace Welsabex.App.Shell;

/// <summary>
/// Members take implicit values from zero in declaration order, so inserting or reordering changes
/// any stored or cast number.
/// </summary>
public enum AppUpdateAction
{
    Check,
    Restart,
}

/// <summary>
/// Members follow the update sequence: CheckAsync yields the offer that DownloadAsync needs, and
/// applying comes last.
/// </summary>
public enum AppUpdateStage
{
    Check,
    Download,
    Apply,
}

public enum AppUpdateUnavailable
{
    DevelopmentBuild,
    NoFeed,
    NotInstalled,
}

/// <summary>
/// PersonalFree is the first member, so it is also default(BillingPlanState) and is what an unset
/// field holds.
/// </summary>
public enum BillingPlanState
{
    PersonalFree,
    TeamFree,
    TeamBetaGranted,
    TeamPaid,
    TeamPaidExpiringSoon,
    TeamGrace,
}

public enum BindingKnowledge
{
    LocalOnly,
    Unknown,
    Known,

    // The presenter's names for the same knowledge.
    Unread = Unknown,
    Answered = Known,
}

public enum BindingWalkStage
{
    Unusable,
    CreateRow,
    Bind,
}

public enum BoardLoadStage
{
    LocalHost,
    Discovery,
    SharedOpen,
}

/// <summary>
/// There is no success member, so Idle is both the starting value and the default.
/// </summary>
public enum BoardRefreshStatus
{
    Idle,
    Failed,
}

public enum BuildKind
{
    Release,
    Development,
}

public enum CardPollPhase
{
    Settled,
    Watching,
    GaveUp,
}

public enum ConfettiInk
{
    Positive,
    Accent,
    Warning,
    Info,
    Rose,
    Amber,
}

public enum FailureDisposition
{
    Inline,
    Fatal,
}

public enum GraduationIntent
{
    Complete,
    Skip,
}

public enum IntroductionCoachVisibility
{
    Hidden,
    Coach,
    RestoreControl,
}

public enum IntroductionSeedDecision
{
    Leave,
    Seed,
}

public enum IntroductionTourEffect
{
    None,
    OpenHeadsUp,
    ShowTask,
    ClearBlocker,
    CreateProject,
}

public enum MomentumAxisMode
{
    WeekdayLetters,
    FirstAndLastDate,
}

public enum MomentumBannerIcon
{
    Hourglass,
    Shield,
    Seal,
    Warning,
}

public enum MomentumTab
{
    TasksBlockingYou,
    TasksYoureBlocking,
    TeamPressure,
    Away,
}

public enum NavigationSection
{
    Work,
    HeadsUp,
    Momentum,
    Settings,
}

// A repeat of PollStopReason in PollDecision.cs, which is the one built.
#if false
public enum PollStopReason
{
    NoCadence,
    NothingFocused,
    NeedsSignIn,
}
#endif

public enum ProjectMenuActionKind
{
    Switch,
    Rename,
    Restore,
    Transfer,
    Move,
    Delete,
    Leave,
    StopSharing,
    RemoveLocal,
}

public enum RosterRole
{
    You,
    Owner,
    Member,
    Pending,
}

public enum SettingsTab
{
    Profile,
    General,
    Connections,
    Projects,
    Import,
    Teams,
    Plan,
    Sync,
}

public enum SharedBoardRest
{
    SignedOut,
    NoActiveProject,
    NotShared,
    NotShowing,
    Unavailable,
}

public enum SyncRemedy
{
    WaitAndRetry,
    SignIn,
}

public enum TransferOutcome
{
    Stay,
    Leave,
}

public enum WorkspaceOrigin
{
    Existing,
    Fresh,
}
