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
    static readonly string Sha = new('a', 64);
    static string Feed(string version = "1.2.3", string url = Url, long size = 100, string sha = "") =>
        $$"""{"version":"{{version}}","url":"{{url}}","sha256":"{{(sha.Length > 0 ? sha : Sha)}}","size":{{size}}}""";

    sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> send) : HttpMessageHandler
    {
        public readonly List<Uri> Requests = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request.RequestUri!);
            return Task.FromResult(send(request));
        }
    }
    static HttpResponseMessage Ok(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

    [Fact]
    public void ParseAcceptsTrustedManifestWithBom()
    {
        var r = UpdateRelease.Parse("\uFEFF" + Feed());
        Assert.Equal(("1.2.3", Url, 100L), (r.Version, r.Url.ToString(), r.Size));
        Assert.True(r.IsNewerThan(new Version(1, 2, 2)));
        Assert.False(r.IsNewerThan(new Version(1, 2, 3)));
    }

    [Theory]
    [InlineData("1.2", Url, 100)]
    [InlineData("1.2.3", "http://updates.example/windows/a.zip", 100)]
    [InlineData("1.2.3", "https://updates.example/other/a.zip", 100)]
    [InlineData("1.2.3", Url, 0)]
    [InlineData("1.2.3", Url, 512L * 1024 * 1024 + 1)]
    public void ParseRejectsBadVersionUrlOrSize(string version, string url, long size) =>
        Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(Feed(version, url, size)));

    [Fact]
    public void ParseWrapsMissingFields() =>
        Assert.IsType<KeyNotFoundException>(Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse("""{"version":"1.2.3"}""")).InnerException);

    [Fact]
    public void ChannelAndTimingRules()
    {
        Assert.Equal("https://updates.example/windows/beta.json", UpdateRelease.FeedFor("BETA").ToString());
        Assert.Equal("https://updates.example/windows/stable.json", UpdateRelease.FeedFor("nightly").ToString());
        Assert.Equal("Стабильный", UpdateChannels.Label(null!));
        var t = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        Assert.True(UpdatePolicy.ShouldCheck(t.AddMinutes(30), t));
        Assert.False(UpdatePolicy.ShouldCheck(t.AddMinutes(29), t));
        Assert.True(UpdatePolicy.IdleForAutoInstall(t.AddMinutes(2), t));
        Assert.False(UpdatePolicy.IdleForAutoInstall(t.AddMinutes(1), t));
    }

    [Fact]
    public async Task CheckFetchesChannelFeedAndEnforcesStatusAndSize()
    {
        var handler = new Handler(_ => Ok(Encoding.UTF8.GetBytes(Feed())));
        using (var client = new UpdateClient(handler))
            Assert.Equal("1.2.3", (await client.CheckAsync("Beta")).Version);
        Assert.Equal("https://updates.example/windows/beta.json", handler.Requests.Single().ToString());
        using (var big = new UpdateClient(new Handler(_ => Ok(new byte[65_537]))))
            await Assert.ThrowsAsync<InvalidDataException>(() => big.CheckAsync());
        using (var missing = new UpdateClient(new Handler(_ => new HttpResponseMessage(HttpStatusCode.Found))))
            await Assert.ThrowsAsync<HttpRequestException>(() => missing.CheckAsync());
    }

    [Fact]
    public async Task DownloadWritesVerifiedFileAndDeletesBadOnes()
    {
        var body = Encoding.UTF8.GetBytes("payload");
        var sha = Convert.ToHexString(SHA256.HashData(body));
        var good = new UpdateRelease("1.2.3", new Uri(Url), sha, body.Length);
        using var client = new UpdateClient(new Handler(_ => Ok(body)));
        var file = Path.Combine(dir, "ok.zip");
        await client.DownloadAsync(good, file);
        Assert.Equal(body, File.ReadAllBytes(file));

        var wrongHash = Path.Combine(dir, "hash.zip");
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(good with { Sha256 = Sha }, wrongHash));
        Assert.False(File.Exists(wrongHash));
        var wrongSize = Path.Combine(dir, "size.zip");
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(good with { Size = body.Length + 1 }, wrongSize));
        Assert.False(File.Exists(wrongSize));
    }

    [Fact]
    public async Task DownloadRefusesUntrustedReleaseWithoutRequest()
    {
        var handler = new Handler(_ => throw new InvalidOperationException());
        using var client = new UpdateClient(handler);
        var evil = new UpdateRelease("1.2.3", new Uri("https://evil.example/windows/a.zip"), Sha, 5);
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(evil, Path.Combine(dir, "x")));
        Assert.Empty(handler.Requests);
    }

    string Zip(params (string Name, string Text)[] entries)
    {
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            var entry = zip.CreateEntry(name);
            if (text == "<link>") entry.ExternalAttributes = unchecked((int)0xA1FF0000);
            using var w = new StreamWriter(entry.Open());
            w.Write(text);
        }
        return path;
    }
    static (string, string)[] Package(string prefix = "pkg/", string version = "1.2.3") =>
    [
        (prefix + "TalveLia.exe", "exe"), (prefix + "manifest.json", $$"""{"version":"{{version}}"}"""),
        (prefix + "TerminalView/index.html", "<html/>"),
    ];

    [Fact]
    public async Task ExtractStripsSingleTopFolder()
    {
        var dest = Path.Combine(dir, "payload");
        await UpdatePackage.ExtractAsync(Zip(Package()), dest, "1.2.3");
        Assert.Equal("exe", File.ReadAllText(Path.Combine(dest, "TalveLia.exe")));
        Assert.True(File.Exists(Path.Combine(dest, "TerminalView", "index.html")));
        var flat = Path.Combine(dir, "flat");
        await UpdatePackage.ExtractAsync(Zip(Package("")), flat, "1.2.3");
        Assert.True(File.Exists(Path.Combine(flat, "manifest.json")));
    }

    [Theory]
    [InlineData("version")]
    [InlineData("dotdot")]
    [InlineData("device")]
    [InlineData("link")]
    [InlineData("incomplete")]
    [InlineData("nested")]
    [InlineData("outside")]
    [InlineData("twoRoots")]
    public async Task ExtractRejectsUnsafeOrIncompletePackages(string fault)
    {
        (string, string)[] entries = fault switch
        {
            "version" => Package(version: "1.2.4"),
            "dotdot" => [.. Package(), ("pkg/../evil.txt", "x")],
            "device" => [.. Package(), ("pkg/con.txt", "x")],
            "link" => [.. Package(), ("pkg/l", "<link>")],
            "incomplete" => Package().Take(2).ToArray(),
            "nested" => Package("a/b/"),
            "outside" => [.. Package(), ("readme.txt", "x")],
            _ => [.. Package(), ("other/TalveLia.exe", "x")],
        };
        var dest = Path.Combine(dir, "payload");
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdatePackage.ExtractAsync(Zip(entries), dest, "1.2.3"));
        Assert.False(Directory.Exists(dest));
    }

    [Fact]
    public async Task ExtractNeverOverwritesExistingDestination()
    {
        var dest = Directory.CreateDirectory(Path.Combine(dir, "payload")).FullName;
        File.WriteAllText(Path.Combine(dest, "keep"), "");
        await Assert.ThrowsAsync<IOException>(() => UpdatePackage.ExtractAsync(Zip(Package()), dest, "1.2.3"));
        Assert.True(File.Exists(Path.Combine(dest, "keep")));
    }

    [Fact]
    public void TargetProblemChecksPathShapeOverlapAndContents()
    {
        var stage = Path.Combine(dir, "stage");
        string? Problem(string p) => UpdateTarget.Problem(p, stage);
        Assert.Equal("Укажите папку.", Problem(" "));
        Assert.Equal("Укажите полный путь к папке.", Problem("rel/app"));
        Assert.Equal("Нельзя устанавливать в корень диска.", Problem(Path.GetPathRoot(dir)!));
        Assert.Equal("Папка пересекается со служебной папкой обновлений.", Problem(Path.Combine(stage, "app")));
        Assert.Equal("Папка пересекается со служебной папкой обновлений.", Problem(dir));
        var app = Path.Combine(dir, "app");
        Assert.Null(Problem(app));
        Assert.Equal("Родительская папка не существует.", Problem(Path.Combine(dir, "no", "app")));
        Directory.CreateDirectory(app);
        Assert.Null(Problem(app + Path.DirectorySeparatorChar));
        File.WriteAllText(Path.Combine(app, "other.txt"), "");
        Assert.StartsWith("В папке есть другие файлы", Problem(app));
        File.WriteAllText(Path.Combine(app, UpdateTarget.Executable), "");
        Assert.Null(Problem(app));
        Assert.Equal(app, UpdateTarget.Remembered(app + Path.DirectorySeparatorChar, stage));
        Assert.Equal("Это файл, а не папка.", Problem(Path.Combine(app, "other.txt")));
        Assert.Null(UpdateTarget.Remembered(null, stage));
    }

    [Fact]
    public void TargetProblemRejectsLinksInsideOrAtTheFolder()
    {
        var stage = Path.Combine(dir, "stage");
        var app = Directory.CreateDirectory(Path.Combine(dir, "app", "sub")).Parent!.FullName;
        Directory.CreateSymbolicLink(Path.Combine(app, "sub", "ln"), dir);
        Assert.Equal("В папке установки есть ссылки; выберите другую папку.", UpdateTarget.Problem(app, stage));
        Assert.Equal("Папка установки не может быть ссылкой.", UpdateTarget.Problem(app, stage, p => p == app));
    }

    [Fact]
    public void LinkAndOneDriveDetection()
    {
        Assert.True(UpdateTarget.IsRealLink(0, "junction", null, null));
        Assert.True(UpdateTarget.IsRealLink(0, null, " /x ", null));
        Assert.True(UpdateTarget.IsRealLink(FileAttributes.ReparsePoint, null, null, " 0xa000000c "));
        Assert.False(UpdateTarget.IsRealLink(FileAttributes.ReparsePoint, null, null, "IO_REPARSE_TAG_DEDUP"));
        Assert.False(UpdateTarget.IsRealLink(0, null, null, "IO_REPARSE_TAG_SYMLINK"));
        Assert.True(UpdateTarget.IsOneDrivePath(@"C:\Users\me\OneDrive\app", null, null, null));
        Assert.True(UpdateTarget.IsOneDrivePath("d:/sync/app", null, @"D:\Sync\", null));
        Assert.False(UpdateTarget.IsOneDrivePath(@"D:\SyncOther\app", @"D:\Sync", " ", null));
    }
}
