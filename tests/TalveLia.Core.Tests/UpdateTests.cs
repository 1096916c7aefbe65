/*
 * Covers the update path end to end: parsing a release manifest, fetching a channel feed,
 * downloading and hash-checking the package, extracting it, and validating an install folder. HTTP
 * goes through a fake Handler that records every requested URI, so tests can check which feed was
 * requested and how many requests a sequence of calls made. The file-based tests work in a
 * per-instance temporary folder, which Dispose deletes.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using TalveLia.Core;
using Xunit;

namespace TalveLia.Core.Tests;

public sealed class UpdateTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("talvelia-upd-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    const string Url = "https://updates.example/windows/TalveLia-1.2.3.zip";
    /// <summary>
    /// Sixty-four hex characters give a well-formed SHA-256 string that matches no payload used
    /// here, so it serves as a mismatching hash.
    /// </summary>
    static readonly string Sha = new('a', 64);
    /// <summary>
    /// The $$ raw string lets single braces stay literal JSON while {{...}} interpolates.
    /// </summary>
    static string Feed(string version = "1.2.3", string url = Url, long size = 100) =>
        $$"""{"version":"{{version}}","url":"{{url}}","sha256":"{{Sha}}","size":{{size}}}""";

    /// <summary>
    /// send is called once per request, so each call returns a new response object.
    /// </summary>
    sealed class Handler(Func<HttpResponseMessage> send) : HttpMessageHandler
    {
        public readonly List<Uri> Requests = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request.RequestUri!);
            return Task.FromResult(send());
        }
    }
    static Handler Body(byte[] body) => new(() => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });

    [Fact]
    public void ParseAcceptsTrustedManifestAndComparesVersions()
    {
        // A leading byte-order mark is accepted before the JSON.
        var r = UpdateRelease.Parse("\uFEFF" + Feed());
        Assert.Equal(("1.2.3", Url, 100L), (r.Version, r.Url.ToString(), r.Size));
        Assert.True(r.IsNewerThan(new Version(1, 2, 2)));
        Assert.False(r.IsNewerThan(new Version(1, 2, 3)));
        // Channel names match case-insensitively ("BETA" gives beta.json), and an unknown channel
        // falls back to stable.json.
        Assert.Equal("https://updates.example/windows/beta.json", UpdateRelease.FeedFor("BETA").ToString());
        Assert.Equal("https://updates.example/windows/stable.json", UpdateRelease.FeedFor("nightly").ToString());
        var t = DateTime.UtcNow;
        // Thirty minutes between the two times makes a check due; twenty-nine does not.
        Assert.Equal((true, false), (UpdatePolicy.ShouldCheck(t.AddMinutes(30), t), UpdatePolicy.ShouldCheck(t.AddMinutes(29), t)));
    }

    /// <summary>
    /// Rejected cases: a two-part version, an http URL, a path outside /windows/, zero size, one
    /// byte over 512 MiB, and JSON with only a version field.
    /// </summary>
    [Theory]
    [InlineData("1.2", Url, 100)]
    [InlineData("1.2.3", "http://updates.example/windows/a.zip", 100)]
    [InlineData("1.2.3", "https://updates.example/other/a.zip", 100)]
    [InlineData("1.2.3", Url, 0)]
    [InlineData("1.2.3", Url, 512L * 1024 * 1024 + 1)]
    [InlineData(null, null, 0)]
    public void ParseRejectsBadVersionUrlSizeOrShape(string? version, string? url, long size) =>
        Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(version is null ? """{"version":"1.2.3"}""" : Feed(version, url!, size)));

    [Fact]
    public async Task CheckFetchesChannelFeedAndEnforcesStatusAndSize()
    {
        var handler = Body(Encoding.UTF8.GetBytes(Feed()));
        using (var client = new UpdateClient(handler))
            Assert.Equal("1.2.3", (await client.CheckAsync("Beta")).Version);
        Assert.Equal("https://updates.example/windows/beta.json", handler.Requests.Single().ToString());
        // A body of 65,537 bytes, one byte over 64 KiB, must be refused as invalid data.
        using (var big = new UpdateClient(Body(new byte[65_537])))
            await Assert.ThrowsAsync<InvalidDataException>(() => big.CheckAsync());
        // A 302 with no body is not followed; the client throws HttpRequestException instead.
        using (var moved = new UpdateClient(new Handler(() => new(HttpStatusCode.Found))))
            await Assert.ThrowsAsync<HttpRequestException>(() => moved.CheckAsync());
    }

    [Fact]
    public async Task DownloadKeepsOnlyVerifiedFilesFromTrustedUrls()
    {
        var body = Encoding.UTF8.GetBytes("payload");
        // Convert.ToHexString yields uppercase hex, so a correct hash is accepted in that form.
        var good = new UpdateRelease("1.2.3", new Uri(Url), Convert.ToHexString(SHA256.HashData(body)), body.Length);
        var handler = Body(body);
        using var client = new UpdateClient(handler);
        string F(string name) => Path.Combine(dir, name);
        await client.DownloadAsync(good, F("ok"));
        Assert.Equal(body, File.ReadAllBytes(F("ok")));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(good with { Sha256 = Sha }, F("hash")));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(good with { Size = body.Length + 1 }, F("size")));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(good with { Url = new("https://evil.example/windows/a") }, F("evil")));
        // A file already at the target is neither overwritten nor deleted.
        await Assert.ThrowsAsync<IOException>(() => client.DownloadAsync(good, F("ok")));
        Assert.Equal(body, File.ReadAllBytes(F("ok")));
        // None of the failed downloads leaves a file behind; only the first successful one
        // remains.
        Assert.Equal(["ok"], Directory.GetFiles(dir).Select(Path.GetFileName));
        // Five downloads were attempted but only four requests reached the handler, so one
        // rejected call fails before any request is sent.
        Assert.Equal(4, handler.Requests.Count);
    }

    string Zip(params (string Name, string Text)[] entries)
    {
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            var entry = zip.CreateEntry(name);
            // Entries whose text is "link" get these external attributes, and the link case
            // expects extraction to reject such an entry.
            if (text == "link") entry.ExternalAttributes = unchecked((int)0xA1FF0000);
            using var w = new StreamWriter(entry.Open());
            w.Write(text);
        }
        return path;
    }
    /// <summary>
    /// A complete package is an executable, a manifest carrying the version, and
    /// TerminalView/index.html, all under one prefix.
    /// </summary>
    static (string, string)[] Package(string prefix = "pkg/", string version = "1.2.3") =>
        [(prefix + "TalveLia.exe", "exe"), (prefix + "manifest.json", $$"""{"version":"{{version}}"}"""), (prefix + "TerminalView/index.html", "")];

    [Fact]
    public async Task ExtractStripsSingleTopFolderAndNeverReusesDestination()
    {
        var dest = Path.Combine(dir, "payload");
        // The single top folder pkg/ is stripped, so files land directly under dest.
        await UpdatePackage.ExtractAsync(Zip(Package()), dest, "1.2.3");
        Assert.Equal("exe", File.ReadAllText(Path.Combine(dest, "TalveLia.exe")));
        Assert.True(File.Exists(Path.Combine(dest, "TerminalView", "index.html")));
        // Extraction into an existing destination throws IOException and leaves the earlier files
        // in place.
        await Assert.ThrowsAsync<IOException>(() => UpdatePackage.ExtractAsync(Zip(Package("")), dest, "1.2.3"));
        Assert.True(File.Exists(Path.Combine(dest, "TalveLia.exe")));
    }

    /// <summary>
    /// Faults: manifest version differs from the expected one, a parent-directory segment, a
    /// reserved device name, a link entry, a missing third entry, a two-level top prefix, and a
    /// second top folder.
    /// </summary>
    [Theory]
    [InlineData("version")]
    [InlineData("pkg/../evil")]
    [InlineData("pkg/con.txt")]
    [InlineData("link")]
    [InlineData("incomplete")]
    [InlineData("a/b/")]
    [InlineData("other/TalveLia.exe")]
    public async Task ExtractRejectsUnsafeOrIncompletePackages(string fault)
    {
        (string, string)[] entries = fault switch
        {
            "version" => Package(version: "1.2.4"),
            "link" => [.. Package(), ("pkg/l", "link")],
            "incomplete" => Package()[..2],
            "a/b/" => Package(fault),
            _ => [.. Package(), (fault, "x")],
        };
        var dest = Path.Combine(dir, "payload");
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdatePackage.ExtractAsync(Zip(entries), dest, "1.2.3"));
        // A rejected package must not leave a destination folder behind.
        Assert.False(Directory.Exists(dest));
    }

    [Fact]
    public void TargetProblemChecksPathShapeOverlapAndContents()
    {
        var stage = Path.Combine(dir, "stage");
        var app = Path.Combine(dir, "app");
        // Problem returns null for an acceptable folder and otherwise a user-facing message.
        string? Problem(string p) => UpdateTarget.Problem(p, stage);
        Assert.Equal("Укажите папку.", Problem(" "));
        Assert.Equal("Укажите полный путь к папке.", Problem("rel/app"));
        Assert.Equal("Нельзя устанавливать в корень диска.", Problem(Path.GetPathRoot(dir)!));
        // A folder inside the staging folder, or one containing it (dir holds stage), counts as
        // overlapping.
        Assert.StartsWith("Папка пересекается", Problem(Path.Combine(stage, "app")));
        Assert.StartsWith("Папка пересекается", Problem(dir));
        Assert.Null(Problem(app));
        // Only the immediate parent may be missing; here neither app nor app/x exists.
        Assert.Equal("Родительская папка не существует.", Problem(Path.Combine(app, "x", "y")));
        Directory.CreateDirectory(app);
        // An existing empty folder is accepted, trailing separator included.
        Assert.Null(Problem(app + "/"));
        File.WriteAllText(Path.Combine(app, "other.txt"), "");
        Assert.StartsWith("В папке есть другие файлы", Problem(app));
        Assert.Equal("Это файл, а не папка.", Problem(Path.Combine(app, "other.txt")));
        File.WriteAllText(Path.Combine(app, UpdateTarget.Executable), "");
        // Once the executable is present, Remembered returns the path without its trailing
        // separator.
        Assert.Equal(app, UpdateTarget.Remembered(app + "/", stage));
        Assert.Null(UpdateTarget.Remembered(null, stage));
        // A symbolic link nested one level down is still found.
        Directory.CreateSymbolicLink(Path.Combine(Directory.CreateDirectory(Path.Combine(app, "sub")).FullName, "ln"), dir);
        Assert.StartsWith("В папке установки есть ссылки", Problem(app));
        // The third argument decides which paths count as links; here it marks app itself.
        Assert.Equal("Папка установки не может быть ссылкой.", UpdateTarget.Problem(app, stage, p => p == app));
    }
}
