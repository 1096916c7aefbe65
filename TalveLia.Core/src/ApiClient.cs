/*
 * The HTTPS client of one TalveLia server profile. Every call goes to <base>/api/v1/<route> with
 * the profile's bearer token through one HttpClient owned by the instance. A non-2xx answer becomes
 * ApiException (status, code, next_index, detail); a malformed or oversized body becomes
 * InvalidDataException; network errors and HttpClient timeouts propagate unchanged. Callers
 * compare instances by reference to drop stale results, so this stays a class.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalveLia.Core;

public sealed class ApiClient : IVoiceConfigClient, IDisposable
{
    /// <summary>
    /// 16 MiB, 16,777,216 bytes, checked by ReadBoundedAsync against both the declared
    /// Content-Length and the bytes actually read. A server that omits or understates the length
    /// still cannot grow the buffer past it.
    /// </summary>
    private const int MaxBody = 16 * 1024 * 1024;
    /// <summary>
    /// Web defaults name properties in camelCase and match case-insensitively on read. Single-word
    /// record fields map by themselves, while multi-word ones need JsonPropertyName.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// An empty 2xx body is deserialized from these bytes. A body-less success then yields an empty
    /// object, such as a JsonElement with no properties, instead of a JsonException.
    /// </summary>
    private static readonly byte[] EmptyObject = "{}"u8.ToArray();
    // Page paths: lowercase route segments, then id-like segments, then an optional plain query.
    // No dots in the path, so "." and ".." cannot climb out of api/v1/.
    private static readonly Regex PagePath = new("^[a-z][a-z0-9_-]*(/[A-Za-z0-9_-]{1,200})*(\\?[A-Za-z0-9_.%=&-]{0,1000})?\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts only the exact project launch route with the wait flag, for example
    /// "workspace/projects/p_1/launch?wait_for_session=true". Any other query, extra segment or
    /// trailing text fails because of \z.
    /// </summary>
    private static readonly Regex ProjectLaunch = new("^workspace/projects/[A-Za-z0-9_-]{1,200}/launch\\?wait_for_session=true\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// The cli must be one of the four listed names, and the id is 1 to 200 letters, digits,
    /// underscores or hyphens. "sessions/kimi/abc-1/interrupt" passes;
    /// "sessions/mimo/abc/interrupt" fails.
    /// </summary>
    private static readonly Regex Interrupt = new("^sessions/(codex|claude|kimi|fevm)/[A-Za-z0-9_-]{1,200}/interrupt\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Created in the constructor with the bearer header already set, used by every request and
    /// released only by Dispose.
    /// </summary>
    private readonly HttpClient http;

    public ApiClient(ServerProfile profile, string token)
    {
        // A null profile throws ArgumentNullException, separate from the ArgumentException for a
        // bad token.
        ArgumentNullException.ThrowIfNull(profile);
        // A header cannot carry control characters; reject here so every caller's ArgumentException
        // branch reports it instead of the first request failing.
        if (string.IsNullOrWhiteSpace(token) || token.Any(char.IsControl)) throw new ArgumentException("Укажите API-токен профиля.");
        // The token is validated before trimming, so tabs or newlines are rejected rather than
        // trimmed. A token such as " abc " passes and is stored as "abc".
        Profile = profile;
        Token = token.Trim();
        // 60 s covers a transcription of ~65 s audio; polls are short.
        http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        // Set on the default headers, so every request this instance sends carries the same bearer
        // token without per-call code.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
    }

    /// <summary>
    /// SendAsync builds each request URL from this profile through Endpoint.
    /// </summary>
    public ServerProfile Profile { get; }
    public string Token { get; }

    /// <summary>A server file path the client may show or insert: absolute, one line, bounded.</summary>
    public static void ValidatePath(string path)
    {
        // The empty check comes first so path[0] cannot throw. "/srv/a.txt" passes, while
        // "srv/a.txt", a 4097-character path and a path containing a newline fail.
        if (string.IsNullOrEmpty(path) || path[0] != '/' || path.Length > 4096 || path.Any(char.IsControl))
            throw new ArgumentException("Недопустимый путь к файлу на сервере.");
    }

    /// <summary>Relative to api/v1/, query included.</summary>
    public static bool IsGoProjectLaunch(string path) => ProjectLaunch.IsMatch(path);
    /// <summary>
    /// GoInterruptAsync uses this as its gate, so callers can test a path before offering the
    /// action.
    /// </summary>
    public static bool IsGoInterrupt(string path) => Interrupt.IsMatch(path);

    // Sessions and workspace.
    public async Task<SessionInfo[]> SessionsAsync(CancellationToken ct) =>
        (await SendAsync<SessionPage>(HttpMethod.Get, "sessions", null, ct)).Sessions ?? [];
    /// <summary>
    /// Returned as raw JsonElement, so the caller reads whatever fields the server sends.
    /// </summary>
    public Task<JsonElement> SessionDetailsAsync(SessionInfo session, CancellationToken ct) =>
        SendAsync<JsonElement>(HttpMethod.Get, Route(session), null, ct);
    /// <summary>
    /// The action name passes through ServerProfile.Segment like the ids, and a null body becomes
    /// an empty object, so the POST always carries JSON.
    /// </summary>
    public Task SessionActionAsync(SessionInfo session, string action, object? body, CancellationToken ct) =>
        SendAsync<JsonElement>(HttpMethod.Post, Route(session) + "/" + ServerProfile.Segment(action), body ?? new { }, ct);
    /// <summary>
    /// Sends the same request as FleetStateAsync, with its result discarded.
    /// </summary>
    public Task SetSessionStateAsync(string cli, string sessionId, bool hidden, bool archived, CancellationToken ct, bool? standby = null) =>
        FleetStateAsync(cli, sessionId, hidden, archived, ct, standby);
    /// <summary>
    /// A null projectId is still sent, as JSON null, because the Web defaults do not drop null
    /// properties.
    /// </summary>
    public Task AssignSessionAsync(string cli, string sessionId, string? projectId, CancellationToken ct) =>
        SendAsync<JsonElement>(HttpMethod.Post, "workspace/" + Route(cli, sessionId) + "/project", new { project_id = projectId }, ct);
    /// <summary>Types the quoted paths into the terminal without Enter.</summary>
    public Task InsertPathsAsync(SessionContext session, IReadOnlyList<string> paths, CancellationToken ct, string? prefix = null) =>
        SendAsync<JsonElement>(HttpMethod.Post, Route(session.Cli, session.SessionId) + "/input", new { text = PathInsertText.Format(paths, prefix), submit = false }, ct);
    public Task<JsonElement> StatusAsync(CancellationToken ct) => SendAsync<JsonElement>(HttpMethod.Get, "status", null, ct);
    public Task<WorkspaceSnapshot> WorkspaceAsync(CancellationToken ct) => SendAsync<WorkspaceSnapshot>(HttpMethod.Get, "workspace", null, ct);
    /// <summary>
    /// A null id creates: it POSTs to the project collection. Any other id PUTs to that project's
    /// route. Both send the same body.
    /// </summary>
    public Task<WorkspaceProject> SaveProjectAsync(string? projectId, ProjectDraft draft, CancellationToken ct) =>
        SendAsync<WorkspaceProject>(projectId is null ? HttpMethod.Post : HttpMethod.Put,
            projectId is null ? "workspace/projects" : "workspace/projects/" + ServerProfile.Segment(projectId),
            new { name = draft.Name, cwd = draft.Cwd, obsidian_refs = draft.ObsidianRefs, context = draft.Context, parent_id = draft.ParentId,
                bold = draft.Bold, color = draft.Color, icon = draft.Icon, create_directory = draft.CreateDirectory }, ct);
    /// <param name="cwd">A folder inside the project (a pinned folder); null starts in the project's own.</param>
    public Task<WorkspaceLaunch> LaunchProjectAsync(string projectId, string cli, string prompt, CancellationToken ct, string? cwd = null) =>
        SendAsync<WorkspaceLaunch>(HttpMethod.Post, "workspace/projects/" + ServerProfile.Segment(projectId) + "/launch?wait_for_session=true", new { cli, prompt, cwd }, ct);
    /// <summary>
    /// The flag is spelled "true" or "false" by hand because bool.ToString would give "True" or
    /// "False" in the query.
    /// </summary>
    public Task<TrainingDashboard> TrainingAsync(SessionInfo session, bool examples, CancellationToken ct) =>
        SendAsync<TrainingDashboard>(HttpMethod.Get, Route(session) + "/training?examples=" + (examples ? "true" : "false"), null, ct);

    // Git.
    public Task<GitSnapshot> GitSnapshotAsync(SessionInfo session, bool full, CancellationToken ct) =>
        SendAsync<GitSnapshot>(HttpMethod.Get, Route(session) + "/git?diff=" + (full ? "true" : "false"), null, ct);

    // Fleet page proxy.
    public Task<JsonElement> FleetReadAsync(string relativePath, CancellationToken ct) =>
        SendAsync<JsonElement>(HttpMethod.Get, PageRoute(relativePath), null, ct);
    /// <summary>
    /// When standby is null the property is left out rather than sent as null. The cast to object
    /// gives the two anonymous shapes a common type for the conditional.
    /// </summary>
    public Task<JsonElement> FleetStateAsync(string cli, string id, bool hidden, bool archived, CancellationToken ct, bool? standby = null) =>
        SendAsync<JsonElement>(HttpMethod.Post, "workspace/" + Route(cli, id) + "/state",
            standby is { } value ? new { hidden, archived, standby = value } : (object)new { hidden, archived }, ct);
    /// <summary>
    /// Unlike InsertPathsAsync, this sets submit to true, so the text is entered as well as typed.
    /// </summary>
    public Task<JsonElement> FleetInputAsync(string cli, string id, string text, CancellationToken ct) =>
        SendAsync<JsonElement>(HttpMethod.Post, Route(cli, id) + "/input", new { text, submit = true }, ct);

    // Go pages.
    public Task<JsonElement> GoReadAsync(string path, CancellationToken ct) =>
        SendAsync<JsonElement>(HttpMethod.Get, PageRoute(path), null, ct);
    /// <summary>Answers the launch record: {launch_id, cli, status, session_id, window, error}.</summary>
    public Task<JsonElement> GoLaunchAsync(string cli, string prompt, CancellationToken ct) =>
        SendAsync<JsonElement>(HttpMethod.Post, "launch?wait_for_session=true", new { cli, prompt }, ct);
    /// <summary>
    /// The path is sent as given only after matching ProjectLaunch. A mismatch throws
    /// ArgumentException at the call itself, before any Task exists.
    /// </summary>
    public Task<JsonElement> GoLaunchProjectAsync(string path, string cli, string prompt, CancellationToken ct) =>
        IsGoProjectLaunch(path) ? SendAsync<JsonElement>(HttpMethod.Post, path, new { cli, prompt }, ct) : throw new ArgumentException("Недопустимый путь запуска.");
    /// <summary>
    /// Same gate as GoLaunchProjectAsync, using the Interrupt pattern, with an empty JSON object as
    /// the body.
    /// </summary>
    public Task<JsonElement> GoInterruptAsync(string path, CancellationToken ct) =>
        IsGoInterrupt(path) ? SendAsync<JsonElement>(HttpMethod.Post, path, new { }, ct) : throw new ArgumentException("Недопустимый путь прерывания.");
    /// <summary>The Go page's catch-all POST: only session input (or open, as GoWindow does) passes.</summary>
    public Task<JsonElement> GoWriteAsync(string path, string text, CancellationToken ct)
    {
        // An open path is checked by rewriting its tail. For example, "sessions/codex/abc/open"
        // becomes "sessions/codex/abc/" + "input", so the same input parser validates both forms.
        var open = path.EndsWith("/open", StringComparison.Ordinal);
        // A path that does not parse, or that parses to any action other than input, is rejected
        // before a request is sent.
        if (!FleetPostRoute.TryParse(open ? path[..^4] + "input" : path, out var route) || route.Action != "input")
            throw new ArgumentException("Недопустимый путь запроса.");
        // An open request ignores text and continues the session. Otherwise the text is submitted
        // with submit set to true.
        return open ? GoContinueAsync(route.Cli, route.Id, ct) : FleetInputAsync(route.Cli, route.Id, text, ct);
    }
    public Task<JsonElement> GoContinueAsync(string cli, string id, CancellationToken ct) =>
        SendAsync<JsonElement>(HttpMethod.Post, Route(cli, id) + "/open", new { }, ct);

    // Agents and their install/login operations.
    public Task<AgentCatalog> AgentsAsync(CancellationToken ct) => SendAsync<AgentCatalog>(HttpMethod.Get, "agents", null, ct);
    public Task<CurrentAgentOperation> CurrentAgentOperationAsync(CancellationToken ct) =>
        SendAsync<CurrentAgentOperation>(HttpMethod.Get, "agents/operations/current", null, ct);
    public Task<AgentOperation> AgentOperationAsync(string operationId, CancellationToken ct) =>
        SendAsync<AgentOperation>(HttpMethod.Get, "agents/operations/" + ServerProfile.Segment(operationId), null, ct);
    /// <summary>
    /// The request id is validated before any network call, so a bad id throws without contacting
    /// the server.
    /// </summary>
    public Task<AgentOperation> StartAgentOperationAsync(string agentId, string action, string requestId, string? email, string? region, bool force, CancellationToken ct)
    {
        AgentCatalogRules.ValidateRequestId(requestId);
        return SendAsync<AgentOperation>(HttpMethod.Post, "agents/" + ServerProfile.Segment(agentId) + "/operations",
            new { action, request_id = requestId, email, region, force }, ct);
    }
    /// <summary>
    /// The server's answer is parsed as JsonElement and then discarded.
    /// </summary>
    public Task SendAgentCodeAsync(string operationId, string code, CancellationToken ct) =>
        SendAsync<JsonElement>(HttpMethod.Post, "agents/operations/" + ServerProfile.Segment(operationId) + "/code", new { code }, ct);
    public Task<AgentOperation> CancelAgentOperationAsync(string operationId, CancellationToken ct) =>
        SendAsync<AgentOperation>(HttpMethod.Post, "agents/operations/" + ServerProfile.Segment(operationId) + "/cancel", new { }, ct);
    public Task<JsonElement> AgentMapAsync(SessionInfo session, CancellationToken ct) =>
        SendAsync<JsonElement>(HttpMethod.Get, Route(session) + "/agent-map", null, ct);

    // Voice.
    public Task<VoiceTranscript> TranscribeAsync(byte[] wav, string preset, CancellationToken ct)
    {
        // The preset is validated first and then escaped with Uri.EscapeDataString in the query
        // string.
        VoiceDraft.ValidatePreset(preset);
        // The WAV bytes go out as raw HttpContent with an audio/wav type; SendAsync sends
        // HttpContent as is rather than as JSON.
        var audio = new ByteArrayContent(wav);
        audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        return SendAsync<VoiceTranscript>(HttpMethod.Post, "voice/transcribe?preset=" + Uri.EscapeDataString(preset), audio, ct);
    }
    public async Task<VoiceConfigSnapshot> GetVoiceConfigAsync(CancellationToken ct = default) =>
        VoiceConfigContract.ParseSnapshot(await SendAsync<JsonElement>(HttpMethod.Get, VoiceConfigContract.ConfigEndpoint, null, ct));
    /// <summary>
    /// currentState is not sent: the server keeps or drops the stored secret itself when the
    /// provider or endpoint changes.
    /// </summary>
    public async Task<VoiceConfigSnapshot> SaveVoiceConfigAsync(VoiceProviderDraft draft, bool check = true, VoiceConfigSnapshot? currentState = null, CancellationToken ct = default) =>
        VoiceConfigContract.ParseSnapshot(await SendAsync<JsonElement>(HttpMethod.Put, VoiceConfigContract.ConfigEndpoint, VoiceConfigContract.BuildPutPayload(draft, check), ct));
    /// <summary>
    /// The answer is parsed into a check result by VoiceConfigContract.ParseTestResponse, not into
    /// a snapshot like the other voice calls.
    /// </summary>
    public async Task<VoiceConnectionCheckResult> TestVoiceConfigAsync(VoiceProviderDraft draft, VoiceConfigSnapshot? currentState = null, CancellationToken ct = default) =>
        VoiceConfigContract.ParseTestResponse(await SendAsync<JsonElement>(HttpMethod.Post, VoiceConfigContract.TestEndpoint, VoiceConfigContract.BuildTestPayload(draft), ct));
    public async Task<VoiceConfigSnapshot> DeleteVoiceConfigAsync(CancellationToken ct = default) =>
        VoiceConfigContract.ParseSnapshot(await SendAsync<JsonElement>(HttpMethod.Delete, VoiceConfigContract.ConfigEndpoint, null, ct));

    // Onboarding and managed rental.
    public Task<JsonElement> OnboardingStatusAsync(CancellationToken ct) => SendAsync<JsonElement>(HttpMethod.Get, "onboarding/status", null, ct);
    public Task<JsonElement> RentalConfigAsync(CancellationToken ct) => SendAsync<JsonElement>(HttpMethod.Get, "onboarding/rental/config", null, ct);
    public Task<JsonElement> CreateRentalQuoteAsync(string profileId, string region, string segment, CancellationToken ct) =>
        SendAsync<JsonElement>(HttpMethod.Post, "onboarding/rental/quote", new { profile_id = profileId, region, segment }, ct);
    /// <summary>
    /// RequestedMode Permanent maps to "permanent", and every other mode is sent as "demo".
    /// </summary>
    public Task<JsonElement> CreateRentalAsync(ManagedRentalConfirmation confirmation, CancellationToken ct) =>
        SendAsync<JsonElement>(HttpMethod.Post, "onboarding/rental", new
        {
            quote_id = confirmation.QuoteId, request_id = confirmation.RequestId,
            tier = confirmation.RequestedMode == ManagedRentalPlanMode.Permanent ? "permanent" : "demo",
            region = confirmation.Region, config_summary = confirmation.ConfigSummary, company = confirmation.Company, https_mode = confirmation.HttpsMode,
            confirm_cost_and_ttl = confirmation.ConfirmCostAndTtl, confirm_delete_on_expiry = confirmation.ConfirmDeleteOnExpiry
        }, ct);
    public Task<JsonElement> GetRentalAsync(string id, CancellationToken ct) =>
        SendAsync<JsonElement>(HttpMethod.Get, "onboarding/rental/" + ServerProfile.Segment(id), null, ct);
    public Task<JsonElement> DeleteRentalAsync(string id, CancellationToken ct) =>
        SendAsync<JsonElement>(HttpMethod.Delete, "onboarding/rental/" + ServerProfile.Segment(id), null, ct);
    public Task<JsonElement> UpgradeRentalPermanentAsync(string id, string requestId, bool confirm, CancellationToken ct) =>
        SendAsync<JsonElement>(HttpMethod.Post, "onboarding/rental/" + ServerProfile.Segment(id) + "/upgrade", new { request_id = requestId, confirm }, ct);
    public Task<JsonElement> ClaimRentalTokenAsync(string id, CancellationToken ct) =>
        SendAsync<JsonElement>(HttpMethod.Post, "onboarding/rental/" + ServerProfile.Segment(id) + "/claim", new { }, ct);

    // Handoff and Telegram mirror.
    public Task<HandoffReceipt> HandoffAsync(SessionInfo source, string targetCli, CancellationToken ct) =>
        SendAsync<HandoffReceipt>(HttpMethod.Post, Route(source) + "/handoff", new { target_cli = targetCli }, ct);
    public Task<HandoffStatus> HandoffStatusAsync(string handoffId, CancellationToken ct) =>
        SendAsync<HandoffStatus>(HttpMethod.Get, "handoffs/" + ServerProfile.Segment(handoffId), null, ct);
    public Task<TelegramMirrorStatus> TelegramMirrorAsync(SessionInfo session, CancellationToken ct) =>
        SendAsync<TelegramMirrorStatus>(HttpMethod.Post, Route(session) + "/telegram", new { }, ct);
    public Task<TelegramMirrorStatus> TelegramMirrorStatusAsync(SessionInfo session, CancellationToken ct) =>
        SendAsync<TelegramMirrorStatus>(HttpMethod.Get, Route(session) + "/telegram", null, ct);

    // Server load, results, uploads.
    public async Task<ServerLoadSnapshot?> ServerLoadAsync(CancellationToken ct) =>
        ServerLoadSnapshot.FromJson(await SendAsync<JsonElement>(HttpMethod.Get, "servers/load", null, ct));
    public Task<SessionResults> ResultsAsync(SessionInfo session, CancellationToken ct) =>
        SendAsync<SessionResults>(HttpMethod.Get, Route(session) + "/results", null, ct);
    /// <summary>
    /// The offset is clamped at zero, so -5 is sent as 0; the item id passes through Segment.
    /// </summary>
    public Task<SessionResultPage> ReadResultAsync(SessionInfo session, SessionResultItem item, long offset, CancellationToken ct) =>
        SendAsync<SessionResultPage>(HttpMethod.Get, Route(session) + "/results/" + ServerProfile.Segment(item.Id) + "?offset=" + Math.Max(0, offset), null, ct);
    public Task<UploadCreated> CreateUploadAsync(string name, string mime, long size, CancellationToken ct) =>
        SendAsync<UploadCreated>(HttpMethod.Post, "uploads", new { name, mime, size }, ct);
    /// <summary>
    /// The chunk index is appended as a plain integer path segment after the upload id.
    /// </summary>
    public Task<ChunkReceipt> UploadChunkAsync(string uploadId, int index, ReadOnlyMemory<byte> chunk, CancellationToken ct)
    {
        var content = new ReadOnlyMemoryContent(chunk);
        // Sent as raw octet-stream content, so SendAsync does not JSON-encode it.
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return SendAsync<ChunkReceipt>(HttpMethod.Put, "uploads/" + ServerProfile.Segment(uploadId) + "/chunks/" + index, content, ct);
    }
    /// <summary>Idempotent on the server; a timeout surfaces as TaskCanceledException with the caller's token untouched.</summary>
    public Task<UploadCompleted> CompleteAsync(string uploadId, string sha256, CancellationToken ct) =>
        SendAsync<UploadCompleted>(HttpMethod.Post, "uploads/" + ServerProfile.Segment(uploadId) + "/complete", new { sha256 }, ct);

    /// <summary>
    /// Disposes the owned HttpClient; the instance cannot send afterwards.
    /// </summary>
    public void Dispose() => http.Dispose();

    private static string Route(SessionInfo session) => Route(session.Cli, session.SessionId);
    /// <summary>
    /// Both the cli and the id pass through ServerProfile.Segment, giving "sessions/" + cli + "/" +
    /// id.
    /// </summary>
    private static string Route(string cli, string id) => "sessions/" + ServerProfile.Segment(cli) + "/" + ServerProfile.Segment(id);

    /// <summary>
    /// The null check runs before the regex because Regex.IsMatch throws on null. For example,
    /// "fleet/ab1?x=1" passes, while "fleet/../x" fails because the path part allows no dot.
    /// </summary>
    private static string PageRoute(string path) =>
        path is not null && PagePath.IsMatch(path) ? path : throw new ArgumentException("Недопустимый путь запроса.");

    /// <summary>
    /// The one request path: body is HttpContent as is, any other object is sent as JSON. An empty
    /// 2xx body reads as {}.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string relative, object? body, CancellationToken ct)
    {
        // HttpContent is used directly, and null means no body. Any other object is serialized
        // with its runtime type, so an anonymous object keeps all its properties.
        using var request = new HttpRequestMessage(method, Profile.Endpoint(relative))
        {
            Content = body as HttpContent ?? (body is null ? null : JsonContent.Create(body, body.GetType(), options: Json))
        };
        // ResponseHeadersRead returns once headers arrive, letting ReadBoundedAsync stream the
        // body under its own size cap instead of buffering it whole.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // The body is read before the status check, so error bodies are bounded too and reach
        // Failure.
        var bytes = await ReadBoundedAsync(response.Content, ct);
        if (!response.IsSuccessStatusCode) throw Failure((int)response.StatusCode, bytes);
        try
        {
            // Deserializing the JSON literal null into a reference type gives null, which is
            // turned into InvalidDataException instead of being returned.
            return JsonSerializer.Deserialize<T>(bytes.Length == 0 ? EmptyObject : bytes, Json) is { } value
                ? value : throw new InvalidDataException("Пустой ответ сервера.");
        }
        catch (JsonException ex) { throw new InvalidDataException("Некорректный ответ сервера.", ex); }
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, CancellationToken ct)
    {
        // A declared length over the cap fails before any read. A missing length compares as false
        // here, so such bodies are checked in the loop.
        if (content.Headers.ContentLength > MaxBody) throw new InvalidDataException("Ответ сервера слишком большой.");
        await using var stream = await content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        for (int read; (read = await stream.ReadAsync(chunk, ct)) > 0;)
        {
            // Checked before writing, so the buffer never exceeds MaxBody. For example, at
            // 16,777,000 bytes a read of 81,920 more throws.
            if (buffer.Length + read > MaxBody) throw new InvalidDataException("Ответ сервера слишком большой.");
            buffer.Write(chunk, 0, read);
        }
        // An empty body returns an empty array, which SendAsync reads as {} on success.
        return buffer.ToArray();
    }

    /// <summary>Reads {"error":{code,detail,next_index}}, a bare {"code",...} or {"error":"code"}; anything else keeps the status only.</summary>
    private static ApiException Failure(int status, byte[] bytes)
    {
        // These stay null when the body is not JSON or lacks the fields, and the exception then
        // keeps only the status.
        string? code = null, detail = null; int? next = null;
        try
        {
            // An empty or non-JSON body makes Parse throw JsonException, which the catch below
            // swallows.
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // The root is used itself when there is no "error" property, which covers the bare
            // {"code":...} form.
            var error = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var nested) ? nested : root;
            // For example, {"error":"quota"} gives code "quota" with no detail.
            if (error.ValueKind == JsonValueKind.String) code = error.GetString();
            else if (error.ValueKind == JsonValueKind.Object)
            {
                code = FleetText.String(error, "code", null!);
                // When "detail" yields nothing, "message" is tried.
                detail = FleetText.String(error, "detail", null!) ?? FleetText.String(error, "message", null!);
                // Only a JSON number that fits an int is kept: 3 gives 3, while 3.5 or "3" gives
                // null. The upload loop resumes a 409 at this index.
                if (error.TryGetProperty("next_index", out var index) && index.ValueKind == JsonValueKind.Number && index.TryGetInt32(out var value)) next = value;
            }
        }
        catch (JsonException) { }
        // Returned rather than thrown, so the caller throws it at the point of failure.
        return new ApiException(status, code, next, detail);
    }
}
