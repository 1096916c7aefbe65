using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using TalveLiaServer;
using Xunit;

namespace TalveLia.Core.Tests;

/// <summary>
/// Starts the stand-in server (stubs/TalveLiaServer) in-process on a free loopback port with the
/// machine's certificate that stubs/TalveLiaServer/make-cert.sh makes and trusts in /usr/local/share/talvelia-stub;
/// .ci/run calls that script. TALVELIA_STUB_CERT_DIR overrides where the certificate is looked for, as in the script.
/// </summary>
public sealed class StubServerFixture : IAsyncLifetime
{
    public const string Token = "stub-test-token";
    private readonly string uploads = Directory.CreateTempSubdirectory("talvelia-stub-uploads-").FullName;
    private WebApplication? app;
    public ServerProfile Profile { get; private set; } = null!;

    public ApiClient Client(string token = Token) => new(Profile, token);

    public async Task InitializeAsync()
    {
        var dir = Environment.GetEnvironmentVariable("TALVELIA_STUB_CERT_DIR") ?? "/usr/local/share/talvelia-stub";
        var cert = Path.Combine(dir, "localhost.crt");
        if (!File.Exists(cert)) throw new InvalidOperationException($"No certificate at {cert}: run `bash stubs/TalveLiaServer/make-cert.sh` as root first.");
        // Kestrel cannot pick a dynamic port for "localhost", so a free one is taken from the OS.
        using var probe = new TcpListener(Dns.GetHostAddresses("localhost")[0], 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        app = StubServer.Build(["--urls", $"https://localhost:{port}", "--token", Token, "--cert", cert, "--key", Path.Combine(dir, "localhost.key"),
            "--cwd", Path.GetTempPath(), "--uploads", uploads, "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        Profile = ServerProfile.Parse($"https://localhost:{port}/");
    }

    public async Task DisposeAsync()
    {
        if (app is not null) await app.DisposeAsync();
        Directory.Delete(uploads, true);
    }
}
