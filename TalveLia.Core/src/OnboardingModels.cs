/*
 * Holds the records passed through onboarding: one status row per agent, and the result of
 * checking an existing server with its optional discovery summary. OnboardingSshDraft gathers SSH
 * connection input, keeping the password, key and passphrase in mutable arrays. ToOwnServerRequest
 * turns the draft into an OwnServerRequest using copies of those arrays. Dispose then zeroes the
 * draft's own arrays.
 */
namespace TalveLia.Core;

public sealed record OnboardingAgentStatus(
    string Id,
    string Name,
    bool Installed,
    string AuthState,  // ok | missing | unknown
    string StatusText,
    bool CanInstall,
    bool CanLogin,
    string? BlockedReason = null,
    bool AuthVerified = false,
    string? Note = null,
    string? AccountHelpUrl = null,
    string? AccountHelpLabel = null);

public sealed record ExistingServerCheckResult(
    bool Ok,
    string Message,
    AgentDiscoverySummary? Discovery = null,
    string? NormalizedServer = null);

public sealed class OnboardingSshDraft : IDisposable
{
    public string Host { get; init; } = "";
    public int Port { get; init; } = 22;
    public string Username { get; init; } = "root";

    public bool UsePrivateKey { get; init; }

    public char[]? Password { get; init; }

    public byte[]? PrivateKeyBytes { get; init; }

    public char[]? Passphrase { get; init; }

    public TalveLia.Core.OwnServer.OwnServerHttpsMode HttpsMode { get; init; }

    public string? Domain { get; init; }

    public string? LeEmail { get; init; }

    public string Company { get; init; } = "Мой сервер";

    /// <summary>
    /// Always false, so no caller can ask for the password to be kept.
    /// </summary>
    public bool SavePassword => false;

    public TalveLia.Core.OwnServer.OwnServerRequest ToOwnServerRequest()
    {
        // ToArray hands the request its own copies, so clearing the draft later does not wipe the
        // request's secrets. A missing key or password becomes an empty array, while a missing
        // passphrase stays null.
        TalveLia.Core.OwnServer.SshAuth auth = UsePrivateKey
            ? new TalveLia.Core.OwnServer.SshAuth.Key(
                (PrivateKeyBytes ?? Array.Empty<byte>()).ToArray(),
                Passphrase?.ToArray())
            : new TalveLia.Core.OwnServer.SshAuth.Password((Password ?? Array.Empty<char>()).ToArray());

        // Host and username are trimmed. A blank company falls back to the default name, the
        // domain is passed only in Domain mode, and a blank email becomes null.
        return new TalveLia.Core.OwnServer.OwnServerRequest(
            host: Host.Trim(),
            port: Port,
            username: Username.Trim(),
            auth: auth,
            company: string.IsNullOrWhiteSpace(Company) ? "Мой сервер" : Company.Trim(),
            https: HttpsMode,
            domain: HttpsMode == TalveLia.Core.OwnServer.OwnServerHttpsMode.Domain ? Domain?.Trim() : null,
            leEmail: string.IsNullOrWhiteSpace(LeEmail) ? null : LeEmail.Trim());
    }

    /// <summary>
    /// Zeroes the arrays in place. Call ToOwnServerRequest before this, because afterwards it would
    /// copy zeroed secrets.
    /// </summary>
    public void Dispose()
    {
        if (Password is not null) Array.Clear(Password);
        if (PrivateKeyBytes is not null) Array.Clear(PrivateKeyBytes);
        if (Passphrase is not null) Array.Clear(Passphrase);
    }

    public override string ToString()
    {
        // Shows only the user, host, port and auth mode, never the secret values.
        return $"OnboardingSshDraft({Username}@{Host}:{Port}, mode={(UsePrivateKey ? "key" : "password")}, secret=<hidden>)";
    }
}
