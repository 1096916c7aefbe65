/*
 * A stand-in for the TalveLia server, for local runs and tests. The real server runs the agent CLIs
 * in terminals on a remote machine and cannot be had here. This one answers every route of the
 * README's route table, in memory, the way ApiClient and TerminalBridge parse the answers. Its
 * sessions run no agent: input goes to the transcript and is echoed to the session's terminals.
 * Git, results, the agents found on PATH and the server load come from this machine. The Telegram
 * mirror and the managed rental are outside services: they answer unavailable, and the rental (a
 * billing service) never answers paid.
 * Run: dotnet run --project stubs/TalveLiaServer -- --urls https://localhost:8443 --token <token>
 *      --cert <cert.pem> --key <key.pem>   (or --cert <file.pfx> [--cert-password <p>]);
 *      --cwd <folder> is where sessions launched without a project work (default: current folder).
 */
using System.Buffers.Binary;
using System.Buffers.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace TalveLiaServer;

/// <summary>
/// Builds an HTTPS web app whose first middleware answers 401 to any request, websocket or fallback
/// included, whose Authorization header is not exactly "Bearer " plus the configured token. Every
/// /api/v1 route handler works on one shared State instance, and the instance's own lock guards its
/// dictionaries, lists and mutable session fields. A terminal websocket registers an unbounded
/// channel on its Session, first receiving the kept screen text; Output then writes each byte block
/// to every registered channel in 16 KiB slices, and a null entry makes Pump send the exit notice
/// and close. Uploads need three calls in order: create with a size, chunks by consecutive index,
/// then complete with a matching SHA-256. Agent operations allow one pending at a time and move one
/// step each time they are polled.
/// </summary>
public static class StubServer
{
    internal static readonly string[] Clis = ["codex", "claude", "kimi", "fevm"];
    private static readonly string[] Presets = ["default", "core", "dev", "1c", "infra", "restaurants"];
    internal static readonly string[] Actions = ["install", "login", "check", "disconnect"];
    private const int ChunkSize = 512 * 1024, MaxUpload = 25 * 1024 * 1024, Page = 64 * 1024, MaxAudio = 3 * 1024 * 1024;
    private static readonly IResult Ok = Results.Json(new { });

    public static Task Main(string[] args) => Build(args).RunAsync();

    /// <summary>Settings: urls, token, cert with key (PEM) or cert-password (PFX), cwd, uploads.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        var token = config["token"] is { Length: > 0 } value ? value : throw new ArgumentException("Set the access token: --token <value>.");
        var certificate = LoadCertificate(config["cert"] ?? throw new ArgumentException("Set the certificate: --cert <path> [--key <path>]."), config["key"], config["cert-password"]);
        builder.WebHost.UseUrls(config["urls"] ?? "https://localhost:8443");
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
        var app = builder.Build();
        var st = new State(Path.GetFullPath(config["cwd"] ?? Environment.CurrentDirectory),
            config["uploads"] ?? Path.Combine(Path.GetTempPath(), "talvelia-stub-uploads"));

        app.Use(async (c, next) =>
        {
            if (c.Request.Headers.Authorization == "Bearer " + token) await next(c);
            else await Error(401, "unauthorized", "Неверный токен доступа.").ExecuteAsync(c);
        });
        app.UseWebSockets();
        var api = app.MapGroup("/api/v1");

        // Sessions.
        api.MapGet("sessions", () => { lock (st) { var rows = st.Sessions.Values.OrderByDescending(x => x.Started).Select(st.Row).ToArray(); return Results.Json(new { total = rows.Length, sessions = rows }); } });
        api.MapGet("sessions/{cli}/{id}", (string cli, string id) => st.Find(cli, id) is { } x ? Results.Json(st.Details(x)) : NoSession());
        api.MapPost("sessions/{cli}/{id}/{action}", async (HttpRequest r, string cli, string id, string action) =>
            st.Find(cli, id) is { } x ? st.Act(x, action, await Body(r)) : NoSession());
        api.MapGet("sessions/{cli}/{id}/{view}", async (string cli, string id, string view, string? diff, string? examples) =>
        {
            if (st.Find(cli, id) is not { } x) return NoSession();
            return view switch
            {
                "git" => Results.Json(await GitSnapshot(x.Cwd, diff == "true")),
                "agent-map" => Results.Json(new { status = "unsupported", nodes = Array.Empty<object>() }),
                "results" => Results.Json(ResultList(x)),
                "training" => Results.Json(new { datasets = Array.Empty<object>(), jobs = Array.Empty<object>(), models = Array.Empty<object>(), runs = Array.Empty<object>(),
                    preflight = new { ready = false, issues = new[] { "Обучение недоступно: это сервер-заглушка." } }, examples = examples == "true" ? Array.Empty<object>() : null }),
                "telegram" => Error(404, "telegram_mirror_not_found", "Дублирование в Telegram не запускалось."),
                _ => Error(404, "not_found")
            };
        });
        api.MapGet("sessions/{cli}/{id}/results/{item}", (string cli, string id, string item, long? offset) =>
            st.Find(cli, id) is not { } x ? NoSession() : ReadResult(st, x, item, Math.Max(0, offset ?? 0)));
        api.MapGet("handoffs/{id}", (string id) => { lock (st) return st.Handoffs.TryGetValue(id, out var h) ? Results.Json(h) : Error(404, "handoff_not_found"); });
        api.MapPost("launch", async (HttpRequest r) => st.LaunchRoute(await Body(r), null));
        api.Map("terminal/{cli}/{id}", (HttpContext c, string cli, string id) => Terminal(st, c, cli, id));

