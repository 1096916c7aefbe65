/*
 * Drives OnboardingStateMachine through its stages using one fixed host key. It covers a full
 * own-server path to a finished voice choice and the reject and back paths that return to the SSH
 * form and the server choice. It also checks that calls made out of order throw and leave the
 * stage as it was.
 */
using TalveLia.Core;
using TalveLia.Core.OwnServer;
using Xunit;

namespace TalveLia.Core.Tests;

public class OnboardingTests
{
    /// <summary>
    /// The fingerprint is non-blank, so PresentHostKey accepts this key; the last test copies it
    /// with a blank fingerprint through `with`.
    /// </summary>
    static readonly InstallEvent.HostKey Key = new("203.0.113.5", 22, "SHA256:abc", "ed25519");

    [Fact]
    public void OwnServerPathRunsThroughHostKeyToCompletedVoiceChoice()
    {
        // The constructor flag picks the start: true begins at AlreadyConfiguredProfiles, false at
        // ChooseServer.
        Assert.Equal(OnboardingStage.AlreadyConfiguredProfiles, new OnboardingStateMachine(true).Stage);
        var m = new OnboardingStateMachine(false);
        Assert.Equal(OnboardingStage.ChooseServer, m.Stage);
        m.ChooseOwnServerSsh();
        m.PresentHostKey(Key);
        Assert.Equal((OnboardingStage.HostKeyConfirmation, Key), (m.Stage, m.PendingHostKey));
        m.ResolveHostKey(true);
        // Accepting the key moves to InstallingServer and clears PendingHostKey; the tuple checks
        // both in one assertion.
        Assert.Equal((OnboardingStage.InstallingServer, null), (m.Stage, m.PendingHostKey));
        m.OnServerConnected(new ConnectionProfile("p", "Мой", "https://s/", "t"), new AgentDiscoverySummary([]));
        Assert.Equal(OnboardingStage.AgentDiscovery, m.Stage);
        m.ProceedToVoiceChoice();
        // Back from the voice choice returns to AgentDiscovery, so ProceedToVoiceChoice has to be
        // called again before completing.
        m.Back();
        Assert.Equal(OnboardingStage.AgentDiscovery, m.Stage);
        m.ProceedToVoiceChoice();
        var settings = new ClientSettings();
        // CompleteVoiceChoice writes into the passed settings: declining leaves voice input off
        // but still marks voice onboarding as completed.
        m.CompleteVoiceChoice(settings, false);
        Assert.Equal((OnboardingStage.Completed, false, false, true), (m.Stage, m.VoiceEnabledChoice, settings.VoiceInputEnabled, settings.VoiceOnboardingCompleted));
    }

    [Fact]
    public void RejectedOrAbandonedHostKeyReturnsToSshForm()
    {
        var m = new OnboardingStateMachine(false);
        m.ChooseOwnServerSsh();
        m.PresentHostKey(Key);
        m.ResolveHostKey(false);
        Assert.Equal((OnboardingStage.OwnServerSsh, null), (m.Stage, m.PendingHostKey));
        // Rejecting the key also leaves an error for the SSH form to show.
        Assert.NotNull(m.LastError);
        m.PresentHostKey(Key);
        // Back from a second pending confirmation abandons it, clearing the pending key and the
        // earlier error together.
        m.Back();
        Assert.Equal((OnboardingStage.OwnServerSsh, null, null), (m.Stage, m.PendingHostKey, m.LastError));
        m.Back();
        Assert.Equal(OnboardingStage.ChooseServer, m.Stage);
        m.ChooseExistingServer();
        m.Back();
        Assert.Equal(OnboardingStage.ChooseServer, m.Stage);
    }

    [Fact]
    public void StepsCannotBeSkipped()
    {
        var m = new OnboardingStateMachine(false);
        // The blank fingerprint gives ArgumentException even though the stage is still
        // ChooseServer, so argument checks run before the stage check.
        Assert.Throws<ArgumentException>(() => m.PresentHostKey(Key with { Fingerprint = " " }));
        Assert.Throws<InvalidOperationException>(() => m.ResolveHostKey(true));
        Assert.Throws<InvalidOperationException>(() => m.ProceedToVoiceChoice());
        // None of the refused calls moved the machine off ChooseServer.
        Assert.Equal(OnboardingStage.ChooseServer, m.Stage);
    }
}
