/*
 * Declares the value sets the core uses for attach notices and target decisions, load levels, a
 * decoration's visibility, onboarding stages, paste results, sidebar grouping and voice press
 * actions; no member has an explicit number, so each takes its position from zero.
 */
namespace TalveLia.Core;

public enum AttachNoticeKind
{
    Info,
    Progress,
    Success,
    Error,
}

public enum AttachTargetDecision
{
    OfferNewSession,
    Insert,
    Refuse,
}

public enum LoadLevel
{
    /// <summary>
    /// Unknown comes first, so it is the default of any LoadLevel that was never set.
    /// </summary>
    Unknown,
    Normal,
    Warning,
    Critical,
}

public enum NewYearDecorationState
{
    Hidden,
    VisibleAwaitingLayout,
    Visible,
}

public enum OnboardingStage
{
    ChooseServer,
    ExistingServer,
    OwnServerSsh,
    HostKeyConfirmation,
    InstallingServer,
    RentManagedServer,
    AgentDiscovery,
    VoiceChoice,
    Completed,
    AlreadyConfiguredProfiles,
}

public enum PasteStatus
{
    Inserted,
    SavedOnly,
    Unknown,
    Rejected,
}

public enum SidebarSectionKind
{
    EmptyProjects,
    StatusGroup,
    TimeBucket,
}

public enum SidebarStatusGroup
{
    Waiting,
    Error,
    Working,
    Done,
    Pause,
    Standby,
}

public enum VoicePressAction
{
    None,
    StopAndRecognize,
}