        // Workspace.
        api.MapGet("workspace", () =>
        {
            lock (st) return Results.Json(new { group = "default", projects = st.Projects.Values.ToArray(),
                sessions = st.Sessions.Values.Select(x => new { cli = x.Cli, session_id = x.Id, project_id = x.ProjectId, hidden = x.Hidden, archived = x.Archived, standby = x.Standby }).ToArray(),
                launches = st.Launches.ToArray(), default_cwd = st.DefaultCwd });
        });
        api.MapPost("workspace/projects", async (HttpRequest r) => st.SaveProject(null, await Body(r)));
        api.MapPut("workspace/projects/{pid}", async (HttpRequest r, string pid) => st.SaveProject(pid, await Body(r)));
        api.MapPost("workspace/projects/{pid}/launch", async (HttpRequest r, string pid) => st.LaunchRoute(await Body(r), pid));
        api.MapPost("workspace/sessions/{cli}/{id}/{what}", async (HttpRequest r, string cli, string id, string what) =>
        {
            if (st.Find(cli, id) is not { } x) return NoSession();
            var b = await Body(r);
            lock (st)
            {
                if (what == "state")
                {
                    (x.Hidden, x.Archived, x.Standby) = (Bool(b, "hidden") ?? x.Hidden, Bool(b, "archived") ?? x.Archived, Bool(b, "standby") ?? x.Standby);
                    return Results.Json(new { cli = x.Cli, session_id = x.Id, project_id = x.ProjectId, hidden = x.Hidden, archived = x.Archived, standby = x.Standby });
                }
                if (what != "project") return Error(404, "not_found");
                var project = Str(b, "project_id");
                if (project is not null && !st.Projects.ContainsKey(project)) return Error(404, "project_not_found", "Проект не найден.");
                x.ProjectId = project;
                return Ok;
            }
        });

        // Agents, their operations, status and load.
        api.MapGet("status", () => Results.Json(new { clis = st.Agents.Select(a => { var f = st.Facts(a); return new { cli = a.Id, binary = f.Installed ? (object?)f.Binary ?? true : null, auth = f.Auth ?? "unknown", usage = new { } }; }) }));
        api.MapGet("servers/load", async (HttpRequest r) => Results.Json(new { servers = new[] { new { reachable = true, name = Environment.MachineName, host = r.Host.Host,
            cores = Environment.ProcessorCount, load = LoadAverage(), cpu_percent = await CpuPercent(), mem_percent = MemoryPercent(), disk_percent = DiskPercent() } } }));
        api.MapGet("agents", () => Results.Json(new { generated_at = DateTimeOffset.UtcNow,
            provider_profile = new { configured = false, mode = "none", secret_value_exposed = false, decision_required = false },
            operator_access = new { separate_talvelia_logins = true, provider_credential_shared_to_clients = false }, agents = st.Agents.Select(st.AgentRow) }));
        api.MapGet("onboarding/status", () => Results.Json(new { discovery = new { agents = st.Agents.Select(a =>
        {
            var f = st.Facts(a);
            return new { id = a.Id, name = a.Name, installed = f.Installed, auth_status = f.Auth ?? "unknown", auth_verified = f.Auth == "ok", install_via_management = f.Managed,
                note = f.Binary is null && f.Installed ? "Установлен только в памяти сервера-заглушки." : null };
        }) } }));
        api.MapGet("agents/operations/current", () => { lock (st) return Results.Json(new { operation = st.Current is { Pending: true } o ? OperationJson(o) : null }); });
        api.MapGet("agents/operations/{oid}", (string oid) => { lock (st) return st.Operations.TryGetValue(oid, out var o) ? Results.Json(OperationJson(st.Advance(o))) : Error(404, "operation_not_found"); });
        api.MapPost("agents/{agent}/operations", async (HttpRequest r, string agent) => st.StartOperation(agent, await Body(r)));
        api.MapPost("agents/operations/{oid}/{step}", async (HttpRequest r, string oid, string step) =>
        {
            var b = await Body(r);
            lock (st)
            {
                if (!st.Operations.TryGetValue(oid, out var o) || step is not ("code" or "cancel")) return Error(404, "operation_not_found");
                if (step == "cancel") { if (o.Pending) o.State = "cancelled"; return Results.Json(OperationJson(o)); }
                if (o.State != "awaiting_login") return Error(409, "operation_not_awaiting_code", "Операция не ожидает код.");
                if (Str(b, "code") is not { Length: > 0 and <= 2048 } code || code.Any(ch => ch is < ' ' or > '~')) return Error(400, "invalid_code");
                st.Agents.First(a => a.Id == o.Agent).Auth = "ok";
                o.State = "ready";
                return Ok;
            }
        });

