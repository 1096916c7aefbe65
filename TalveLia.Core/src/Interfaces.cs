/*
 * Declares the contracts the core relies on for renting a managed server, running onboarding,
 * reading window animation settings and reading or changing voice provider configuration. The
 * onboarding adapter ties several of them together: it exposes the rental adapter, checks an
 * existing server with a URL and API token, creates an SSH installer for a data directory and
 * discovers agents through an ApiClient. Callers work only through these members.
 */
using TalveLia.Core.OwnServer;

namespace TalveLia.Core;

/// <summary>
/// Every call after quoting and creating names its server by an instance id string; upgrading to
/// permanent and requesting deletion also take an explicitConfirmation flag.
/// </summary>
public interface IManagedServerRentalAdapter
{
    bool IsConfigured { get; }
    string AdapterStatus { get; }
    Task<ManagedServerQuote> GetQuoteAsync(CancellationToken ct = default);
    Task<ManagedServerInstance> CreateAsync(ManagedRentalConfirmation confirmation, CancellationToken ct = default);
    Task<ManagedServerInstance> GetStatusAsync(string instanceId, CancellationToken ct = default);
    Task<RentalClaimedToken> ClaimOwnerTokenAsync(string instanceId, CancellationToken ct = default);
    Task<ManagedServerInstance> UpgradeToPermanentAsync(string instanceId, bool explicitConfirmation, CancellationToken ct = default);
    Task<ManagedServerInstance> RequestDeleteAsync(string instanceId, bool explicitConfirmation, CancellationToken ct = default);
}

public interface IOnboardingFlowAdapter
{
    bool SupportsSshInstaller { get; }
    string SshAdapterStatus { get; }
    string ConnectionGuideUrl { get; }
    IManagedServerRentalAdapter RentalAdapter { get; }
    Task<ExistingServerCheckResult> VerifyExistingServerAsync(string serverUrl, string apiToken, CancellationToken ct = default);
    /// <summary>
    /// Returns the installer synchronously; installing, verifying and taking the connection then go
    /// through the IOwnServerInstaller members.
    /// </summary>
    IOwnServerInstaller CreateSshInstaller(string dataDirectory);
    Task<AgentDiscoverySummary> DiscoverAgentsAsync(ApiClient client, CancellationToken ct = default);
}

/// <summary>
/// Gives two flags, a remote session and client-area animation, for callers deciding whether to
/// animate.
/// </summary>
public interface IWindowsAnimationProvider
{
    bool IsRemoteSession { get; }
    bool ClientAreaAnimation { get; }
}

public interface IVoiceConfigClient
{
    /// <summary>Reads effective voice provider capabilities without exposing saved secrets.</summary>
    Task<VoiceConfigSnapshot> GetVoiceConfigAsync(CancellationToken ct = default);

    /// <summary>Saves the desktop draft and returns its immediate effective capability snapshot.</summary>
    Task<VoiceConfigSnapshot> SaveVoiceConfigAsync(
        VoiceProviderDraft draft,
        bool check = true,
        VoiceConfigSnapshot? currentState = null,
        CancellationToken ct = default);

    /// <summary>Checks the desktop draft without writing or changing the configuration.</summary>
    Task<VoiceConnectionCheckResult> TestVoiceConfigAsync(
        VoiceProviderDraft draft,
        VoiceConfigSnapshot? currentState = null,
        CancellationToken ct = default);

    /// <summary>Deletes current voice provider secrets and returns the remaining capability state.</summary>
    Task<VoiceConfigSnapshot> DeleteVoiceConfigAsync(CancellationToken ct = default);
}
