using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using TalveLia.Core;

namespace TalveLia.Desktop;

public partial class MainWindow : Window {
    // How long the helper gets to write its "started" marker; PowerShell start-up under antivirus
    // scanning can take many seconds.
    private static readonly TimeSpan UpdateHandshakeTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Each call either finishes the startup acknowledgement or returns early. The early return at
    /// the readiness check leaves updateStartupClock running so a later tick tries again. Every
    /// other exit stops the clock for good.
    /// </summary>
    private void AcknowledgeUpdateStartup() {
        // Stops the clock without writing anything once there is no receipt path to write, the
        // window is closing, or updateStartupDeadline has passed.
        if (startupUpdateReceipt == null || closing || DateTime.UtcNow > updateStartupDeadline) {
            updateStartupClock.Stop();
            return;
        }
        // Waits until the window is ready, settings are loaded and the terminal's CoreWebView2
        // exists. Returning here without stopping the clock means the receipt is written only once
        // the app is fully usable.
        if (!ready || !settingsLoaded || Terminal.CoreWebView2 == null)
            return;
        try {
            string version = typeof(MainWindow).Assembly.GetName().Version!.ToString(3);
            // The receipt is a small JSON object holding this process id and the running version,
            // written to the path held in startupUpdateReceipt.
            File.WriteAllText(startupUpdateReceipt, JsonSerializer.Serialize(new { pid = Environment.ProcessId, version }));
            Status.Text = $"TalveLia обновлён до {version}. Папка установки: {LaunchFolder}.";
            // Clearing the path makes any later call stop at the first check. ReportLastUpdate
            // also stops skipping its work once this is null.
            startupUpdateReceipt = null;
            updateStartupClock.Stop();
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
            updateStartupClock.Stop();
        }
    }

    /// <summary>
    /// When a downloaded update is already waiting, the button installs it as a manual attempt
    /// instead of checking again.
    /// </summary>
    private async void CheckUpdatesClick(object sender, RoutedEventArgs e) {
        if (pendingUpdateJob != null) {
            TryApplyUpdate(true);
            return;
        }
        await CheckUpdatesAsync(true);
    }

    /// <summary>
    /// Reacts to a channel radio button. The channel is the part of its Tag after the last colon,
    /// so a tag "a:b" is normalized from "b".
    /// </summary>
    private async void UpdateChannelChoice(object sender, RoutedEventArgs e) {
        // syncingView is set while the panel is being filled from settings, so programmatic check
        // changes are ignored here.
        if (syncingView || sender is not RadioButton { Tag: string tag })
            return;
        string channel = UpdateChannels.Normalize(tag.Split(':').Last());
        if (channel == settings.UpdateChannel)
            return;
        // While the installer is being launched, the change is refused and SyncViewPanel puts the
        // radio buttons back to the saved channel.
        if (updateLaunching) {
            SyncViewPanel();
            Status.Text = "Канал можно сменить после завершения запущенной установки.";
            return;
        }
        settings.UpdateChannel = channel;
        // A job downloaded for the previous channel no longer matches and is removed before the
        // new channel is checked.
        DiscardPendingUpdate();
        try {
            // Settings are written only after they have been loaded; before that, the new channel
            // is applied in memory only.
            if (settingsLoaded)
                SecretStore.SaveSettings(settings);
        } catch (IOException) {
            Status.Text = "Канал применён, но не сохранён.";
        }
        Status.Text = "Канал обновлений: " + UpdateChannels.Label(channel) + ".";
        // CheckUpdatesAsync returns at once while updateBusy is set, so a fresh check has to wait
        // out the running one. The running check sees the channel mismatch after its await and
        // stops. The wait polls every 100 ms.
        while (updateBusy && !closing)
            await Task.Delay(100);
        if (!closing)
            await CheckUpdatesAsync(true);
    }