        // Voice.
        api.MapGet("voice/config", () => { lock (st) return Results.Json(st.VoiceJson()); });
        api.MapPut("voice/config", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (st)
            {
                var (voice, problem) = ParseVoice(b, st.Voice);
                if (voice is null) return Error(400, "invalid_voice_config", problem);
                st.Voice = voice;
                return Results.Json(st.VoiceJson(@checked: Bool(b, "check") == true));
            }
        });
        api.MapDelete("voice/config", () => { lock (st) { st.Voice = null; return Results.Json(st.VoiceJson(removed: true)); } });
        api.MapPost("voice/config/check", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (st)
                return ParseVoice(b, st.Voice) is { Config: null } bad ? Error(400, "invalid_voice_config", bad.Problem)
                    : Results.Json(new { ok = true, latency_ms = 0, message = "Параметры проверены; сервер-заглушка к провайдеру не обращается." });
        });
        api.MapPost("voice/transcribe", async (HttpRequest r, string? preset) =>
        {
            if (!Presets.Contains(preset ?? "default")) return Error(400, "invalid_preset");
            lock (st) if (st.Voice is null) return Error(409, "voice_not_configured", "Голосовой ввод не настроен.");
            if (await ReadBody(r, MaxAudio) is not { } audio) return Error(413, "audio_too_large");
            if (Wav(audio) is not { } wav) return Error(400, "invalid_audio", "Нужен WAV PCM 16 бит.");
            // No recogniser can be had: the answer is computed from the audio itself.
            return Results.Json(wav.Silent ? new { text = "", no_speech = true }
                : new { text = $"[заглушка распознавания: {wav.Seconds.ToString("0.0", CultureInfo.InvariantCulture)} с звука]", no_speech = false });
        });

        // Uploads.
        api.MapPost("uploads", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var size = Long(b, "size") ?? 0;
            if (size > MaxUpload) return Error(413, "upload_too_large", "Файл больше 25 МиБ.");
            if (size < 1) return Error(400, "invalid_size");
            var id = NewId();
            var file = Path.Combine(st.UploadRoot, id, SafeName(Str(b, "name") ?? ""));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, []);
            lock (st) st.Uploads[id] = new Upload(Path.GetFileName(file), size, file);
            return Results.Json(new { upload_id = id, chunk_size = ChunkSize, max_size = MaxUpload });
        });
        api.MapPut("uploads/{uid}/chunks/{n:int}", async (HttpRequest r, string uid, int n) =>
        {
            Upload? u;
            lock (st) st.Uploads.TryGetValue(uid, out u);
            if (u is null) return Error(404, "upload_not_found");
            if (await ReadBody(r, ChunkSize) is not { } data) return Error(413, "chunk_too_large");
            if (data.Length == 0) return Error(400, "empty_chunk");
            lock (u)
            {
                if (u.Done is not null || n != u.Next) return Error(409, "chunk_out_of_order", "Ожидается другой фрагмент.", u.Next);
                if (u.Received + data.Length > u.Size) return Error(413, "upload_too_large");
                using (var stream = new FileStream(u.File, FileMode.Append)) stream.Write(data);
                (u.Received, u.Next) = (u.Received + data.Length, u.Next + 1);
                return Results.Json(new { received = u.Received, next_index = u.Next });
            }
        });
        api.MapPost("uploads/{uid}/complete", async (HttpRequest r, string uid) =>
        {
            var sha = Str(await Body(r), "sha256")?.ToLowerInvariant();
            Upload? u;
            lock (st) st.Uploads.TryGetValue(uid, out u);
            if (u is null) return Error(404, "upload_not_found");
            if (sha is not { Length: 64 } || !sha.All(char.IsAsciiHexDigit)) return Error(400, "invalid_sha256");
            lock (u)
            {
                // A repeated complete gets the first answer: the client retries when the answer was lost.
                if (u.Done is not null) return u.Sha == sha ? Results.Json(u.Done) : Error(409, "sha256_mismatch", "Контрольная сумма не совпадает.");
                if (u.Received != u.Size) return Error(409, "upload_incomplete", "Получены не все фрагменты.", u.Next);
                using (var stream = File.OpenRead(u.File))
                    if (Convert.ToHexStringLower(SHA256.HashData(stream)) != sha) return Error(409, "sha256_mismatch", "Контрольная сумма не совпадает.");
                u.Sha = sha;
                u.Done = new { path = u.File, name = u.Name, size = u.Size, sha256 = sha };
                return Results.Json(u.Done);
            }
        });

        // Managed rental is a billing service outside this stand-in: switched off, never paid.
        api.MapGet("onboarding/rental/config", () => Results.Json(new { enabled = false, account_login_required = true, account_bound = false, permanent_upgrade_enabled = false, profiles = Array.Empty<object>() }));
        api.MapPost("onboarding/rental/quote", () => Error(409, "rental_unavailable", "Аренда серверов не подключена."));
        api.MapPost("onboarding/rental", () => Error(409, "rental_unavailable", "Аренда серверов не подключена."));
        api.MapMethods("onboarding/rental/{rid}", ["GET", "DELETE"], (string rid) => Error(404, "rental_not_found"));
        api.MapPost("onboarding/rental/{rid}/{step}", (string rid, string step) => Error(404, "rental_not_found"));
        app.MapFallback(() => Error(404, "not_found"));
        return app;
    }

    private static X509Certificate2 LoadCertificate(string path, string? key, string? password) =>
        // A PEM pair is re-imported through PKCS#12 because Windows' TLS cannot use an ephemeral key.
        key is null ? X509CertificateLoader.LoadPkcs12FromFile(path, password)
            : X509CertificateLoader.LoadPkcs12(X509Certificate2.CreateFromPemFile(path, key).Export(X509ContentType.Pkcs12), null);

    internal static IResult Error(int status, string code, string? detail = null, int? next = null) =>
        Results.Json(new { error = new { code, detail, next_index = next } }, statusCode: status);
    private static IResult NoSession() => Error(404, "session_not_found", "Сессия не найдена.");
    internal static string NewId() => Guid.NewGuid().ToString("N");

    private static async Task<JsonElement> Body(HttpRequest request)
    {
        try { using var document = await JsonDocument.ParseAsync(request.Body); return document.RootElement.Clone(); }
        catch (JsonException) { return default; }
    }
    private static async Task<byte[]?> ReadBody(HttpRequest request, int limit)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        for (int read; (read = await request.Body.ReadAsync(chunk)) > 0;)
            if (buffer.Length + read > limit) return null; else buffer.Write(chunk, 0, read);
        return buffer.ToArray();
    }
    internal static string? Str(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    internal static bool? Bool(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
    internal static long? Long(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
    private static string SafeName(string name)
    {
        var file = string.Concat(Path.GetFileName(name.Replace('\\', '/')).Select(ch => char.IsControl(ch) || Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        return file is "" or "." or ".." ? "file" : file;
    }

    internal static object OperationJson(Operation o) => new { id = o.Id, action = o.Action, state = o.State, authorization_url = "", error = "", agent = o.Agent,
        user_code = o.UserCode, hint = o.UserCode is null ? null : "Сервер-заглушка: подойдёт любой код подтверждения.", expires_in = o.UserCode is null ? (int?)null : 600, error_code = (string?)null };

    /// <summary>Checks a voice draft as VoiceConfigContract builds it; a stored secret stays only for the same provider and endpoint.</summary>
    private static (VoiceConfig? Config, string? Problem) ParseVoice(JsonElement b, VoiceConfig? old)
    {
        var provider = Str(b, "provider") ?? "";
        var url = Str(b, "base_url")?.Trim() is { Length: > 0 } given ? given : null;
        var allow = Bool(b, "allow_private_network") ?? false;
        var secret = (Str(b, "api_key") ?? Str(b, "token")) is { } sent ? (sent.Length == 0 ? null : sent) : old?.Provider == provider && old.BaseUrl == url ? old.Secret : null;
        var problem = provider switch
        {
            not ("aplogate" or "cloudru" or "whisper_custom" or "aplovoice") => "Неизвестный провайдер голосового ввода.",
            _ when url is null && provider != "aplogate" => "Укажите адрес провайдера (Base URL).",
            _ when url is not null && !(Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == "https" || uri.Scheme == "http" && allow && provider != "cloudru")) =>
                "Адрес провайдера должен начинаться с https:// (http:// — только во внутренней сети).",
            "whisper_custom" when string.IsNullOrWhiteSpace(Str(b, "model")) => "Укажите модель.",
            "aplogate" or "cloudru" when secret is null => "Укажите API-ключ.",
            _ => null
        };
        var timeout = Long(b, "timeout_s") ?? Long(b, "timeout");
        return (problem is null ? new VoiceConfig(provider, url, Str(b, "model"), Str(b, "language"), (int?)timeout, secret, allow) : null, problem);
    }

    /// <summary>Returns the peak-based silence verdict and the length of a 16-bit PCM WAV.</summary>
    private static (bool Silent, double Seconds)? Wav(byte[] w)
    {
        if (w.Length < 12 || !w.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !w.AsSpan(8, 4).SequenceEqual("WAVE"u8)) return null;
        int rate = 16000, channels = 1, bits = 16;
        for (var p = 12; p + 8 <= w.Length;)
        {
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(w.AsSpan(p + 4)), (uint)(w.Length - p - 8));
            var body = w.AsSpan(p + 8, size);
            if (w.AsSpan(p, 4).SequenceEqual("fmt "u8) && size >= 16)
                (channels, rate, bits) = (BinaryPrimitives.ReadInt16LittleEndian(body[2..]), BinaryPrimitives.ReadInt32LittleEndian(body[4..]), BinaryPrimitives.ReadInt16LittleEndian(body[14..]));
            else if (w.AsSpan(p, 4).SequenceEqual("data"u8))
            {
                if (bits != 16 || rate < 1 || channels < 1) return null;
                var peak = 0;
                for (var i = 0; i + 1 < body.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)BinaryPrimitives.ReadInt16LittleEndian(body[i..])));
                // Below about -36 dBFS counts as silence.
                return (peak < 512, body.Length / 2.0 / channels / rate);
            }
            p += 8 + size + (size & 1);
        }
        return null;
    }

    // Results: the session log, then the files the agent saved to <cwd>/.talvelia/results/<session>/.
    private static string ResultsFolder(Session x) => Path.Combine(x.Cwd, ".talvelia", "results", x.Id);
    private static object ResultList(Session x)
    {
        var files = Directory.Exists(ResultsFolder(x)) ? Directory.GetFiles(ResultsFolder(x)).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray() : [];
        var items = files.Take(200).Select(name => new { id = "f" + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(name!)), name = name!,
                kind = Path.GetExtension(name) is ".diff" or ".patch" ? "diff" : "report" })
            .Where(item => item.id.Length <= 200).Prepend(new { id = "log", name = "session.log", kind = "log" }).ToArray();
        return new { cli = x.Cli, session_id = x.Id, items, truncated = files.Length > 200 };
    }
    private static IResult ReadResult(State st, Session x, string item, long offset)
    {
        Stream? stream = null;
        if (item == "log") { lock (st) stream = new MemoryStream(Encoding.UTF8.GetBytes(string.Concat(x.Transcript.Select(m => m.Role + ": " + m.Text + "\n")))); }
        else if (item.StartsWith('f') && Base64Url.IsValid(item.AsSpan(1)))
        {
            var name = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(item.AsSpan(1)));
            var path = Path.Combine(ResultsFolder(x), name);
            if (name == SafeName(name) && File.Exists(path)) stream = File.OpenRead(path);
        }
        if (stream is null) return Error(404, "result_not_found", "Файл результата не найден.");
        using (stream)
        {
            stream.Position = Math.Min(offset, stream.Length);
            var start = stream.Position;
            var bytes = new byte[Math.Min(Page + 1, stream.Length - start)];
            stream.ReadExactly(bytes);
            // A page ends before a UTF-8 continuation byte, so no character is split between pages.
            var end = Math.Min(bytes.Length, Page);
            while (end < bytes.Length && end > 1 && (bytes[end] & 0xC0) == 0x80) end--;
            var page = bytes.AsSpan(0, end);
            var binary = page.Contains((byte)0);
            return Results.Json(new { id = item, offset = start, next_offset = start + end < stream.Length ? start + end : (long?)null,
                content = binary ? "" : Encoding.UTF8.GetString(page), truncated = false, encoding = binary ? "binary" : "text" });
        }
    }

    private static async Task<(int Code, string Out)> Git(string cwd, params string[] args)
    {
        var start = new ProcessStartInfo("git") { RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
        foreach (var arg in (string[])["-C", cwd, .. args]) start.ArgumentList.Add(arg);
        using var git = Process.Start(start)!;
        var output = git.StandardOutput.ReadToEndAsync();
        _ = git.StandardError.ReadToEndAsync();
        await git.WaitForExitAsync();
        return (git.ExitCode, await output);
    }
    private static object NoGit(string cwd, string reason) => new { available = false, reason, cwd, root = "", git_dir = "", branch = "", detached = false, head = "",
        counts = new { staged = 0, unstaged = 0, untracked = 0, total = 0 }, files = Array.Empty<object>(), diff = "", diff_truncated = false, files_truncated = false };

    /// <summary>Reads `git status --porcelain=v2` of the session's folder with this machine's git.</summary>
    private static async Task<object> GitSnapshot(string cwd, bool withDiff)
    {
        if (string.IsNullOrEmpty(cwd) || !Directory.Exists(cwd)) return NoGit(cwd, "missing_cwd");
        try
        {
            var top = await Git(cwd, "rev-parse", "--show-toplevel", "--absolute-git-dir");
            if (top.Code != 0) return NoGit(cwd, "not_git");
            var dirs = top.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var status = (await Git(cwd, "status", "--porcelain=v2", "--branch", "-z", "--untracked-files=all")).Out.Split('\0');
            string branch = "", head = "";
            int staged = 0, unstaged = 0, untracked = 0;
            var files = new List<object>();
            for (var i = 0; i < status.Length; i++)
            {
                var e = status[i];
                if (e.StartsWith("# branch.oid ")) head = e[13..] == "(initial)" ? "" : e[13..Math.Min(e.Length, 25)];
                else if (e.StartsWith("# branch.head ")) branch = e[14..];
                else if (e.StartsWith("? ")) { untracked++; files.Add(new { path = e[2..], index = "", worktree = "", kind = "untracked" }); }
                else if (e.Length > 4 && e[0] is '1' or '2' or 'u')
                {
                    var (x, y) = (e[2], e[3]);
                    if (x != '.') staged++;
                    if (y != '.') unstaged++;
                    files.Add(new { path = e.Split(' ', e[0] == '1' ? 9 : e[0] == '2' ? 10 : 11)[^1], index = x == '.' ? "" : x.ToString(), worktree = y == '.' ? "" : y.ToString(),
                        kind = e[0] == 'u' ? "conflict" : e[0] == '2' ? "renamed" : x == 'A' ? "added" : x == 'D' || y == 'D' ? "deleted" : "modified" });
                    // With -z a rename's original path is the next field.
                    if (e[0] == '2') i++;
                }
            }
            var diff = withDiff ? (await Git(cwd, "diff", "--cached")).Out + (await Git(cwd, "diff")).Out : "";
            return new { available = true, reason = "", cwd, root = dirs[0], git_dir = dirs[^1], branch = branch == "(detached)" ? "" : branch, detached = branch == "(detached)", head,
                counts = new { staged, unstaged, untracked, total = files.Count }, files = files.Take(2000), diff = diff.Length > 1 << 20 ? diff[..(1 << 20)] : diff,
                diff_truncated = diff.Length > 1 << 20, files_truncated = files.Count > 2000 };
        }
        catch (Win32Exception) { return NoGit(cwd, "git_unavailable"); }
    }

    private static double[] LoadAverage() => File.Exists("/proc/loadavg")
        ? File.ReadAllText("/proc/loadavg").Split(' ').Take(3).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray() : [];
    private static long[]? CpuTimes() => File.Exists("/proc/stat")
        ? File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray() : null;
    private static async Task<double?> CpuPercent()
    {
        if (CpuTimes() is not { } before) return null;
        await Task.Delay(200);
        var after = CpuTimes()!;
        static long Idle(long[] t) => t[3] + (t.Length > 4 ? t[4] : 0);
        var total = after.Sum() - before.Sum();
        return total > 0 ? 100.0 * (total - (Idle(after) - Idle(before))) / total : null;
    }
    private static double? MemoryPercent()
    {
        if (!File.Exists("/proc/meminfo")) return null;
        var info = File.ReadLines("/proc/meminfo").Select(l => l.Split(':')).Where(p => p.Length == 2).ToDictionary(p => p[0], p => long.Parse(p[1].Trim().Split(' ')[0]));
        return info.TryGetValue("MemTotal", out var total) && info.TryGetValue("MemAvailable", out var free) && total > 0 ? 100.0 * (total - free) / total : null;
    }
    private static double? DiskPercent()
    {
        var drive = new DriveInfo(Path.GetPathRoot(Environment.CurrentDirectory)!);
        return drive.TotalSize > 0 ? 100.0 * (drive.TotalSize - drive.AvailableFreeSpace) / drive.TotalSize : null;
    }

    /// <summary>Binary frames are echoed as output to every terminal of the session; resize and ping are accepted.</summary>
    private static async Task<IResult> Terminal(State st, HttpContext c, string cli, string id)
    {
        if (st.Find(cli, id) is not { } x) return NoSession();
        if (!c.WebSockets.IsWebSocketRequest) return Error(400, "websocket_required");
        using var ws = await c.WebSockets.AcceptWebSocketAsync();
        var output = Channel.CreateUnbounded<byte[]?>();
        st.Attach(x, output);
        var pump = Pump(ws, output.Reader);
        try
        {
            while (await Receive(ws, c.RequestAborted) is { } message)
                if (message.Type == WebSocketMessageType.Binary) st.Output(x, message.Bytes);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
        finally { st.Detach(x, output); }
        try
        {
            await pump;
            if (ws.State == WebSocketState.CloseReceived) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
        return Results.Empty;
    }
    private static async Task Pump(WebSocket ws, ChannelReader<byte[]?> reader)
    {
        await foreach (var bytes in reader.ReadAllAsync())
        {
            // null marks the session's end: exit notice, then Close.
            if (bytes is null)
            {
                await ws.SendAsync("{\"type\":\"exit\"}"u8.ToArray(), WebSocketMessageType.Text, true, default);
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "exit", default);
                return;
            }
            await ws.SendAsync(bytes, WebSocketMessageType.Binary, true, default);
        }
    }
    private static async Task<(WebSocketMessageType Type, byte[] Bytes)?> Receive(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        ValueWebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer.AsMemory(), ct);
            if (result.MessageType == WebSocketMessageType.Close || message.Length + result.Count > 64 * 1024) return null;
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return (result.MessageType, message.ToArray());
    }
}

