using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Renci.SshNet;

namespace TalveLia.Core.OwnServer;

/// <summary>
/// Facade over <see cref="ServerManifestClient"/> + the SSH transport + the <c>install.sh</c>
/// output protocol.
/// </summary>
internal sealed class SshOwnServerInstaller : IOwnServerInstaller
{
    // Upper bound for one installer run's captured event log.
    private const int MaxLogEvents = 20000;

    // Ceiling for one command's captured stdout.
    private const int MaxCaptureChars = 64 * 1024;

    // Cap for the result read-back: keeps a wrong remote path from streaming an arbitrarily large
    // file into memory.
    private const int MaxResultChars = 16 * 1024;

    private readonly ServerManifestClient manifestClient;
    private readonly IRemoteTransport transport;
    private readonly ITrustedHostKeys trustedKeys;

    // The HttpClient the verification probe is sent on.
    private readonly HttpClient verifyHttp;

    // VerifyAsync is retried only on a transient transport failure. An HTTP that answered with a
    // failure status is the server's real verdict and is never retried. Bounded rather than an
    // unbounded loop; the constructor parameters let a test fix both the bound and the wait.
    private readonly int verifyAttempts;
    private readonly TimeSpan cleanupLimit;
    private readonly TimeSpan verifyDelay;

    private readonly object heldGate;
    private int started;

    // The install attempt whose credentials are still in scope for verification; guarded by heldGate.
    private Held? held;

    public SshOwnServerInstaller(
        ServerManifestClient manifestClient,
        IRemoteTransport transport,
        ITrustedHostKeys trustedKeys,
        HttpClient verifyHttp,
        TimeSpan? cleanupTimeout = null,
        int verifyAttempts = 3,
        TimeSpan? verifyRetryDelay = null)
    {
        this.manifestClient = manifestClient;
        this.transport = transport;
        this.trustedKeys = trustedKeys;
        this.verifyHttp = verifyHttp;
        this.verifyAttempts = verifyAttempts;
        this.cleanupLimit = cleanupTimeout ?? TimeSpan.FromSeconds(10);
        this.verifyDelay = verifyRetryDelay ?? TimeSpan.FromSeconds(2);
        this.heldGate = new object();
    }

    public async Task<OwnServerVerification> VerifyAsync(CancellationToken ct)
    {
        // Snapshot taken under the lock. A concurrent TakeConnection or Discard may clear the
        // field, but this probe keeps its own reference.
        Held? held;
        lock (heldGate)
            held = this.held;

        if (held is null)
            return new(false, null, "Нет данных установленного сервера для проверки.");

        string? lastError = null;
        int attempt = 0;
        // Math.Max guarantees at least one probe even when verifyAttempts is zero or negative.
        while (attempt < Math.Max(1, this.verifyAttempts))
        {
            ct.ThrowIfCancellationRequested();
            (bool ok, string? version, string? error, bool transient) = await ProbeOnceAsync(held.Result, ct).ConfigureAwait(false);
            if (ok)
                return new(true, string.IsNullOrWhiteSpace(version) ? held.Result.Version : version, null);

            lastError = error;
            // A non-transient failure ends the loop at once. No delay follows the last attempt.
            // Example: with 3 attempts and the default 2 s delay, a host that keeps failing
            // transiently costs three probes and 4 s of waiting.
            if (!transient)
                break;

            // Cancellable, so Отмена mid-wait stops the retry loop immediately rather than riding
            // out the whole delay.
            if (attempt < this.verifyAttempts - 1)
                await Task.Delay(this.verifyDelay, ct).ConfigureAwait(false);
            attempt++;
        }

        return new(false, null, lastError);
    }

