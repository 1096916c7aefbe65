/*
 * Declares the installer contract for a user-owned server and the internal SSH pieces behind it: a
 * transport that connects with an optional pinned fingerprint, a disposable shell that runs
 * commands, and a store of remembered host keys.
 */
namespace TalveLia.Core.OwnServer;

public interface IOwnServerInstaller
{
    /// <summary>
    /// Events stream as produced; confirmHostKey decides whether a presented host key is accepted.
    /// </summary>
    IAsyncEnumerable<InstallEvent> InstallAsync(
        OwnServerRequest request,
        Func<InstallEvent.HostKey, CancellationToken, Task<bool>> confirmHostKey,
        CancellationToken ct);
    Task<OwnServerVerification> VerifyAsync(CancellationToken ct);
    OwnServerConnection TakeConnection();
    void Discard();
}

internal interface IRemoteShell : IDisposable
{
    Task<int> ExecAsync(string command, byte[]? stdin, Action<StreamKind, string> sink, CancellationToken ct);
}

internal interface IRemoteTransport
{
    Task<ConnectOutcome> ConnectAsync(string host, int port, string username, SshSecrets secrets, string? pinnedFingerprint, CancellationToken ct);
}

internal interface ITrustedHostKeys
{
    Task<string?> GetAsync(string host, int port);
    Task RememberAsync(string host, int port, string fingerprint);
}