internal sealed record Project(string id, string name, string cwd, string[] obsidian_refs, string context, bool hidden, bool archived, string? parent_id, bool bold, string? color, string? icon);
internal sealed record LaunchRecord(string launch_id, string? project_id, string cli, string status, string session_id, string window, string? error);
internal sealed record HandoffRecord(string handoff_id, string cli, string status, string? session_id, string? error);
internal sealed record VoiceConfig(string Provider, string? BaseUrl, string? Model, string? Language, int? Timeout, string? Secret, bool AllowPrivate);

internal sealed class Session(string cli, string id, string cwd, string title)
{
    public readonly string Cli = cli, Id = id, Cwd = cwd, Window = cli + "-" + id[..8];
    public readonly DateTimeOffset Started = DateTimeOffset.UtcNow;
    public string Title = title, Action = "";
    public bool Alive = true, Hidden, Archived, Standby;
    public string? ProjectId;
    public DateTimeOffset LastAction = DateTimeOffset.UtcNow;
    public readonly List<(string Role, string Text)> Transcript = [];
    public readonly StringBuilder Screen = new();
    public readonly List<Channel<byte[]?>> Terminals = [];
}

internal sealed class Upload(string name, long size, string file)
{
    public readonly string Name = name, File = file;
    public readonly long Size = size;
    public long Received;
    public int Next;
    public object? Done;
    public string? Sha;
}