    /// <summary>
    /// The job path is copied first because the field is cleared before the folder is deleted.
    /// Clearing comes first so the banner and TryApplyUpdate stop seeing the update even when
    /// deletion fails.
    /// </summary>
    private void DiscardPendingUpdate() {
        string job = pendingUpdateJob;
        pendingUpdate = null;
        pendingUpdateJob = null;
        updateBanner.OnNewCheckResult(false);
        RefreshUpdateBanner();
        if (job == null)
            return;
        // A folder that cannot be deleted is left for CleanUpdates. It has no result.json, so it
        // is swept once it is more than an hour old.
        try {
            if (Directory.Exists(job))
                Directory.Delete(job, true);
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
        }
    }

    /// <summary>
    /// An error banner with no downloaded job means the check itself failed, so the primary button
    /// reruns the check. The task is not awaited. In every other state the button is a manual
    /// install attempt.
    /// </summary>
    private void UpdateBannerPrimaryClick(object sender, RoutedEventArgs e) {
        if (updateBanner.State == UpdateBannerKind.Error && pendingUpdateJob == null) {
            _ = CheckUpdatesAsync(true);
            return;
        }
        TryApplyUpdate(true);
    }

    /// <summary>
    /// Only the banner is hidden. The pending job stays, so a later automatic or manual attempt can
    /// still install it.
    /// </summary>
    private void UpdateBannerLaterClick(object sender, RoutedEventArgs e) {
        updateBanner.Dismiss();
        RefreshUpdateBanner();
    }