    // One probe of the installed container. `transient` says whether this failure is the kind
    // worth retrying (an exception) rather than the server's own verdict on a probe that ran (an
    // HTTP failure status, or a body that failed verification) — that one is never retried.
    // `version` is carried out separately; `held.Result.Version` is the fallback.
    private async Task<(bool Ok, string? Version, string? Error, bool Transient)> ProbeOnceAsync(InstallResult r, CancellationToken ct)
    {
        using CancellationTokenSource limit = new(cleanupLimit);
        byte[]? healthBytes;
        try
        {
            // The installed server's own status route, asked with the new token: only that server
            // and that token answer it. Url carries no trailing slash.
            using HttpRequestMessage request = new(HttpMethod.Get, r.Url + "/api/v1/status");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", r.Token);
            using HttpResponseMessage response = await verifyHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return (false, null,
                    $"Сервер не ответил на проверку (код {(int)response.StatusCode}). Установка завершена, но убедитесь, что адрес доступен.",
                    false);
            }

            healthBytes = await ReadBoundedAsync(response, limit.Token).ConfigureAwait(false);
            if (!IsJsonObject(healthBytes))
            {
                return (false, null,
                    "Сервер ответил иначе, чем сервер TalveLia. Установка завершена, но проверьте адрес.",
                    false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested && !limit.IsCancellationRequested)
        {
            // Only the caller's cancellation propagates. A probe timeout is caught below as
            // transient.
            throw;
        }
        catch (Exception e) when (e is not OperationCanceledException || limit.IsCancellationRequested)
        {
            return (false, null,
                "Установка завершена, но сервер пока недоступен: проверьте сеть и адрес и нажмите «Повторить».",
                true);
        }

        return (true, ReadVersion(healthBytes), null, false);
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // A hostile server could otherwise answer this verification probe with an unbounded
        // stream and exhaust memory. 64 KiB is far above a health body and far below trouble.
        const int Max = 64 * 1024;
        await using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using MemoryStream buffer = new();
        byte[] chunk = new byte[8 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            buffer.Write(chunk, 0, read);
            // Stops after the read that crosses Max, so the buffer holds at most Max plus one 8
            // KiB chunk. A longer body is cut short and fails the JSON check.
            if (buffer.Length > Max)
                break;
        }

        return buffer.ToArray();
    }

    private static bool IsJsonObject(byte[] body)
    {
        try { using JsonDocument document = JsonDocument.Parse(body); return document.RootElement.ValueKind == JsonValueKind.Object; }
        catch (JsonException) { return false; }
    }

    // The version the just-verified health body reports, or null when the body is unreadable or
    // lacks a `version` string. A null falls back to the installer's own read-back result version.
    private static string? ReadVersion(byte[]? body)
    {
        // An empty or missing body yields null without parsing, since JsonDocument.Parse rejects
        // empty input.
        if (body is null || body.Length == 0)
            return null;

        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            // An array or scalar root has no properties to look up.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return null;

            return document.RootElement.TryGetProperty("version", out JsonElement value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public OwnServerConnection TakeConnection()
    {
        Held? held;
        lock (heldGate)
        {
            held = this.held;
            // Handing over clears the held result, so a second TakeConnection throws.
            this.held = null;
        }

        if (held is null)
            throw new OwnServerException("save", "Нет данных установленного сервера для сохранения.");

        return new(held.Company, held.Result.Url, held.Result.Token);
    }

    public void Discard()
    {
        lock (heldGate)
            held = null;
    }

    /// <summary>
    /// Pairs the read-back result with the company name, trimmed when the result was stored.
    /// </summary>
    private sealed class Held
    {
        public Held(InstallResult result, string company)
        {
            Result = result;
            Company = company;
        }

        public InstallResult Result { get; }

        public string Company { get; }
    }

    /// <summary>One install attempt over its own fresh connection, so concurrent attempts share no mutable state.</summary>
    private sealed class Run
    {
        private readonly SshOwnServerInstaller owner;
        private readonly OwnServerRequest request;
        private readonly SshSecrets secrets;
        private readonly Func<InstallEvent.HostKey, CancellationToken, Task<bool>> confirmHostKey;
        private readonly SynchronizationContext? context;
        private readonly ChannelWriter<InstallEvent> output;
        private readonly string host;
        private readonly int port;
        private readonly string user;
        private readonly LogRedactor redactor;

        private InstallEvent.Failed? failure;     // first failure wins; later events are noise from a dying connection
        private InstallEvent.Succeeded? success;
        private bool stepSeen;                    // a bash-body install.sh emits no APLO-STEP, so no APLO-STEP means not to suggest `-t`
        private string? resultPath;               // set by a trusted APLO-RESULT-FILE line, read back after a clean exit
        private int logCount;
        private IRemoteShell? shell;
        private string? tempDir;
        private PrivilegeMode mode;
        private bool cancelled;

        public Run(
            SshOwnServerInstaller owner,
            OwnServerRequest request,
            SshSecrets secrets,
            Func<InstallEvent.HostKey, CancellationToken, Task<bool>> confirmHostKey,
            SynchronizationContext? context,
            ChannelWriter<InstallEvent> output)
        {
            this.owner = owner;
            this.request = request;
            this.secrets = secrets;
            this.confirmHostKey = confirmHostKey;
            this.context = context;
            this.output = output;

            // Host and user are trimmed once here and reused for connecting, prompts and
            // trusted-key lookups.
            host = request.Host.Trim();
            port = request.Port;
            user = request.Username.Trim();
            redactor = new(secrets.RedactionSecrets);
        }

        /// <summary>
        /// TryWrite on an unbounded channel fails only after TryComplete, so events emitted after
        /// completion are silently dropped.
        /// </summary>
        private void Emit(InstallEvent e) => output.TryWrite(e);

        private void Fail(string id, string text) => failure ??= new(id, text);

        /// <summary>Runs the whole install. Returns <c>true</c> when the user cancelled. Never throws.</summary>
        public async Task<bool> RunAsync(CancellationToken ct)
        {
            try
            {
                try { await BodyAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { cancelled = true; }
                catch (OwnServerException e) { Fail(e.Id, e.Message); }
                catch (Exception e) { Fail("internal", "Непредвиденная ошибка установки (" + e.GetType().Name + "). Повторите попытку."); }
            }
            finally
            {
                // Cleanup runs before the final event is emitted, so a reader never sees Succeeded
                // or Failed while the remote temp dir and session are still open.
                try { await CleanupAsync().ConfigureAwait(false); }
                finally
                {
                    // Placed in the inner finally so the secrets are disposed even if cleanup
                    // throws.
                    secrets.Dispose();
                    if (!cancelled)
                    {
                        if (failure is not null) Emit(failure);
                        else if (success is not null) Emit(success);
                    }

                    // Completing last means the reader's loop ends only after the final event is
                    // queued. Any later TryWrite is dropped.
                    output.TryComplete();
                }
            }

            // ReadResultAsync may have stored a result before the cancel arrived, and that result
            // must not outlive the abandoned attempt.
            if (cancelled)
                owner.Discard(); // the user abandoned the attempt; drop any held result
            return cancelled;
        }

        private async Task BodyAsync(CancellationToken ct)
        {
            string? invalid = OwnServerValidation.Validate(request);
            if (invalid is not null)
                throw new OwnServerException("arguments", invalid);

            Emit(new InstallEvent.Preparing("manifest", "Проверяю последнюю версию сервера TalveLia"));
            ServerManifest manifest = await owner.manifestClient.FetchAsync(ct).ConfigureAwait(false);

            Emit(new InstallEvent.Preparing("download", "Скачиваю установщик " + manifest.Version + " и проверяю контрольную сумму"));
            byte[] installer = await owner.manifestClient.DownloadInstallerAsync(manifest, ct).ConfigureAwait(false);

            // Stored in the field before the privilege probe, so CleanupAsync disposes the session
            // even if a later step throws.
            IRemoteShell sh = shell = await OpenShellAsync(ct).ConfigureAwait(false);
            mode = await DetectPrivilegeAsync(sh, ct).ConfigureAwait(false);

            Emit(new InstallEvent.Preparing("upload", "Загружаю установщик на сервер"));
            string dir = await UploadInstallerAsync(sh, installer, manifest, ct).ConfigureAwait(false);

            Emit(new InstallEvent.Preparing("install", "Запускаю установку"));
            await RunInstallerAsync(sh, dir, manifest, ct).ConfigureAwait(false);
            if (failure is not null)
                return; // the install itself failed; nothing to read back

            await ReadResultAsync(sh, manifest, ct).ConfigureAwait(false);
        }

        private async Task<IRemoteShell> OpenShellAsync(CancellationToken ct)
        {
            // Null on first contact. It is passed to the transport and carried in the prompt as
            // the previously confirmed key.
            string? previous = await owner.trustedKeys.GetAsync(host, port).ConfigureAwait(false);
            Emit(new InstallEvent.Preparing("connect", $"Подключаюсь к {host}:{port}"));

            ConnectOutcome outcome = await owner.transport.ConnectAsync(host, port, user, secrets, previous, ct).ConfigureAwait(false);
            if (outcome is ConnectOutcome.UntrustedKey untrusted)
            {
                UntrustedHostKey key = untrusted.Key;
                InstallEvent.HostKey prompt = new(host, port, key.Fingerprint, key.KeyType, previous);
                Emit(prompt);

                if (!await AskAsync(prompt, ct).ConfigureAwait(false))
                    throw new OwnServerException("hostkey", "Отпечаток ключа сервера не подтверждён. Подключение отменено.");

                // Stored before the second connect, so a later run against the same host and port
                // finds it in GetAsync and skips the prompt.
                await owner.trustedKeys.RememberAsync(host, port, key.Fingerprint).ConfigureAwait(false);
                Emit(new InstallEvent.Preparing("login", "Отпечаток подтверждён, выполняю вход"));

                // The retry pins the fingerprint the user just confirmed. Any other key now aborts
                // instead of prompting again.
                outcome = await owner.transport.ConnectAsync(host, port, user, secrets, key.Fingerprint, ct).ConfigureAwait(false);
                if (outcome is ConnectOutcome.UntrustedKey)
                    throw new OwnServerException("hostkey", "Ключ сервера изменился во время подключения. Подключение прервано.");
            }
            else
            {
                // Matched the key this installation confirmed before.
                Emit(new InstallEvent.Preparing("login", "Ключ сервера совпал с подтверждённым ранее, выполняю вход"));
            }

            // Any outcome other than UntrustedKey is cast to Connected. Another kind throws
            // InvalidCastException and is reported as an internal error.
            return ((ConnectOutcome.Connected)outcome).Shell;
        }

        // The trust callback is async; re-entering the posting synchronization context keeps any
        // UI-thread affinity it relies on.
        private async Task<bool> AskAsync(InstallEvent.HostKey key, CancellationToken ct)
        {
            try
            {
                if (context is null)
                    return await confirmHostKey(key, ct).ConfigureAwait(false);

                // Continuations run asynchronously, so completing this source on the context's
                // thread does not run the rest of the install inline there.
                TaskCompletionSource<bool> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
                using CancellationTokenRegistration reg = ct.Register(() => tcs.TrySetCanceled(ct));
                context.Post(
                    async _ =>
                    {
                        // There is no ConfigureAwait(false) here, so the callback resumes on the
                        // posted context. Exceptions are caught because nothing awaits this async
                        // lambda.
                        try { tcs.TrySetResult(await confirmHostKey(key, ct)); }
                        catch (Exception e) { tcs.TrySetException(e); }
                    },
                    null);
                return await tcs.Task.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                return false; // a failed prompt counts as a refusal, never as consent
            }
        }

        private async Task<PrivilegeMode> DetectPrivilegeAsync(IRemoteShell sh, CancellationToken ct)
        {
            Captured id = await CapturedAsync(sh, "id -u", null, ct).ConfigureAwait(false);
            // A non-zero exit or non-numeric output, including empty output, is treated as a
            // failure, never as a guess at the privilege level.
            if (id.Exit != 0 || !int.TryParse(id.Stdout.Trim(), out int uid))
                throw new OwnServerException("privilege", "Не удалось определить права пользователя «" + user + "» на сервере.");

            if (uid == 0)
                return PrivilegeMode.Root;

            Emit(new InstallEvent.Preparing("privilege", "Пользователь «" + user + "» не root: проверяю sudo"));

            // The no-password probe runs first, so the SSH password is written to sudo's stdin
            // only when that is needed.
            Captured noPassword = await CapturedAsync(sh, RemoteCommands.Probe(PrivilegeMode.SudoNoPassword), null, ct).ConfigureAwait(false);
            if (noPassword.Exit == 0)
                return PrivilegeMode.SudoNoPassword;

            // `-S` probing is only meaningful when the supplied secret actually looks like a sudo
            // password would: a publickey login provides none, so resolve straight to a failure.
            if (secrets.IsPassword)
            {
                Captured withPassword = await CapturedAsync(sh, RemoteCommands.Probe(PrivilegeMode.SudoPassword), PrivilegeMode.SudoPassword, ct).ConfigureAwait(false);
                if (withPassword.Exit == 0)
                    return PrivilegeMode.SudoPassword;
            }

            throw new OwnServerException(
                "privilege",
                secrets.IsPassword
                    ? "Для установки нужен root или sudo: sudo не принял пароль SSH пользователя «" + user + "». Войдите как root либо дайте пользователю право sudo с тем же паролем."
                    : "Для установки нужен root или sudo без пароля: у пользователя «" + user + "» его нет. Войдите как root либо разрешите пользователю sudo без пароля.");
        }

        private async Task<string> UploadInstallerAsync(IRemoteShell sh, byte[] bytes, ServerManifest manifest, CancellationToken ct)
        {
            Captured made = await CapturedAsync(sh, RemoteCommands.MakeTempDir(), null, ct).ConfigureAwait(false);
            string dir = made.Stdout.Trim();
            // tempDir is recorded only after the path passes IsSafeTempDir, so cleanup never runs
            // against an unchecked path.
            if (made.Exit != 0 || !RemoteCommands.IsSafeTempDir(dir))
                throw new OwnServerException("upload", "Не удалось создать временный каталог на сервере.");

            tempDir = dir;

            Captured uploaded = await CapturedAsync(sh, RemoteCommands.Upload(dir), null, ct, stdin: bytes).ConfigureAwait(false);
            if (uploaded.Exit != 0)
                throw new OwnServerException("upload", "Не удалось загрузить установщик на сервер.");

            // Checks the bytes as they landed on the remote disk, against the same manifest hash
            // used for the download.
            Captured verified = await CapturedAsync(sh, RemoteCommands.VerifySha256(dir, manifest.InstallerSha256), null, ct).ConfigureAwait(false);
            if (verified.Exit != 0)
                throw new OwnServerException("installer_sha256", "Установщик на сервере не прошёл проверку sha256sum: файл повреждён при передаче. Повторите попытку.");

            return dir;
        }

        private async Task RunInstallerAsync(IRemoteShell sh, string dir, ServerManifest manifest, CancellationToken ct)
        {
            string command = RemoteCommands.RunInstaller(mode, dir, RemoteCommands.InstallerArgs(request, manifest));
            int exit = await WithStdinAsync(mode, pw => sh.ExecAsync(command, pw, OnInstallerLine, ct)).ConfigureAwait(false);
            // A failure the installer reported itself takes precedence over the generic exit-code
            // message.
            if (failure is not null)
                return;

            if (exit != 0)
            {
                // `sudo -S` that could not see the supplied password fails without ever running our
                // bash, so it can be mistaken for the real "wrong password" path. Only say that when
                // the installer really did not start — so the hint can never contradict a log the
                // install had already produced.
                Fail(
                    "install",
                    !stepSeen && mode == PrivilegeMode.SudoPassword
                        ? $"Не удалось запустить установщик через sudo (код {exit}). Проверьте, что пароль SSH совпадает с паролем sudo."
                        : $"Установщик завершился с ошибкой (код {exit}). Подробности в журнале.");
            }
            else if (resultPath is null)
            {
                Fail("result", "Установщик завершился без файла результата. Подробности в журнале.");
            }
        }

        private void OnInstallerLine(StreamKind stream, string rawLine)
        {
            // Redact BEFORE parsing: a line parsed raw would reach the log un-redacted.
            string line = redactor.Redact(rawLine);
            switch (InstallLineParser.Parse(line, fromStdout: stream == StreamKind.Stdout))
            {
                // Order matters: this guarded case must precede the bare ResultFile case below,
                // which swallows every later one.
                case ParsedLine.ResultFile r when resultPath is null:
                    resultPath = r.Path;
                    break;
                case ParsedLine.ResultFile:
                    break; // a second APLO-RESULT-FILE is malformed; the first one stands
                case ParsedLine.Event { Value: InstallEvent.Step step }:
                    // Once a step is seen, a non-zero exit is reported as an installer failure,
                    // never as a sudo password problem.
                    stepSeen = true;
                    Emit(step);
                    break;
                case ParsedLine.Event { Value: InstallEvent.Failed f }:
                    Fail(f.Id, f.Text);
                    break;
                case ParsedLine.Event { Value: InstallEvent.Log log }:
                    if (logCount < MaxLogEvents)
                    {
                        logCount++;
                        Emit(log);
                    }
                    else if (logCount == MaxLogEvents)
                    {
                        // One marker, not a hundred thousand: the cap exists so a runaway installer
                        // output cannot flood an unbounded channel.
                        logCount++;
                        Emit(new InstallEvent.Log("… журнал слишком длинный, остальные строки не показаны"));
                    }

                    break;
                case ParsedLine.Event other:
                    Emit(other.Value);
                    break;
            }
        }

        private async Task ReadResultAsync(IRemoteShell sh, ServerManifest manifest, CancellationToken ct)
        {
            string? path = resultPath;
            if (path is null)
                return; // every error path set a failure above, so only a clean exit reaches here

            // `cat` is about to run on a remote path the installer named — re-check rather than assume.
            if (!RemoteCommands.IsSafeResultPath(path))
                throw new OwnServerException("result", "Установщик указал недопустимый путь к файлу результата.");

            Emit(new InstallEvent.Preparing("result", "Получаю адрес и токен доступа"));

            // Read with the run's privilege mode, so under SudoPassword the password goes to
            // stdin. Output is capped at MaxResultChars.
            Captured read = await CapturedAsync(sh, RemoteCommands.ReadResult(mode, path), mode, ct, maxChars: MaxResultChars).ConfigureAwait(false);
            if (read.Exit != 0)
                throw new OwnServerException("result", "Не удалось прочитать файл результата на сервере.");

            InstallResult result = InstallResult.Parse(read.Stdout);

            // Held is stored before the token file is removed, so a failed removal never loses the
            // result. A cancel after this point is undone by Discard in RunAsync.
            lock (owner.heldGate)
                owner.held = new(result, request.Company.Trim());

            try
            {
                await CapturedAsync(sh, RemoteCommands.RemoveResult(mode, path), mode, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // The file holds the access token. The install itself succeeded, so dropping this
                // lingering copy is best-effort and never surfaces as a failure.
            }

            // Success is set only once the result is held. The installer's version wins, and the
            // manifest version is the fallback.
            success = new(result.Url, string.IsNullOrWhiteSpace(result.Version) ? manifest.Version : result.Version);
        }

        private async Task<Captured> CapturedAsync(IRemoteShell sh, string command, PrivilegeMode? stdinMode, CancellationToken ct, int maxChars = MaxCaptureChars, byte[]? stdin = null)
        {
            StringBuilder sb = new();
            // The cap is checked before appending, so the last line may overshoot it. Example: at
            // 65,535 chars, a 1,000-char line plus its newline still goes in, leaving 66,536.
            void Capture(StreamKind kind, string line)
            {
                // Stdout only, and bounded: the caller needs a short answer, never an unbounded log.
                if (kind == StreamKind.Stdout && sb.Length < maxChars)
                    sb.Append(line).Append('\n');
            }

            // When stdinMode is given, the stdin argument is ignored and only the password, or
            // nothing, is sent.
            int exit = stdinMode is { } m
                ? await WithStdinAsync(m, pw => sh.ExecAsync(command, pw, Capture, ct)).ConfigureAwait(false)
                : await sh.ExecAsync(command, stdin, Capture, ct).ConfigureAwait(false);
            return new(exit, sb);
        }

        /// <summary>
        /// Runs <paramref name="block"/> with the sudo-password stdin, if any. The encoded buffer
        /// lives only for the await — it is cleared in the <c>finally</c> on every exit path.
        /// </summary>
        private async Task<T> WithStdinAsync<T>(PrivilegeMode m, Func<byte[]?, Task<T>> block)
        {
            // A null password under SudoPassword means nothing is written to stdin.
            char[]? pw = m == PrivilegeMode.SudoPassword ? secrets.Password : null;
            if (pw is null)
                return await block(null).ConfigureAwait(false);

            byte[] bytes = EncodeLine(pw);
            try
            {
                return await block(bytes).ConfigureAwait(false);
            }
            finally
            {
                Array.Clear(bytes);
            }
        }

        private static byte[] EncodeLine(char[] chars)
        {
            // The password as one UTF-8 line; the temporary copy is cleared after encoding.
            char[] line = new char[chars.Length + 1];
            Array.Copy(chars, line, chars.Length);
            // The trailing newline ends the line that sudo -S reads the password from.
            line[^1] = '\n';
            try
            {
                return Encoding.UTF8.GetBytes(line);
            }
            finally
            {
                Array.Clear(line);
            }
        }

        private async Task CleanupAsync()
        {
            // Disposing the shell once the limit passes unblocks a cleanup command that ignores the token.
            IRemoteShell? sh = shell;
            try
            {
                // Only a run that created a temp dir has anything to remove.
                if (sh is not null && tempDir is { } taken)
                {
                    using CancellationTokenSource limit = new(owner.cleanupLimit);
                    using CancellationTokenRegistration unblock = limit.Token.Register(sh.Dispose);
                    try
                    {
                        // When the limit fires, the registration disposes the shell, which ends
                        // this command even if it ignores the token.
                        await sh.ExecAsync(RemoteCommands.Cleanup(taken), null, static (_, _) => { }, limit.Token).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // a leaked temp dir is acceptable; a failure dialog over it is not
                    }
                }
            }
            finally
            {
                // The shell may already have been disposed by the limit registration, so this
                // second dispose is guarded.
                try { sh?.Dispose(); } catch (Exception) { /* best-effort close */ }
            }
        }

        /// <summary>
        /// Stdout converts the builder afresh on every access.
        /// </summary>
        private sealed class Captured
        {
            private readonly StringBuilder stdout;

            public Captured(int exit, StringBuilder stdout)
            {
                Exit = exit;
                this.stdout = stdout;
            }

            public int Exit { get; }

            public string Stdout => stdout.ToString();
        }
    }

    public async IAsyncEnumerable<InstallEvent> InstallAsync(
        OwnServerRequest request,
        Func<InstallEvent.HostKey, CancellationToken, Task<bool>> confirmHostKey,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Enforced on the first MoveNextAsync, not at the call, because an async iterator body
        // only starts running when enumerated. A second enumeration throws even after the first
        // has finished.
        if (Interlocked.Exchange(ref started, 1) != 0)
            throw new InvalidOperationException("SshOwnServerInstaller is single-use");

        // Captured on the caller's thread, so the host-key prompt is posted back to it.
        SynchronizationContext? context = SynchronizationContext.Current;
        Channel<InstallEvent> channel = Channel.CreateUnbounded<InstallEvent>(
            new UnboundedChannelOptions { SingleReader = true });

        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        SshSecrets secrets = SshSecrets.From(request.Auth);
        bool cancelled = false;
        // The worker runs on the thread pool, so its continuations never queue behind the caller's
        // context. Only the host-key prompt is posted back to that context.
        Task<bool> worker = Task.Run(() => new Run(this, request, secrets, confirmHostKey, context, channel.Writer).RunAsync(cts.Token));

        try
        {
            // Reads with the caller's token, while the worker runs on the linked cts. Leaving this
            // loop for any reason cancels the worker in the finally below.
            await foreach (InstallEvent e in channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                yield return e;
        }
        finally
        {
            // If the caller stopped reading, keeping the worker going would hold a live SSH session
            // for a screen that is closing.
            cts.Cancel(); // harmless once the worker is already finishing; interrupts it otherwise
            try
            {
                // Awaiting the worker means enumeration ends only after cleanup has run and the
                // secrets are disposed. Its result is true only when it stopped on cancellation.
                cancelled = await worker.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // the worker reports its own failures through the channel
            }
        }

        // Thrown only when the worker itself stopped on cancellation. In that case the worker
        // never emits a final Succeeded or Failed event.
        if (cancelled)
            throw new OperationCanceledException(ct);
    }
}