internal sealed class Agent(string id, string name)
{
    public readonly string Id = id, Name = name;
    public bool InstalledHere;
    /// <summary>null until a login or disconnect here: the stand-in cannot tell whether the CLI is signed in.</summary>
    public string? Auth;
}

internal sealed class Operation(string id, string requestId, string action, string agent)
{
    public readonly string Id = id, RequestId = requestId, Action = action, Agent = agent;
    public string State = "running";
    public string? UserCode;
    public bool Pending => State is "running" or "awaiting_login";
}

/// <summary>Everything the stand-in remembers; one lock (the instance) guards it.</summary>
internal sealed class State(string defaultCwd, string uploadRoot)
{
    public readonly string DefaultCwd = defaultCwd, UploadRoot = uploadRoot;
    public readonly Dictionary<string, Session> Sessions = [];
    public readonly Dictionary<string, Project> Projects = [];
    public readonly List<LaunchRecord> Launches = [];
    public readonly Dictionary<string, HandoffRecord> Handoffs = [];
    public readonly Dictionary<string, Upload> Uploads = [];
    public readonly Dictionary<string, Operation> Operations = [];
    public readonly Agent[] Agents = [new("codex", "Codex"), new("claude", "Claude"), new("kimi", "Kimi"), new("fevm", "FEVM")];
    public Operation? Current;
    public VoiceConfig? Voice;

