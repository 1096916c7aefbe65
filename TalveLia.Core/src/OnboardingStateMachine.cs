/*
 * Tracks the current onboarding screen and the data gathered on the way. A Choose method picks a
 * path, and the SSH path passes through PresentHostKey and ResolveHostKey before installing.
 * OnServerConnected stores the profile and discovery, ProceedToVoiceChoice requires that profile,
 * and CompleteVoiceChoice writes the choice into ClientSettings and finishes. Only ResolveHostKey
 * and ProceedToVoiceChoice throw when called at the wrong point, so callers must keep the order
 * themselves.
 */
namespace TalveLia.Core;

public sealed class OnboardingStateMachine
{
    public OnboardingStage Stage { get; private set; }

    /// <summary>
    /// Stays true until CompleteVoiceChoice records the user's answer.
    /// </summary>
    public bool VoiceEnabledChoice { get; private set; } = true;

    public OwnServer.InstallEvent.HostKey? PendingHostKey { get; private set; }

    public ConnectionProfile? ConnectedProfile { get; private set; }

    public AgentDiscoverySummary? Discovery { get; private set; }

    public string? LastError { get; private set; }

    public OnboardingStateMachine(bool hasConfiguredProfile)
    {
        // A user who already has a saved profile starts on the configured-profiles screen rather
        // than the server choice.
        Stage = hasConfiguredProfile ? OnboardingStage.AlreadyConfiguredProfiles : OnboardingStage.ChooseServer;
    }

    public void ChooseExistingServer()
    {
        LastError = null;
        PendingHostKey = null;
        Stage = OnboardingStage.ExistingServer;
    }

    public void ChooseOwnServerSsh()
    {
        LastError = null;
        PendingHostKey = null;
        Stage = OnboardingStage.OwnServerSsh;
    }

    public void ChooseRentManagedServer()
    {
        LastError = null;
        PendingHostKey = null;
        Stage = OnboardingStage.RentManagedServer;
    }

    public void PresentHostKey(OwnServer.InstallEvent.HostKey key)
    {
        // A null key or a blank fingerprint throws, so the confirmation stage always has a
        // fingerprint to show.
        if (key is null || string.IsNullOrWhiteSpace(key.Fingerprint))
            throw new ArgumentException("Отпечаток ключа хоста обязателен и не может быть пропущен.");
        LastError = null;
        PendingHostKey = key;
        Stage = OnboardingStage.HostKeyConfirmation;
    }

    public void ResolveHostKey(bool accepted)
    {
        // Resolving is valid only while a key is waiting. The key is cleared before branching, so
        // a second call throws. Rejecting the key returns to the SSH form with an error, not to
        // the server choice.
        if (Stage != OnboardingStage.HostKeyConfirmation || PendingHostKey is null)
            throw new InvalidOperationException("Нет ожидающего подтверждения ключа хоста.");
        PendingHostKey = null;
        if (accepted)
        {
            LastError = null;
            Stage = OnboardingStage.InstallingServer;
        }
        else
        {
            LastError = "Подключение отменено: ключ хоста не подтверждён.";
            Stage = OnboardingStage.OwnServerSsh;
        }
    }

    public void OnServerConnected(ConnectionProfile profile, AgentDiscoverySummary discovery)
    {
        ConnectedProfile = profile ?? throw new ArgumentNullException(nameof(profile));
        Discovery = discovery ?? throw new ArgumentNullException(nameof(discovery));
        PendingHostKey = null;
        LastError = null;
        Stage = OnboardingStage.AgentDiscovery;
    }

    /// <summary>
    /// Replaces only the summary; the stage, profile and error are left unchanged.
    /// </summary>
    public void UpdateDiscovery(AgentDiscoverySummary discovery)
    {
        Discovery = discovery ?? throw new ArgumentNullException(nameof(discovery));
    }

    public void ProceedToVoiceChoice()
    {
        if (ConnectedProfile is null)
            throw new InvalidOperationException("Сначала подключите сервер.");
        LastError = null;
        Stage = OnboardingStage.VoiceChoice;
    }

    public void CompleteVoiceChoice(ClientSettings settings, bool enableVoice)
    {
        if (settings is null) throw new ArgumentNullException(nameof(settings));
        VoiceEnabledChoice = enableVoice;
        // Only the two flags on the given settings object are set here; nothing is saved.
        settings.VoiceInputEnabled = enableVoice;
        settings.VoiceOnboardingCompleted = true;
        LastError = null;
        Stage = OnboardingStage.Completed;
    }

    public void Back()
    {
        LastError = null;
        // Back leads from the three path screens to the server choice, and from host-key
        // confirmation to the SSH form. From VoiceChoice it keeps the connected profile and
        // discovery. Other stages stay as they are, though LastError is still cleared.
        switch (Stage)
        {
            case OnboardingStage.ExistingServer:
            case OnboardingStage.OwnServerSsh:
            case OnboardingStage.RentManagedServer:
                PendingHostKey = null;
                Stage = OnboardingStage.ChooseServer;
                break;
            case OnboardingStage.HostKeyConfirmation:
                PendingHostKey = null;
                Stage = OnboardingStage.OwnServerSsh;
                break;
            case OnboardingStage.VoiceChoice:
                Stage = OnboardingStage.AgentDiscovery;
                break;
        }
    }
}
