/*
 * Runs ApiClient and the Core workflows built on it end to end against the in-process HTTPS server
 * from StubServerFixture. The flows cover the terminal bridge, chunked uploads and recovery, path
 * insertion and paste, onboarding token checks, agent operations and voice config. They also cover
 * paged results, Git snapshots, error mapping, session actions, handoff, Go routes and server
 * load. The fixture is created once for the class, while each test gets its own client and
 * temporary folder, both removed in Dispose. Most tests start by launching a codex session in a
 * new project rooted at that folder.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TalveLia.Core.Tests;

/// <summary>The API-backed Core flows, run against the stand-in server over HTTPS.</summary>
public sealed class ServerFlowTests(StubServerFixture server) : IClassFixture<StubServerFixture>, IDisposable
{
    /// <summary>
    /// Short alias passed to every API call.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own client carrying the
    /// fixture's token.
    /// </summary>
    private readonly ApiClient api = server.Client();
    /// <summary>
    /// The per-test folder is the project root, so sessions, result files and Git repositories from
    /// different tests do not mix.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("talvelia-flow-").FullName;

    public void Dispose()
    {
        api.Dispose();
        // A recursive delete also removes the .git folder and result files the test created.
        Directory.Delete(dir, true);
    }

    /// <summary>A codex session launched in a project whose folder is the test's folder.</summary>
    private async Task<SessionInfo> LaunchAsync()
    {
        // A null id saves a new project whose folder is dir. The launch result is then matched
        // against the session list by id, and Single fails unless exactly one session matches.
        var project = await api.SaveProjectAsync(null, new ProjectDraft("Проект", dir, [], "", null, false, null, null, false), None);
        var launch = await api.LaunchProjectAsync(project.Id, "codex", "начни", None);
        return (await api.SessionsAsync(None)).Single(s => s.SessionId == launch.SessionId);
    }

    /// <summary>
    /// Reads the "tail" string array from the session details JSON.
    /// </summary>
    private async Task<string[]> TailAsync(SessionInfo session) =>
        (await api.SessionDetailsAsync(session, None)).GetProperty("tail").EnumerateArray().Select(line => line.GetString()!).ToArray();

    /// <summary>
    /// 64 random bytes whose first 24 are overwritten with a fixed header, so every call keeps the
    /// same leading bytes but has a different hash.
    /// </summary>
    private static byte[] Png()
    {
        var png = RandomNumberGenerator.GetBytes(64);
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 1, 0, 0, 0, 1 }.CopyTo(png, 0);
        return png;
    }

    /// <summary>
    /// Polls every 20 ms up to 500 times, about 10 seconds, then asserts so a timeout fails the
    /// test.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    /// <summary>
    /// Each argument is added separately, so no shell quoting is involved; a non-zero exit code
    /// fails the test.
    /// </summary>
    private void Git(params string[] args)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = dir };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var git = Process.Start(start)!;
        git.WaitForExit();
        Assert.Equal(0, git.ExitCode);
    }

    [Fact]
    public async Task TerminalEchoesInputKeepsRunningAfterResizeAndReportsExit()
    {
        var session = await LaunchAsync();
        var output = new StringBuilder();
        var exited = new TaskCompletionSource<string>();
        await using var bridge = new TerminalBridge(api);
        // The bridge attaches to a context opened on a fresh tracker for this session.
        await bridge.ConnectAsync(new SessionTracker().Open(session.Cli, session.SessionId), 120, 30, None);
        // The output callback and Screen share the builder under a lock because output arrives
        // while the test reads it. The exit callback completes `exited` with the server's message.
        var run = bridge.RunAsync((bytes, _) => { lock (output) output.Append(Encoding.UTF8.GetString(bytes)); return Task.CompletedTask; }, m => exited.TrySetResult(m));
        string Screen() { lock (output) return output.ToString(); }

        // QueueInput returns true once the bytes are accepted, and the typed text must then appear
        // in the output.
        Assert.True(bridge.QueueInput("ls привет"u8.ToArray()));
        await Until(() => Screen().Contains("ls привет"));
        // Input echoed after the resize shows the connection survived it.
        Assert.True(bridge.QueueResize(10, 200));
        Assert.True(bridge.QueueInput("после"u8.ToArray()));
        await Until(() => Screen().Contains("после"));
        // Killing the session through the API must end the bridge with the exit message, finish
        // RunAsync and leave IsOpen false.
        await api.SessionActionAsync(session, "kill", null, None);
        Assert.Equal("Сервер завершил терминальное подключение.", await exited.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(bridge.IsOpen);
    }

    [Fact]
    public async Task RecoveryAfterALostCompleteAnswerGivesTheSamePath()
    {
        var png = Png();
        // The chunks went through and complete's answer was lost: recovery repeats only complete.
        var sha = Convert.ToHexStringLower(SHA256.HashData(png));
        var created = await api.CreateUploadAsync("lost.png", "image/png", png.Length, None);
        await api.UploadChunkAsync(created.UploadId, 0, png, None);
        var lost = await api.CompleteAsync(created.UploadId, sha, None);
        // Given the upload id, hash and length, recovery must return the same path the lost
        // complete produced.
        Assert.Equal(lost.Path, await new ImageUpload(api).RecoverAsync(new CompletionRecovery(created.UploadId, sha.ToUpperInvariant(), png.Length), None));
    }

    [Fact]
    public async Task AttachmentsUploadAndTheirPathsAreTypedWithoutEnter()
    {
        var session = await LaunchAsync();
        // One large random file and one small text file, with names holding a space and Cyrillic
        // letters.
        Attachment[] files = [Attachment.FromBytes("отчёт 1.bin", RandomNumberGenerator.GetBytes(1_200_000)), Attachment.FromBytes("notes.txt", "заметки"u8.ToArray())];
        var paths = await AttachmentUpload.UploadAllAsync(api, files, null, None);
        // The server writes uploads on this machine, so the returned paths are read directly and
        // compared with the sent data in order.
        Assert.Equal(files.Select(f => f.Data), paths.Select(File.ReadAllBytes));

        await api.InsertPathsAsync(new SessionTracker().Open(session.Cli, session.SessionId), paths, None);
        // The formatted paths end up as the last tail line, while tail_messages still holds only
        // one message, so the insert was typed without being submitted.
        Assert.Equal(PathInsertText.Format(paths), (await TailAsync(session))[^1]);
        Assert.Single((await api.SessionDetailsAsync(session, None)).GetProperty("tail_messages").EnumerateArray());
    }

    [Fact]
    public async Task PasteInsertsTheImagePathOnlyWhileTheSessionIsCurrent()
    {
        var session = await LaunchAsync();
        var tracker = new SessionTracker();
        var context = tracker.Open(session.Cli, session.SessionId);
        // The context is marked connected, so the first paste may insert its path.
        tracker.SetConnected(context);
        var paste = new PasteWorkflow(api, tracker);

        var inserted = await paste.PasteImageAsync(Png(), context, new Progress<double>(), None);
        Assert.Equal(PasteStatus.Inserted, inserted.Status);
        Assert.Equal(PathInsertText.Format([inserted.Path!]), (await TailAsync(session))[^1]);
        // Reopening the session gives the tracker a new context, making the old one no longer
        // current. The second paste with the old context only saves the file.
        tracker.Open(session.Cli, session.SessionId);
        var saved = await paste.PasteImageAsync(Png(), context, new Progress<double>(), None);
        Assert.Equal(PasteStatus.SavedOnly, saved.Status);
        Assert.True(File.Exists(saved.Path));
    }

    [Fact]
    public async Task OnboardingAcceptsTheServerTokenAndRejectsAnotherOne()
    {
        var adapter = new DefaultOnboardingFlowAdapter();
        var url = server.Profile.BaseUri.AbsoluteUri;
        // The correct token must verify, return the profile's URL unchanged as the normalized
        // server and list the discovered agents in order.
        var ok = await adapter.VerifyExistingServerAsync(url, StubServerFixture.Token);
        Assert.True(ok.Ok, ok.Message);
        Assert.Equal(url, ok.NormalizedServer);
        Assert.Equal(["codex", "antigravity", "claude", "kimi", "fevm"], ok.Discovery!.Agents.Select(a => a.Id));
        var wrong = await adapter.VerifyExistingServerAsync(url, "wrong-token");
        // A rejected token gives a fixed message and no discovery.
        Assert.Equal((false, "Сервер отклонил токен.", null), (wrong.Ok, wrong.Message, wrong.Discovery));
    }

    [Fact]
    public async Task AgentLoginIsStartedPolledAndCancelled()
    {
        // Each call passes a fresh GUID string; login stays pending and the server reports it as
        // awaiting login.
        var started = await api.StartAgentOperationAsync("kimi", "login", Guid.NewGuid().ToString("N"), null, "global", false, None);
        Assert.True(started.Pending);
        var polled = await api.AgentOperationAsync(started.Id, None);
        Assert.Equal(("awaiting_login", "Ожидает входа"), (polled.State, AgentCatalogRules.OperationLabel(polled.State)));
        // The current-operation query reports the pending login until it is cancelled; afterwards
        // it reports none.
        Assert.Equal(started.Id, (await api.CurrentAgentOperationAsync(None)).Operation?.Id);
        var cancelled = await api.CancelAgentOperationAsync(started.Id, None);
        Assert.Equal((false, "Отменено"), (cancelled.Pending, AgentCatalogRules.OperationLabel(cancelled.State)));
        Assert.Null((await api.CurrentAgentOperationAsync(None)).Operation);
    }

    [Fact]
    public async Task AgentInstalledAndLoggedInThroughOperationsBecomesLaunchable()
    {
        // The install reads as installed right away, while the login waits for a code.
        var install = await api.StartAgentOperationAsync("claude", "install", Guid.NewGuid().ToString("N"), null, "global", false, None);
        Assert.Equal("installed", (await api.AgentOperationAsync(install.Id, None)).State);
        var login = await api.StartAgentOperationAsync("claude", "login", Guid.NewGuid().ToString("N"), null, "global", false, None);
        Assert.Equal("awaiting_login", (await api.AgentOperationAsync(login.Id, None)).State);
        // After the code is sent, status must include a quota chip for claude and a claude launch
        // must succeed.
        await api.SendAgentCodeAsync(login.Id, "CODE-1", None);
        Assert.Contains("claude", QuotaChip.FromStatus(await api.StatusAsync(None)).Select(chip => chip.Cli));
        var project = await api.SaveProjectAsync(null, new ProjectDraft("Проект", dir, [], "", null, false, null, null, false), None);
        var launch = await api.LaunchProjectAsync(project.Id, "claude", "начни", None);
        Assert.Equal("claude", (await api.SessionsAsync(None)).Single(s => s.SessionId == launch.SessionId).Cli);
    }

    [Fact]
    public async Task VoiceConfigIsSavedCheckedReadAndRemoved()
    {
        // Saving with a secret must report the provider as configured, holding a secret and
        // checked.
        var draft = new VoiceProviderDraft("whisper_custom", "https://whisper.example/v1", "whisper-1", "ru", Secret: "key-1");
        var saved = await api.SaveVoiceConfigAsync(draft);
        Assert.Equal((true, "whisper_custom", true, true), (saved.Configured, saved.Provider, saved.HasSecret, saved.Checked));
        // The check must pass without the secret being sent again.
        Assert.True((await api.TestVoiceConfigAsync(draft with { Secret = null })).Ok);
        var read = await api.GetVoiceConfigAsync();
        // A later read returns the same secret fingerprint the save reported.
        Assert.Equal(("https://whisper.example/v1", true, saved.SecretFingerprint), (read.BaseUrl, read.HasSecret, read.SecretFingerprint));
        Assert.False((await api.DeleteVoiceConfigAsync()).Configured);
    }

    [Fact]
    public async Task ResultsAreListedAndReadPageByPage()
    {
        var session = await LaunchAsync();
        // Results live under .talvelia/results/<session id> in the project folder; the listing
        // must give a log item and the report, in that order.
        var folder = Directory.CreateDirectory(Path.Combine(dir, ".talvelia", "results", session.SessionId)).FullName;
        // 30,000 numbered lines, enough that reading takes several pages.
        var text = string.Concat(Enumerable.Range(0, 30_000).Select(i => $"строка {i}\n"));
        File.WriteAllText(Path.Combine(folder, "report.md"), text);
        var results = await api.ResultsAsync(session, None);
        Assert.Equal(["log", "report"], results.Items.Select(i => i.Kind));

        var read = new StringBuilder();
        var pages = 0;
        // The loop runs while the offset is non-null, takes each page's NextOffset and counts
        // pages; a null NextOffset ends it.
        for (long? offset = 0; offset is { } at; pages++)
        {
            var page = await api.ReadResultAsync(session, results.Items[1], at, None);
            read.Append(page.Text);
            offset = page.NextOffset;
        }
        Assert.Equal(text, read.ToString());
        Assert.True(pages > 1);
    }

    [Fact]
    public async Task GitSnapshotFollowsTheSessionFolder()
    {
        var session = await LaunchAsync();
        // Before git init the snapshot must carry the not-a-repository hint.
        Assert.Equal("Рабочая папка не является Git-репозиторием.", (await api.GitSnapshotAsync(session, false, None)).AvailabilityHint);

        Git("init", "-q", "-b", "main");
        File.WriteAllText(Path.Combine(dir, "a.txt"), "one\n");
        Git("add", ".");
        // The identity is passed with -c, so no global Git config is needed.
        Git("-c", "user.name=t", "-c", "user.email=t@example.com", "commit", "-qm", "init");
        File.WriteAllText(Path.Combine(dir, "a.txt"), "two\n");
        File.WriteAllText(Path.Combine(dir, "new.txt"), "x");
        var snapshot = await api.GitSnapshotAsync(session, true, None);
        // One modified and one untracked file make two changes. Git's short status codes " M" and
        // "??" are kept, and the diff requested by the true flag includes the new line.
        Assert.Equal("⎇ main · 2 изм.", snapshot.SummaryLabel);
        Assert.Equal([("a.txt", " M"), ("new.txt", "??")], snapshot.Files.Select(f => (f.Path, f.Status)));
        Assert.Contains("+two", snapshot.Diff);
    }

    [Fact]
    public async Task ServerRefusalsBecomeApiExceptionsWithTheirCodes()
    {
        var created = await api.CreateUploadAsync("gap.bin", "application/octet-stream", 10, None);
        // Sending chunk 1 before chunk 0 must give 409 with the error code and NextIndex 0, the
        // chunk to send next.
        var gap = await Assert.ThrowsAsync<ApiException>(() => api.UploadChunkAsync(created.UploadId, 1, new byte[5], None));
        Assert.Equal((409, "chunk_out_of_order", 0), (gap.Status, gap.Code, gap.NextIndex));
        // A relative project folder is refused with 400, the error code and a user-facing message.
        var project = await Assert.ThrowsAsync<ApiException>(() => api.SaveProjectAsync(null, new ProjectDraft("Проект", "relative/path", [], "", null, false, null, null, false), None));
        Assert.Equal((400, "workspace_directory_invalid", "Укажите абсолютный путь к каталогу на сервере."), (project.Status, project.Code, project.Message));
    }

    [Fact]
    public async Task SessionIsRenamedPutOnStandbyAndTakenOutOfItsProject()
    {
        var session = await LaunchAsync();
        await api.SessionActionAsync(session, "rename", new { title = "Новое имя" }, None);
        // The session is renamed, flagged with standby, and then detached from its project by a
        // null project id.
        await api.SetSessionStateAsync(session.Cli, session.SessionId, true, false, None, standby: true);
        await api.AssignSessionAsync(session.Cli, session.SessionId, null, None);
        var listed = (await api.SessionsAsync(None)).Single(s => s.SessionId == session.SessionId);
        // The listing must show the new title with both Hidden and Standby set.
        Assert.Equal(("Новое имя", true, true), (listed.Title, listed.Hidden, listed.Standby));
        Assert.Null((await api.WorkspaceAsync(None)).Sessions.Single(s => s.SessionId == session.SessionId).ProjectId);
    }

    [Fact]
    public async Task HandoffStartsTheTargetAgentAndIsVerified()
    {
        // A handoff from a launched codex session must be verified and start a claude session that
        // shows up in the session list.
        var receipt = await api.HandoffAsync(await LaunchAsync(), "claude", None);
        var status = await api.HandoffStatusAsync(receipt.HandoffId, None);
        Assert.Equal(("verified", "claude"), (status.Status, status.Cli));
        Assert.Contains(await api.SessionsAsync(None), s => s.Cli == "claude" && s.SessionId == status.SessionId);
    }

    [Fact]
    public async Task GoPageLaunchesWritesAndReachesOnlyItsRoutes()
    {
        // The Go launch returns JSON with session_id, and the session's route is built from it.
        var launch = await api.GoLaunchAsync("kimi", "привет", None);
        var route = $"sessions/kimi/{launch.GetProperty("session_id").GetString()}";
        await api.GoWriteAsync(route + "/input", "дальше", None);
        await api.GoInterruptAsync(route + "/interrupt", None);
        var details = await api.GoReadAsync(route, None);
        // tail_messages must hold the launch prompt and the written text, in order.
        Assert.Equal(["привет", "дальше"], details.GetProperty("tail_messages").EnumerateArray().Select(m => m.GetProperty("text").GetString()));
        // Routes outside the allowed ones fail with ArgumentException rather than ApiException.
        await Assert.ThrowsAsync<ArgumentException>(() => api.GoWriteAsync(route + "/kill", "", None));
        await Assert.ThrowsAsync<ArgumentException>(() => api.GoReadAsync("../status", None));
    }

    [Fact]
    public async Task ServerLoadIsReadFromThisMachine()
    {
        var load = await api.ServerLoadAsync(None);
        Assert.NotNull(load);
        // A null Percent becomes -1 and fails the range, so every gauge must report a value from 0
        // to 100.
        Assert.All(load.Gauges, gauge => Assert.InRange(gauge.Percent ?? -1, 0, 100));
    }
}