    public Session? Find(string cli, string id) { lock (this) return Sessions.GetValueOrDefault(cli + "/" + id); }

    public Session Launch(string cli, string prompt, string cwd, string? projectId)
    {
        var first = prompt.Split('\n')[0].Trim();
        var x = new Session(cli, StubServer.NewId(), cwd, first.Length == 0 ? cli : first.Length > 60 ? first[..60] + "…" : first) { ProjectId = projectId };
        x.Screen.Append($"Сервер-заглушка TalveLia: {cli} здесь не запускается, ввод повторяется в терминале.\r\n");
        lock (this) Sessions[cli + "/" + x.Id] = x;
        if (prompt.Length > 0) Input(x, prompt, true);
        return x;
    }

    public IResult LaunchRoute(JsonElement b, string? projectId)
    {
        if (StubServer.Str(b, "cli") is not { } cli || !StubServer.Clis.Contains(cli)) return StubServer.Error(400, "invalid_cli", "Неизвестный агент.");
        string cwd;
        lock (this)
        {
            if (projectId is null) cwd = DefaultCwd;
            // A pinned folder inside the project may name its own cwd.
            else if (Projects.TryGetValue(projectId, out var project)) cwd = StubServer.Str(b, "cwd") ?? project.cwd;
            else return StubServer.Error(404, "project_not_found", "Проект не найден.");
        }
        var x = Launch(cli, StubServer.Str(b, "prompt") ?? "", cwd, projectId);
        var record = new LaunchRecord(StubServer.NewId(), projectId, cli, "ready", x.Id, x.Window, null);
        lock (this) { Launches.Add(record); if (Launches.Count > 50) Launches.RemoveAt(0); }
        return Results.Json(record);
    }

