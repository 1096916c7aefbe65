using System.Net.Http;
using System.Text.Json;

namespace TalveLia.Core.OwnServer;

/// <summary>SSH login + credentials for the installer SSH of your own server.</summary>
public sealed class OwnServerRequest : IDisposable
{
    public OwnServerRequest(string host, int port, string username, SshAuth auth,
        string company, OwnServerHttpsMode https, string domain, string leEmail)
    {
        Host = host; Port = port; Username = username; Auth = auth;
        Company = company; Https = https; Domain = domain; LeEmail = leEmail;
    }

    public string Host { get; }
    public int Port { get; }
    public string Username { get; }
    public SshAuth Auth { get; }
    public string Company { get; }
    public OwnServerHttpsMode Https { get; }
    public string Domain { get; }
    public string LeEmail { get; }

    /// <summary>
    /// Disposing the request also disposes Auth, so the request owns the credentials and Auth must
    /// not be used after this.
    /// </summary>
    public void Dispose() => Auth.Dispose();

    /// <summary>
    /// Credentials are left out so the request can be logged or shown without exposing them.
    /// </summary>
    public override string ToString() => $"OwnServerRequest({Username}@{Host}:{Port}, auth=<hidden>)";
}

/// <summary>
/// Events of installing the server. The UI renders the stepper on Preparing/Step,
/// and Log lines go under it in small text.
/// </summary>
public abstract record InstallEvent
{
    /// <summary>Preparing the install - before the step list is known.</summary>
    public sealed record Preparing(string Id, string Text) : InstallEvent;

    public sealed record HostKey(string Host, int Port, string Fingerprint, string KeyType, string? PreviousFingerprint = null) : InstallEvent
    {
        /// <summary>
        /// True only when an earlier fingerprint was pinned for this host; a first-seen key has
        /// PreviousFingerprint null and is not reported as changed.
        /// </summary>
        public bool Changed => PreviousFingerprint is not null;
    }

    /// <summary>Step N of Total, with its Id and text for the UI.</summary>
    public sealed record Step(int N, int Total, string Id, string Text) : InstallEvent;

    /// <summary>Line of remote output.</summary>
    public sealed record Log(string Line) : InstallEvent;

    public sealed record Failed(string Id, string Text) : InstallEvent;

    public sealed record Succeeded(string Url, string Version) : InstallEvent;
}

/// <summary>
/// A fatal problem with the installation itself. <see cref="Id"/> identifies the failure.
/// </summary>
public sealed class OwnServerException(string id, string message) : InvalidOperationException(message)
{
    public string Id { get; } = id;
}

/// <summary>Public check of the installed server.</summary>
public sealed record OwnServerVerification(bool Ok, string? Version, string? Error);

/// <summary>
/// Server URL + login token saved after a successful installation. The UI offers
/// to create a profile from them (OwnServerProfiles.SaveAsCurrent).
/// </summary>
public sealed class OwnServerConnection
{
    public OwnServerConnection(string name, string server, string token)
    {
        Name = name; Server = server; Token = token;
    }

    public string Name { get; }
    public string Server { get; }
    public string Token { get; }

    /// <summary>
    /// The token is left out so the connection can be logged or shown without exposing the login
    /// token.
    /// </summary>
    public override string ToString() => $"OwnServerConnection({Name}, {Server}, token=<hidden>)";
}