    /// <summary>
    /// Copies the banner model into the controls. An empty or null label hides the matching button,
    /// so a state can show one button, two buttons or none.
    /// </summary>
    private void RefreshUpdateBanner() {
        UpdateBanner.Visibility = updateBanner.Visible ? Visibility.Visible : Visibility.Collapsed;
        UpdateBannerText.Text = updateBanner.Text;
        UpdateBannerPrimary.Content = updateBanner.PrimaryLabel;
        UpdateBannerPrimary.Visibility = string.IsNullOrEmpty(updateBanner.PrimaryLabel) ? Visibility.Collapsed : Visibility.Visible;
        UpdateBannerLater.Content = updateBanner.SecondaryLabel;
        UpdateBannerLater.Visibility = string.IsNullOrEmpty(updateBanner.SecondaryLabel) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Every condition is required, so any dictation, recording, draft, recovery, clipboard work,
    /// connection, profile switch or open owned or modal window blocks installation. A manual
    /// attempt skips only the idle-time policy based on lastUpdateActivity.
    /// </summary>
    private bool UpdateIdle(bool manual) {
        return !closing && !connecting && !profileChanging && !opening && !clipboardBusy &&
            recorder == null && voiceWork.IsCompleted && voiceDraft is null && pendingRecovery is null &&
            OwnedWindows.Count == 0 && !ComponentDispatcher.IsThreadModal &&
            (manual || UpdatePolicy.IdleForAutoInstall(DateTime.UtcNow, lastUpdateActivity));
    }

    /// <summary>
    /// updateBusy allows one check at a time, and the finally block clears it on every exit path,
    /// including the early returns.
    /// </summary>
    private async Task CheckUpdatesAsync(bool manual) {
        if (updateBusy || closing)
            return;
        updateBusy = true;
        lastUpdateCheck = DateTime.UtcNow;
        updateBanner.OnCheckStarted();
        RefreshUpdateBanner();
        try {
            if (manual)
                Status.Text = "Проверка обновлений TalveLia…";
            // The channel is captured before each await. A result that arrives after the user
            // switched channels is dropped rather than stored under the new channel.
            string requestedChannel = settings.UpdateChannel;
            UpdateRelease release = await updateClient.CheckAsync(requestedChannel);
            if (requestedChannel != settings.UpdateChannel)
                return;
            // An assembly without a version counts as 0.0.0, so any published release is treated
            // as newer.
            Version current = typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0, 0);
            if (!release.IsNewerThan(current)) {
                updateBanner.OnNewCheckResult(false);
                RefreshUpdateBanner();
                if (manual)
                    Status.Text = "Установлена актуальная версия TalveLia. Канал: " + UpdateChannels.Label(requestedChannel) + ".";
                return;
            }
            // Old jobs are pruned before a new one is created. Each job lives in its own folder
            // named by a GUID in "N" form, 32 hex digits with no dashes.
            CleanUpdates();
            string job = Path.Combine(UpdatesRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(job);
            try {
                Status.Text = "Загрузка TalveLia " + release.Version + "…";
                string zip = Path.Combine(job, "release.zip");
                await updateClient.DownloadAsync(release, zip);
                if (requestedChannel != settings.UpdateChannel) {
                    Directory.Delete(job, true);
                    return;
                }
                // The archive is unpacked into payload and then deleted, so only the extracted
                // files stay in the job folder.
                await UpdatePackage.ExtractAsync(zip, Path.Combine(job, "payload"), release.Version);
                File.Delete(zip);
                string bundledScript = Path.Combine(job, "payload", "update-app.ps1");
                // The script is taken from the new payload when it ships one, otherwise from the
                // running install. Either way it ends up in the job root, which is where
                // TryApplyUpdate runs it from.
                File.Copy(File.Exists(bundledScript) ? bundledScript : Path.Combine(LaunchFolder, "update-app.ps1"), Path.Combine(job, "update-app.ps1"));
                // The pending fields are set only after every file is in place, so TryApplyUpdate
                // never sees a half-built job.
                pendingUpdate = release;
                pendingUpdateJob = job;
                pendingUpdateChannel = requestedChannel;
                updateAutoInstallGate.OnNewUpdateDownloaded();
                updateBanner.OnNewCheckResult(true);
                RefreshUpdateBanner();
                updateBanner.Ready(release.Version);
                RefreshUpdateBanner();
                // A null remembered folder means the user will be asked for one; the status
                // message tells them which of the two cases applies.
                string remembered = UpdateTarget.Remembered(settings.UpdateFolder, UpdatesRoot);
                Status.Text = remembered == null
                    ? "TalveLia " + release.Version + " скачан. Выберите папку установки — спрошу при простое или нажмите «Проверить обновления…»."
                    : $"TalveLia {release.Version} готов: установка в {remembered} при простое; «Проверить обновления…» — сейчас.";
            } catch {
                Directory.Delete(job, true);
                throw;
            }
            // Runs straight after download. For automatic checks the gate and idle policy still
            // decide whether anything happens now.
            TryApplyUpdate(manual);
        } catch (Exception error) when (error is IOException or HttpRequestException or JsonException or InvalidOperationException or InvalidDataException or UnauthorizedAccessException or TaskCanceledException) {
            if (!closing) {
                // Access errors get their own message that names the updates folder, since the
                // exception text alone does not say which folder failed.
                string message = error is UnauthorizedAccessException
                    ? "нет доступа к папке обновлений в профиле пользователя (" + UpdatesRoot + ")."
                    : error.Message;
                Status.Text = "Обновление не установлено: " + message;
                updateBanner.Error(message);
                RefreshUpdateBanner();
            }
        } finally {
            updateBusy = false;
        }
    }

    /// <summary>
    /// A manual attempt resets the auto-install gate, while an automatic attempt runs only while
    /// AllowAuto holds. The method is async void, so its catch block must report every failure
    /// itself.
    /// </summary>
    private async void TryApplyUpdate(bool manual) {
        if (manual)
            updateAutoInstallGate.OnManualRetry();
        else if (!updateAutoInstallGate.AllowAuto)
            return;
        if (pendingUpdateJob == null || updateLaunching)
            return;
        // A job fetched for a channel the user has since left is thrown away instead of installed.
        if (pendingUpdateChannel != settings.UpdateChannel) {
            DiscardPendingUpdate();
            return;
        }
        if (!UpdateIdle(manual)) {
            if (manual)
                Status.Text = "Обновление готово. Завершите диктовку, загрузку или диалог; затем нажмите «Обновления».";
            return;
        }
        string target = UpdateTarget.Remembered(settings.UpdateFolder, UpdatesRoot);
        bool shortcut = false;
        bool chosen = false;
        // Without a remembered folder the user is asked. Automatic attempts ask only once per
        // session through updateFolderAsked, while manual attempts always ask.
        if (target == null) {
            if (!manual && updateFolderAsked)
                return;
            updateFolderAsked = true;
            var dialog = new UpdateFolderWindow(pendingUpdate.Version, LaunchFolder, settings.UpdateFolder, FolderProblem) { Owner = this };
            if (!dialog.ShowDialog().GetValueOrDefault() || dialog.Folder == null) {
                Status.Text = "TalveLia " + pendingUpdate.Version + " скачан, но не установлен: выберите папку в «Вид и настройки» → «Проверить обновления…».";
                return;
            }
            target = dialog.Folder;
            shortcut = dialog.UpdateShortcut;
            chosen = true;
        }
        // Checks the folder even when it is remembered, since rights or rules may have changed
        // since it was saved.
        string problem = FolderProblem(target);
        if (problem != null) {
            Status.Text = "Обновление не установлено: " + problem;
            updateBanner.Error(problem);
            RefreshUpdateBanner();
            return;
        }
        // A folder picked just now is saved. If IsOneDrivePath matches it, it counts as already
        // warned.
        if (chosen) {
            RememberUpdateFolder(target);
            updateOneDriveWarningShown = UpdateTarget.IsOneDrivePath(target);
        }
        // For a remembered folder that IsOneDrivePath matches, the first attempt only shows the
        // warning and returns. The next attempt goes ahead.
        if (UpdateTarget.IsOneDrivePath(target) && !updateOneDriveWarningShown) {
            updateOneDriveWarningShown = true;
            Status.Text = "Папка в OneDrive: синхронизация может блокировать файлы при обновлении. Лучше %LOCALAPPDATA%\\Programs\\TalveLia\\app";
            return;
        }

        Process helper = null;
        StringBuilder helperOutput = null;
        StringBuilder helperError = null;
        string outputPath = null;
        string errorPath = null;
        try {
            string jobPath = Path.Combine(pendingUpdateJob, "job.json");
            // The process id together with its UTC start time in ticks identifies this exact
            // process instance, even if the id is later reused.
            DateTime started = Process.GetCurrentProcess().StartTime.ToUniversalTime();
            File.WriteAllText(jobPath, JsonSerializer.Serialize(new {
                format = 2,
                target,
                current = LaunchFolder,
                shortcut,
                pid = Environment.ProcessId,
                started = started.Ticks,
                version = pendingUpdate.Version
            }));
            // The helper runs with no shell and no window. Both its streams are redirected so its
            // output can be logged and quoted in errors.
            var start = new ProcessStartInfo("powershell.exe") {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = pendingUpdateJob,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Both streams are decoded with the encoding from UpdateHandshake.OemEncoding.
            Encoding encoding = UpdateHandshake.OemEncoding();
            start.StandardOutputEncoding = encoding;
            start.StandardErrorEncoding = encoding;
            // ArgumentList quotes each argument separately, so paths with spaces arrive intact.
            // Bypass lets the script run whatever the machine's execution policy is.
            foreach (string argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", Path.Combine(pendingUpdateJob, "update-app.ps1"), "-Job", jobPath })
                start.ArgumentList.Add(argument);
            string startedPath = Path.Combine(pendingUpdateJob, "started");
            outputPath = Path.Combine(pendingUpdateJob, "helper.out.txt");
            errorPath = Path.Combine(pendingUpdateJob, "helper.err.txt");
            // Both log files are created empty before the start, so they exist even when the
            // helper prints nothing.
            File.WriteAllText(outputPath, "");
            File.WriteAllText(errorPath, "");
            // A null from Process.Start becomes an IOException, which the catch below reports like
            // any other launch failure.
            helper = Process.Start(start) ?? throw new IOException("Не удалось запустить установщик.");
            // From here, channel changes and further install attempts are blocked until
            // FailUpdateLaunch clears the flag or the window closes.
            updateLaunching = true;
            updateBanner.Launching();
            RefreshUpdateBanner();
            Status.Text = "Запуск установщика…";
            helperOutput = new StringBuilder();
            helperError = new StringBuilder();
            // Output handlers run on pool threads. Each line goes both to a locked buffer and to
            // the log file as it arrives.
            helper.OutputDataReceived += (_, args) => AppendHelperOutput(args.Data, helperOutput, outputPath);
            helper.ErrorDataReceived += (_, args) => AppendHelperOutput(args.Data, helperError, errorPath);
            helper.BeginOutputReadLine();
            helper.BeginErrorReadLine();

            DateTime launchedAt = DateTime.UtcNow;
            bool exited;
            int? exitCode;
            UpdateHandshakeDecision decision;
            // Polls every 200 ms. UpdateHandshake.Decide weighs the helper's "started" marker, its
            // exit state and code, and elapsed time against UpdateHandshakeTimeout.
            while (true) {
                helper.Refresh();
                exited = helper.HasExited;
                exitCode = exited ? helper.ExitCode : null;
                decision = UpdateHandshake.Decide(File.Exists(startedPath), exited, exitCode, DateTime.UtcNow - launchedAt, UpdateHandshakeTimeout);
                if (decision.Action != UpdateHandshakeAction.Wait)
                    break;
                await Task.Delay(200);
            }
            // When the handshake says to close, this window closes while the helper keeps running.
            // The helper's logs on disk then hold only what was appended line by line.
            if (decision.Action == UpdateHandshakeAction.Close) {
                updateBanner.Dismiss();
                RefreshUpdateBanner();
                Close();
                return;
            }
            // Every other decision is a failure. A helper still running is killed, and its
            // remaining output is given up to two seconds to arrive.
            if (!exited)
                KillHelper(helper);
            await DrainHelperAsync(helper);
            string output = Snapshot(helperOutput);
            string error = Snapshot(helperError);
            SaveHelperOutput(output, error, outputPath, errorPath);
            // A helper that exited is described by its exit code and stderr or stdout; otherwise
            // the handshake's own reason is used.
            FailUpdateLaunch(exited ? UpdateHandshake.BuildExitReason(exitCode, error, output) : decision.Reason);
        } catch (Exception ex) {
            if (helper != null)
                KillHelper(helper);
            if (helper != null)
                await DrainHelperAsync(helper);
            if (helperOutput != null && helperError != null && outputPath != null && errorPath != null)
                SaveHelperOutput(Snapshot(helperOutput), Snapshot(helperError), outputPath, errorPath);
            FailUpdateLaunch(ex.Message);
        }
    }

    /// <summary>
    /// Records the failure with the gate, whose AllowAuto governs later automatic attempts.
    /// Clearing updateLaunching lets the user retry or change channel.
    /// </summary>
    private void FailUpdateLaunch(string reason) {
        updateAutoInstallGate.OnHandshakeFailed();
        updateLaunching = false;
        string message = "Установщик не запустился: " + reason;
        Status.Text = message;
        updateBanner.Error(message);
        RefreshUpdateBanner();
    }

    /// <summary>
    /// Kill(true) ends the whole process tree, including anything the script started. Errors raised
    /// when the helper exits or is already gone at that moment are ignored.
    /// </summary>
    private static void KillHelper(Process helper) {
        try {
            helper.Refresh();
            if (!helper.HasExited)
                helper.Kill(true);
        } catch (Exception error) when (error is InvalidOperationException or Win32Exception or NotSupportedException) {
        }
    }

    /// <summary>
    /// A null line marks the end of a stream and is skipped. The lock matches Snapshot's, because
    /// the two stream handlers and the UI thread can touch a buffer at the same time.
    /// </summary>
    private static void AppendHelperOutput(string line, StringBuilder buffer, string path) {
        if (line == null)
            return;
        lock (buffer)
            buffer.AppendLine(line);
        try {
            // Failing to append a line to the log file drops only that file write; the line is
            // already in the buffer.
            File.AppendAllText(path, line + Environment.NewLine);
        } catch (IOException) {
        }
    }

    private static string Snapshot(StringBuilder buffer) {
        lock (buffer)
            return buffer.ToString();
    }

    /// <summary>
    /// Overwrites the line-by-line logs with the full buffers, so the files end up matching exactly
    /// what was captured.
    /// </summary>
    private static void SaveHelperOutput(string output, string error, string outputPath, string errorPath) {
        try {
            File.WriteAllText(outputPath, output);
            File.WriteAllText(errorPath, error);
        } catch (IOException) {
        }
    }

    /// <summary>
    /// The parameterless WaitForExit also waits for the redirected streams to finish. It runs on a
    /// pool thread so the UI stays responsive. The two-second delay caps the wait, and the helper
    /// may still be running when this returns.
    /// </summary>
    private static async Task DrainHelperAsync(Process helper) {
        try {
            await Task.WhenAny(Task.Run(() => helper.WaitForExit()), Task.Delay(TimeSpan.FromSeconds(2)));
        } catch (Exception error) when (error is InvalidOperationException or Win32Exception) {
        }
    }

    /// <summary>
    /// Also serves as the validator passed to UpdateFolderWindow. It returns null for an acceptable
    /// folder and a message otherwise.
    /// </summary>
    private static string FolderProblem(string path) {
        string problem = UpdateTarget.Problem(path, UpdatesRoot, null);
        if (problem != null)
            return problem;
        try {
            string normalized = UpdateTarget.Normalize(path);
            // A folder that does not exist yet is tested through its parent, which is where it
            // would be created.
            string folder = Directory.Exists(normalized) ? normalized : Path.GetDirectoryName(normalized);
            // The probe file has a random name so it cannot clash with a real file. It is deleted
            // right after it is written.
            string probe = Path.Combine(folder, ".talvelia-write-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return null;
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
            return "Нет прав на запись в эту папку. Выберите папку в своём профиле, например " +
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TalveLia", "app") + ".";
        }
    }

    /// <summary>
    /// The folder is kept in memory even when saving fails, so it still applies for the rest of
    /// this session.
    /// </summary>
    private void RememberUpdateFolder(string folder) {
        settings.UpdateFolder = folder;
        try {
            if (settingsLoaded)
                SecretStore.SaveSettings(settings);
        } catch (IOException) {
            Status.Text = "Папка установки выбрана, но не сохранена.";
        }
    }

    private void UpdateFolderClick(object sender, RoutedEventArgs e) {
        ClosePopups(null, EventArgs.Empty);
        // Closes open popups first, because the dialog is modal. No version is passed, since no
        // particular release is being installed.
        var dialog = new UpdateFolderWindow(null, LaunchFolder, settings.UpdateFolder, FolderProblem) { Owner = this };
        if (dialog.ShowDialog().GetValueOrDefault() && dialog.Folder != null) {
            RememberUpdateFolder(dialog.Folder);
            Status.Text = "Обновления будут ставиться в " + dialog.Folder + ".";
        }
    }

    /// <summary>
    /// Skipped while a startup receipt is pending, because that launch is reported by
    /// AcknowledgeUpdateStartup instead.
    /// </summary>
    private void ReportLastUpdate() {
        try {
            if (!Directory.Exists(UpdatesRoot))
                return;
            if (startupUpdateReceipt != null)
                return;
            // Takes the most recently written job that has a result.json but no "reported" marker.
            DirectoryInfo last = new DirectoryInfo(UpdatesRoot).GetDirectories()
                .Where(d => File.Exists(Path.Combine(d.FullName, "result.json")) && !File.Exists(Path.Combine(d.FullName, "reported")))
                .OrderByDescending(d => d.LastWriteTimeUtc)
                .FirstOrDefault();
            if (last == null)
                return;
            using JsonDocument result = JsonDocument.Parse(File.ReadAllText(Path.Combine(last.FullName, "result.json")));
            JsonElement root = result.RootElement;
            string state = root.TryGetProperty("state", out JsonElement stateValue) ? stateValue.GetString() ?? "" : "";
            string message = root.TryGetProperty("message", out JsonElement messageValue) ? messageValue.GetString() ?? "" : "";
            string version = root.TryGetProperty("version", out JsonElement versionValue) ? versionValue.GetString() ?? "" : "";
            // Only a result whose state is not "installed" produces a message. Missing fields read
            // as empty strings.
            if (state != "installed")
                Status.Text = "Обновление до " + version + " не установлено, работает прежняя версия. Причина: " + message;
            // The marker is written whatever the state, so each result is reported at most once. A
            // parse failure skips the marker, and the job is tried again on a later call.
            File.WriteAllText(Path.Combine(last.FullName, "reported"), "");
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) {
        }
    }

    /// <summary>
    /// One try covers the whole sweep, so the first failure ends it; any remaining folders wait for
    /// the next call.
    /// </summary>
    private void CleanUpdates() {
        try {
            if (!Directory.Exists(UpdatesRoot))
                return;
            DirectoryInfo[] jobs = new DirectoryInfo(UpdatesRoot).GetDirectories()
                .OrderByDescending(d => d.LastWriteTimeUtc)
                .ToArray();
            // Jobs are sorted newest first, and every finished job after the first two is deleted.
            // With five finished jobs, the three oldest go.
            foreach (DirectoryInfo finished in jobs.Where(d => File.Exists(Path.Combine(d.FullName, "result.json"))).ToArray().Skip(2))
                finished.Delete(true);
            // An unfinished job is removed only when it has no "previous" folder, is not the
            // pending job and was last written more than an hour ago.
            foreach (DirectoryInfo stale in jobs.Where(d =>
                         !File.Exists(Path.Combine(d.FullName, "result.json")) &&
                         !Directory.Exists(Path.Combine(d.FullName, "previous")) &&
                         d.FullName != pendingUpdateJob &&
                         DateTime.UtcNow - d.LastWriteTimeUtc > TimeSpan.FromHours(1)))
                stale.Delete(true);
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
        }
    }

    /// <summary>
    /// Resolved again on every read, so it always follows the current view settings.
    /// </summary>
    private string EffectiveTheme => themeResolver.Resolve(settings.View);

    /// <summary>
    /// The animation is requested only when enabled, while the window is active and not minimized.
    /// </summary>
    private bool RequestedTerminalAnimation =>
        settings.View.NewYearAnimation && IsActive && WindowState != WindowState.Minimized;

    /// <summary>
    /// The cache is keyed by theme id, with "custom:" stripped. The initialized flag tells a cached
    /// null apart from nothing loaded yet, so a built-in theme or a failed load is not retried
    /// until the id changes.
    /// </summary>
    private TelmedexThemePackage CurrentCustomTheme {
        get {
            string theme = themeResolver.Resolve(settings.View);
            string id = ViewSettings.IsCustomTheme(theme) ? theme.Substring("custom:".Length) : null;
            if (customThemeCacheInitialized && id == loadedCustomThemeId)
                return loadedCustomTheme;
            customThemeCacheInitialized = true;
            loadedCustomThemeId = id;
            loadedCustomTheme = id == null ? null : id == "snowfall" ? LoadBundledSnowfall() : themeStore.TryLoad(id);
            return loadedCustomTheme;
        }
    }

    /// <summary>
    /// Loaded at most once; a null result is cached as well.
    /// </summary>
    private TelmedexThemePackage LoadBundledSnowfall() {
        if (!bundledSnowfallInitialized) {
            bundledSnowfallInitialized = true;
            bundledSnowfall = TelmedexThemeBundle.TryLoadSnowfall(null);
        }
        return bundledSnowfall;
    }

    /// <summary>
    /// Falls back to "dark" when a custom theme is selected but its package could not be loaded.
    /// </summary>
    private string RenderTheme {
        get {
            if (!ViewSettings.IsCustomTheme(EffectiveTheme) || CurrentCustomTheme is not null)
                return EffectiveTheme;
            return "dark";
        }
    }

    private void UpdateNewYearDecorations() {
        if (newYearDecorations == null)
            return;
        // Visible and hidden sessions are merged and deduplicated by (Cli, SessionId), so a
        // session in both lists counts once.
        int working = SessionActivity.FleetWorkingCount(catalog.Sessions.Concat(hiddenSessions).DistinctBy(s => (s.Cli, s.SessionId)));
        newYearDecorations.Update(RenderTheme, settings.View.NewYearDecorations, RequestedTerminalAnimation, working, CurrentCustomTheme);
    }

    /// <summary>
    /// Every status change is copied to the tooltip. When the status bar is hidden, it is shown as
    /// a notice instead.
    /// </summary>
    private void WatchStatus() {
        DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock)).AddValueChanged(Status, (_, _) => {
            Status.ToolTip = Status.Text;
            if (StatusBarPanel.Visibility == Visibility.Visible)
                return;
            Notice.Text = Status.Text;
            Notice.Visibility = Visibility.Visible;
            // Restarting the timer keeps the notice up for a full interval after the newest
            // message.
            noticeTimer.Stop();
            noticeTimer.Start();
        });
        // The timer fires once per start: it stops itself and hides the notice.
        noticeTimer.Tick += (_, _) => {
            noticeTimer.Stop();
            Notice.Visibility = Visibility.Collapsed;
        };
    }

    /// <summary>
    /// Applies the theme first, then the layout and the dependent panels. temporarySidebar forces
    /// the full sidebar whatever the saved mode is.
    /// </summary>
    private void ApplyView() {
        try {
            ViewSettings view = settings.View;
            string theme = RenderTheme;
            TelmedexThemePackage custom = CurrentCustomTheme;
            Themes.Apply(theme, custom);
            goView?.RefreshTheme(Themes.IsDarkTheme(theme, custom));
            lastAppliedEffectiveTheme = theme;
            string sidebar = temporarySidebar ? "full" : view.Sidebar;
            // A full sidebar uses the saved width, rail mode is 58 wide, and any other value hides
            // the column.
            SideColumn.Width = new GridLength(sidebar switch {
                "full" => view.SidebarWidth,
                "rail" => 58d,
                _ => 0d
            });
            SplitterColumn.Width = new GridLength(sidebar == "full" ? 5 : 0);
            SidebarSplitter.Visibility = sidebar == "full" ? Visibility.Visible : Visibility.Collapsed;
            ProjectsArea.Visibility = sidebar == "full" ? Visibility.Visible : Visibility.Collapsed;
            SidePanel.Visibility = sidebar == "off" ? Visibility.Collapsed : Visibility.Visible;
            SidePanel.Padding = sidebar == "rail" ? new Thickness(6, 8, 6, 8) : new Thickness(8, 8, 6, 8);
            SearchArea.Visibility = sidebar == "full" ? Visibility.Visible : Visibility.Collapsed;
            RailSearchButton.Visibility = sidebar == "rail" ? Visibility.Visible : Visibility.Collapsed;
            SessionList.Tag = sidebar;
            // Search is shown only with the full sidebar, so leftover text is cleared whenever the
            // box is hidden.
            if (sidebar != "full" && SearchBox.Text.Length > 0)
                SearchBox.Clear();
            SidebarModeBar.Visibility = sidebar == "full" ? Visibility.Visible : Visibility.Collapsed;
            SearchButton.Visibility = sidebar == "full" ? Visibility.Collapsed : Visibility.Visible;
            StatusBarPanel.Visibility = view.StatusBar ? Visibility.Visible : Visibility.Collapsed;
            // A visible status bar already shows each message, so the floating notice is hidden.
            if (view.StatusBar)
                Notice.Visibility = Visibility.Collapsed;
            ApplyComposerMode(view.ComposerMode);
            Terminal.DefaultBackgroundColor = Themes.TerminalBackground(theme, custom);
            if (secondaryInitialized)
                SecondaryTerminal.DefaultBackgroundColor = Themes.TerminalBackground(theme, custom);
            RefreshProfiles();
            SyncViewPanel();
            PostAppearance(false);
            ApplyModules();
            PostHotkeys();
            ApplyFleetLayout();
            ApplyTerminalPaneLayout();
            ApplyFleetAppearance();
            RenderProjects(false);
            RenderAttention();
            UpdateNewYearDecorations();
            FilterSessions();
        } catch (Exception) {
            settings.View.Theme = "dark";
            lastPostedTerminalBackgroundKey = null;
            try {
                Themes.Apply("dark", null);
                goView?.RefreshTheme(true);
            } catch (Exception) {
            }
            Status.Text = "Не удалось применить тему. Включена тёмная тема.";
        }
    }

    /// <summary>
    /// Each call gets a higher appearanceVersion, which PostAppearanceAsync receives together with
    /// the background flag.
    /// </summary>
    private void PostAppearance(bool forceBackground = false) {
        appearanceVersion++;
        PostAppearanceAsync(forceBackground, appearanceVersion);
    }
}