    /// <summary>Submitted text joins the transcript; any text is echoed to the terminals, with Enter as CRLF.</summary>
    public void Input(Session x, string text, bool submit)
    {
        lock (this)
        {
            if (submit) { x.Transcript.Add(("user", text)); x.Action = "Получен ввод"; }
            (x.LastAction, x.Standby) = (DateTimeOffset.UtcNow, false);
        }
        Output(x, Encoding.UTF8.GetBytes(submit ? text.ReplaceLineEndings("\r\n") + "\r\n" : text));
    }

    /// <summary>null ends the session's terminals with the exit notice.</summary>
    public void Output(Session x, byte[]? bytes)
    {
        lock (this)
        {
            if (bytes is not null)
            {
                x.Screen.Append(Encoding.UTF8.GetString(bytes));
                if (x.Screen.Length > 16384) x.Screen.Remove(0, x.Screen.Length - 16384);
            }
            foreach (var terminal in x.Terminals) Send(terminal, bytes);
        }
    }
    // Output frames stay far below the client's 64 KiB message limit.
    private static void Send(Channel<byte[]?> terminal, byte[]? bytes)
    {
        if (bytes is null) terminal.Writer.TryWrite(null);
        else for (var i = 0; i < bytes.Length; i += 16384) terminal.Writer.TryWrite(bytes[i..Math.Min(bytes.Length, i + 16384)]);
    }
    public void Attach(Session x, Channel<byte[]?> terminal)
    {
        lock (this)
        {
            x.Terminals.Add(terminal);
            Send(terminal, Encoding.UTF8.GetBytes(x.Screen.ToString()));
            if (!x.Alive) Send(terminal, null);
        }
    }
    public void Detach(Session x, Channel<byte[]?> terminal) { lock (this) x.Terminals.Remove(terminal); terminal.Writer.TryComplete(); }

