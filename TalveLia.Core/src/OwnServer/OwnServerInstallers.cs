using System.Net.Http;

namespace TalveLia.Core.OwnServer;

/// <summary>
/// Assembles the own-server installer: the manifest fetch, SSH and the host-key pinning.
/// The single place those implementations are picked.
/// </summary>
public static class OwnServerInstallers
{
    /// <returns>Installer keeping its host-key pins in <paramref name="dataDirectory"/>.</returns>
    public static IOwnServerInstaller Create(string dataDirectory)
    {
        // Rejects a null, empty or whitespace directory before it is combined into the pin file
        // path.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);

        return new SshOwnServerInstaller(
            new ServerManifestClient(SharedHttp.Value, "https://downloads.example/server/latest.json"),
            new SshNetTransport(),
            new FileTrustedHostKeys(Path.Combine(dataDirectory, "known-hosts.json")),
            SharedHttp.Value);
    }

    /// <summary>
    /// One client for the whole process, made on first use and shared by the manifest fetch and the
    /// installer. Redirects are not followed. Connect gets 20 seconds and a whole request 60.
    /// </summary>
    private static readonly Lazy<HttpClient> SharedHttp = new(() => new HttpClient(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(20),
    })
    {
        Timeout = TimeSpan.FromSeconds(60),
    });
}