    public object Row(Session x) => new { cli = x.Cli, session_id = x.Id, short_id = x.Id[..8], title = x.Title, alive = x.Alive, started_at = x.Started, cwd = x.Cwd,
        preview = x.Transcript.Count == 0 ? "" : x.Transcript[^1].Text[..Math.Min(200, x.Transcript[^1].Text.Length)], fleet = Fleet(x), hidden = x.Hidden, standby = x.Standby, window = x.Window, owned = true };
    private static object Fleet(Session x) => new { state = "IDLE", display_state = x.Standby ? "STANDBY" : "IDLE", action = x.Action, last_action_at = x.LastAction,
        requires_user = false, standby = x.Standby, model = (string?)null };
    public object Details(Session x)
    {
        lock (this)
            return new { cli = x.Cli, session_id = x.Id, cwd = x.Cwd, fleet = Fleet(x),
                context_usage = new { used_tokens = x.Transcript.Sum(m => m.Text.Length) / 4, limit_tokens = 200_000 },
                tail_messages = x.Transcript.TakeLast(20).Select(m => new { role = m.Role, text = m.Text }).ToArray(),
                tail = x.Screen.ToString().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).TakeLast(40).ToArray() };
    }

    public IResult Act(Session x, string action, JsonElement b)
    {
        switch (action)
        {
            case "input":
                if (StubServer.Str(b, "text") is not { Length: > 0 and <= 65536 } text) return StubServer.Error(400, "invalid_text");
                if (!x.Alive) return StubServer.Error(409, "session_not_alive", "Сессия завершена.");
                Input(x, text, StubServer.Bool(b, "submit") ?? true);
                break;
            case "rename":
                if (StubServer.Str(b, "title")?.Trim() is not { Length: > 0 } title) return StubServer.Error(400, "invalid_title");
                lock (this) x.Title = title;
                break;
            case "kill":
                lock (this) (x.Alive, x.Action) = (false, "Завершена");
                Output(x, null);
                break;
            case "interrupt":
                lock (this) x.Action = "Прервано";
                Output(x, "^C\r\n"u8.ToArray());
                break;
            case "open":
                lock (this) x.Alive = true;
                return Results.Json(new { cli = x.Cli, session_id = x.Id, window = x.Window });
            case "handoff":
                if (StubServer.Str(b, "target_cli") is not { } target || !StubServer.Clis.Contains(target)) return StubServer.Error(400, "invalid_cli", "Неизвестный агент.");
                string last;
                lock (this) last = x.Transcript.LastOrDefault().Text ?? "";
                var next = Launch(target, $"Продолжи работу сессии {x.Cli} {x.Id} в {x.Cwd}. Последний запрос: {last}", x.Cwd, x.ProjectId);
                var handoff = new HandoffRecord(StubServer.NewId(), target, "verified", next.Id, null);
                lock (this) Handoffs[handoff.handoff_id] = handoff;
                return Results.Json(new { window = next.Window, handoff_id = handoff.handoff_id });
            case "telegram":
                return StubServer.Error(409, "telegram_mirror_unavailable", "Дублирование в Telegram не настроено.");
            default:
                return StubServer.Error(404, "not_found");
        }
        return Results.Json(new { });
    }

    public IResult SaveProject(string? id, JsonElement b)
    {
        var (name, cwd, parent, color, icon) = ((StubServer.Str(b, "name") ?? "").Trim(), StubServer.Str(b, "cwd") ?? "", StubServer.Str(b, "parent_id"), StubServer.Str(b, "color"), StubServer.Str(b, "icon"));
        Project? old = null;
        lock (this) if (id is not null && !Projects.TryGetValue(id, out old)) return StubServer.Error(404, "project_not_found", "Проект не найден.");
        if (name.Length is < 1 or > 200 || name.Any(char.IsControl)) return StubServer.Error(400, "workspace_name_invalid");
        if (!Path.IsPathFullyQualified(cwd)) return StubServer.Error(400, "workspace_directory_invalid");
        if (color is { Length: > 0 } && !Regex.IsMatch(color, "^#[0-9A-Fa-f]{6}\\z")) return StubServer.Error(400, "workspace_color_invalid");
        if (icon is { Length: > 32 }) return StubServer.Error(400, "workspace_icon_invalid");
        if (!Directory.Exists(cwd))
        {
            if (StubServer.Bool(b, "create_directory") != true) return StubServer.Error(400, "workspace_directory_missing");
            try { Directory.CreateDirectory(cwd); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return StubServer.Error(400, "workspace_directory_create_failed"); }
        }
        var refs = b.ValueKind == JsonValueKind.Object && b.TryGetProperty("obsidian_refs", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(r => r.ValueKind == JsonValueKind.String).Select(r => r.GetString()!).ToArray() : [];
        lock (this)
        {
            if (parent is not null && (parent == id || !Projects.ContainsKey(parent))) return StubServer.Error(400, parent == id ? "workspace_parent_cycle" : "workspace_parent_missing");
            var project = new Project(id ?? StubServer.NewId(), name, cwd, refs, StubServer.Str(b, "context") ?? "", old?.hidden ?? false, old?.archived ?? false, parent,
                StubServer.Bool(b, "bold") ?? false, color, icon);
            Projects[project.id] = project;
            return Results.Json(project);
        }
    }

    public (string? Binary, bool Installed, string? Auth, bool Managed) Facts(Agent a)
    {
        var binary = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(dir => OperatingSystem.IsWindows() ? [Path.Combine(dir, a.Id + ".exe"), Path.Combine(dir, a.Id + ".cmd")] : new[] { Path.Combine(dir, a.Id) })
            .FirstOrDefault(File.Exists);
        var installed = binary is not null || a.InstalledHere;
        // Management (install, login) is offered for the agents the client manages; fevm has none.
        return (binary, installed, installed ? a.Auth : "missing", a.Id != "fevm");
    }
    public object AgentRow(Agent a)
    {
        var f = Facts(a);
        return new { id = a.Id, name = a.Name, installed = f.Installed, auth = f.Auth, launch_available = f.Installed && f.Auth != "missing",
            reason = !f.Installed ? "not_installed" : f.Auth == "missing" ? "not_authenticated" : null, version = (string?)null,
            management = new { install = f.Managed, login = f.Managed, check = f.Managed, disable = f.Managed, pinned_version = (string?)null, enabled = f.Managed,
                blocked_reason = f.Managed ? null : "admin_executor_not_configured", login_hint = f.Managed ? "Код подтверждения: любой (сервер-заглушка)." : null,
                executor = f.Managed ? "stub" : null } };
    }

    public IResult StartOperation(string agentId, JsonElement b)
    {
        if (Agents.FirstOrDefault(a => a.Id == agentId) is not { } agent) return StubServer.Error(404, "agent_not_found");
        if (!Facts(agent).Managed) return StubServer.Error(409, "management_disabled", "Управление этим агентом на сервере не настроено.");
        if (StubServer.Str(b, "action") is not { } action || !StubServer.Actions.Contains(action)) return StubServer.Error(400, "invalid_action");
        if (StubServer.Str(b, "request_id") is not { Length: >= 16 and <= 80 } request) return StubServer.Error(400, "invalid_request_id");
        lock (this)
        {
            // A repeated request id is the same operation: the client retries a lost answer with it.
            if (Operations.Values.FirstOrDefault(o => o.RequestId == request) is { } same) return Results.Json(StubServer.OperationJson(same));
            if (Current is { Pending: true }) return StubServer.Error(409, "agent_busy", "Дождитесь завершения текущей операции.");
            Current = new Operation(StubServer.NewId(), request, action, agent.Id);
            Operations[Current.Id] = Current;
            return Results.Json(StubServer.OperationJson(Current));
        }
    }

    /// <summary>Each poll moves a running operation one step, as the real executor would over time.</summary>
    public Operation Advance(Operation o)
    {
        if (o.State != "running") return o;
        var agent = Agents.First(a => a.Id == o.Agent);
        switch (o.Action)
        {
            case "install": agent.InstalledHere = true; o.State = "installed"; break;
            case "login": o.State = "awaiting_login"; o.UserCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)); break;
            case "check": o.State = Facts(agent) is { Installed: true, Auth: not "missing" } ? "ready" : "needs_login"; break;
            default: agent.Auth = "missing"; o.State = "disconnected"; break;
        }
        return o;
    }

    public object VoiceJson(bool? @checked = null, bool? removed = null)
    {
        var v = Voice;
        return new { configured = v is not null, state = v is null ? "not_configured" : "configured", provider = v?.Provider, base_url = v?.BaseUrl, model = v?.Model,
            language = v?.Language, timeout_s = v?.Timeout, has_secret = v?.Secret is not null,
            fingerprint = v?.Secret is { } key ? "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..12] : null,
            source = v is null ? null : "stored", allow_private_network = v?.AllowPrivate ?? false, env_managed_url = false, @checked, removed };
    }
}
