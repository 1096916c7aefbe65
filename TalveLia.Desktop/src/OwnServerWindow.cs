/*
 * Runs a wizard window that installs a server over SSH, walking the user through form entry,
 * progress, host-key confirmation, and then failure or success. StartClick builds and validates an
 * OwnServerRequest, clears the form's secrets and hands the request to RunInstallAsync, which owns
 * it and disposes it. RunInstallAsync consumes the installer's event stream and switches between
 * form, progress, host-key, failure and success panels. Host-key questions from the installer
 * arrive through ConfirmHostKeyAsync as a modeless HostKeyPrompt. On success, SaveClick stores the
 * connection into a cloned copy of the settings, exposed through Settings. Closing or cancelling
 * while an install is running first asks for confirmation, then cancels and discards the
 * installer.
 */
using TalveLia.Core;
using TalveLia.Core.OwnServer;
using Microsoft.Win32;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TalveLia.Desktop;

public partial class OwnServerWindow : Window
{
    /// <summary>
    /// Untouched clone of the settings passed in, used only to build the replacement warning in
    /// SaveClick, while Settings is the copy that gets changed.
    /// </summary>
    private readonly ClientSettings source;
    /// <summary>
    /// Lives as long as the window: each run's token is linked to it, and Cleanup cancels it on
    /// close so any running install stops.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private IOwnServerInstaller? installer;
    private Task? installTask;
    /// <summary>
    /// Per-run token, created in StartClick and disposed in its finally block; CancelInstallAsync
    /// and Cleanup cancel it.
    /// </summary>
    private CancellationTokenSource? runCancellation;
    /// <summary>
    /// Raw private key file contents; ClearKey zeroes these bytes before dropping them.
    /// </summary>
    private byte[]? keyBytes;
    /// <summary>
    /// Sanitized installer log lines, capped at 500 by AddLog and shown in both journal views.
    /// </summary>
    private readonly List<string> journal = [];
    private HostKeyPrompt? hostKeyPrompt;
    /// <summary>
    /// allowClose lets WindowClosing pass through; closingPrompt stops a second cancel confirmation
    /// while one is already open.
    /// </summary>
    private bool allowClose, closingPrompt;

    public ClientSettings? Settings { get; private set; }

    public OwnServerWindow(ClientSettings current)
    {
        InitializeComponent();
        source = Clone(current);
        Settings = Clone(current);
        // Called with null arguments only to set the initial panel visibility from the radio
        // buttons' starting state.
        AuthModeChanged(null, null);
        HttpsModeChanged(null, null);
        Closing += WindowClosing;
        Closed += (_, _) => Cleanup();
    }

    private void AuthModeChanged(object? sender, RoutedEventArgs? e)
    {
        // The null checks let this run while the named controls may not exist yet. The secret of
        // the auth mode that is not selected is cleared, so only one kind of credential stays in
        // the form.
        var key = KeyMode?.IsChecked == true;
        if (PasswordPanel is not null) PasswordPanel.Visibility = key ? Visibility.Collapsed : Visibility.Visible;
        if (KeyPanel is not null) KeyPanel.Visibility = key ? Visibility.Visible : Visibility.Collapsed;
        if (!key) KeyPassphrase?.Clear();
        if (key) SshPassword?.Clear();
    }

    private void HttpsModeChanged(object? sender, RoutedEventArgs? e)
    {
        if (DomainPanel is not null) DomainPanel.Visibility = DomainMode?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ChooseKeyClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Выберите приватный SSH-ключ",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Files larger than OwnServerValidation.MaxKeyBytes are rejected, with the limit
            // message shown in Validation.
            var info = new FileInfo(dialog.FileName);
            // The size is checked before reading and again after reading, because the file can
            // change in between.
            if (info.Length > OwnServerValidation.MaxKeyBytes) throw new InvalidDataException("Файл приватного ключа должен быть не больше 64 КиБ.");
            var bytes = File.ReadAllBytes(dialog.FileName);
            if (bytes.Length > OwnServerValidation.MaxKeyBytes)
            {
                // A file that grew past the limit after the first check is zeroed before the
                // exception, so its contents do not linger in memory.
                Array.Clear(bytes);
                throw new InvalidDataException("Файл приватного ключа должен быть не больше 64 КиБ.");
            }
            // Wipes any previously loaded key before keeping the new bytes.
            ClearKey();
            keyBytes = bytes;
            KeyName.Text = Path.GetFileName(dialog.FileName);
            Validation.Text = "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Validation.Text = ex.Message;
        }
    }

    private async void StartClick(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while an install is already running.
        if (installTask is not null) return;
        try
        {
            var request = BuildRequest();
            // Safe here because BuildRequest already copied every secret into the request.
            ClearFormSecrets();
            // If the installer cannot be created, nothing else takes ownership of the request, so
            // it is disposed here before the error goes on to the generic failure handler.
            try { installer = OwnServerInstallers.Create(SecretStore.DataDirectory); }
            catch { request.Dispose(); throw; }
            // Linked to the window-lifetime token, so both a user cancel and closing the window
            // stop this run.
            runCancellation = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            ResetRunState();
            StartButton.Visibility = Visibility.Collapsed;
            SaveButton.Visibility = Visibility.Collapsed;
            SetStage(ProgressPanel);
            // Stored so that RequestCancelAsync, CancelInstallAsync and WindowClosing can tell an
            // install is running and wait for it.
            installTask = RunInstallAsync(installer, request, runCancellation.Token);
            await installTask;
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
        catch (FormValidationException ex) { ShowValidation(ex.Message); }
        catch (Exception) { ShowFailure("Не удалось подготовить установку. Повторите попытку."); }
        finally
        {
            // Runs on every exit path, which re-enables StartClick and marks the window as idle
            // for the close logic.
            installTask = null;
            runCancellation?.Dispose();
            runCancellation = null;
        }
    }

    private OwnServerRequest BuildRequest()
    {
        // Text that does not parse becomes port 0, which is still passed to
        // OwnServerValidation.Validate.
        var port = int.TryParse(SshPort.Text.Trim(), out var parsedPort) ? parsedPort : 0;
        // ToArray and ToCharArray make copies that belong to the request, so the form's copies can
        // be wiped afterwards without touching what the request holds. A key selected with no file
        // loaded becomes an empty array.
        SshAuth auth = KeyMode.IsChecked == true
            ? new SshAuth.Key((keyBytes ?? []).ToArray(), KeyPassphrase.Password.ToCharArray())
            : new SshAuth.Password(SshPassword.Password.ToCharArray());
        // The domain goes in only in Domain mode, otherwise it is null. A blank certificate email
        // becomes null rather than an empty string.
        var request = new OwnServerRequest(Host.Text.Trim(), port, Username.Text.Trim(), auth,
            Company.Text.Trim(), DomainMode.IsChecked == true ? OwnServerHttpsMode.Domain : OwnServerHttpsMode.Sslip,
            DomainMode.IsChecked == true ? Domain.Text.Trim() : null,
            string.IsNullOrWhiteSpace(LeEmail.Text) ? null : LeEmail.Text.Trim());
        // A non-null result is the message to show. The request is disposed before throwing,
        // because the caller never receives it.
        var validation = OwnServerValidation.Validate(request);
        if (validation is not null)
        {
            request.Dispose();
            throw new FormValidationException(validation);
        }
        if (KeyMode.IsChecked == true) ClearKey();
        return request;
    }

    /// <summary>
    /// Takes ownership of the request and disposes it in finally, whatever the outcome.
    /// </summary>
    private async Task RunInstallAsync(IOwnServerInstaller current, OwnServerRequest request, CancellationToken ct)
    {
        try
        {
            // ConfirmHostKeyAsync is the callback the installer calls to ask the user about the
            // host key.
            await foreach (var ev in current.InstallAsync(request, ConfirmHostKeyAsync, ct))
            {
                switch (ev)
                {
                    case InstallEvent.Preparing p:
                        CurrentStep.Text = Sanitize(p.Text);
                        break;
                    case InstallEvent.HostKey key:
                        await ShowHostKeyAsync(key, ct);
                        break;
                    case InstallEvent.Step step:
                        // Percentage from step counts, e.g. N=3, Total=12 gives 25; a Total of 0
                        // leaves the bar at 0 instead of dividing by zero.
                        Progress.Value = step.Total > 0 ? step.N * 100.0 / step.Total : 0;
                        var text = Sanitize(step.Text);
                        CurrentStep.Text = $"{step.N}/{step.Total} · {text}";
                        Steps.Items.Add(new TextBlock { Text = $"{step.N}/{step.Total} · {text}", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) });
                        break;
                    case InstallEvent.Log log:
                        AddLog(log.Line);
                        break;
                    // Failed and Succeeded both return, which ends the loop and stops reading the
                    // event stream.
                    case InstallEvent.Failed failed:
                        ShowFailure(Sanitize(failed.Text));
                        return;
                    case InstallEvent.Succeeded success:
                        // Success is shown only after VerifyAsync confirms it; a failed check goes
                        // to the failure panel with its error, or a default message.
                        var verification = await current.VerifyAsync(ct);
                        if (!verification.Ok)
                        {
                            ShowFailure(Sanitize(verification.Error ?? "Не удалось проверить установленный сервер."));
                            return;
                        }
                        SuccessUrl.Text = success.Url;
                        SuccessVersion.Text = success.Version;
                        SaveButton.Visibility = Visibility.Visible;
                        StartButton.Visibility = Visibility.Collapsed;
                        CancelButton.Content = "Закрыть";
                        SetStage(SuccessPanel);
                        return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled run goes back to the form; CancelInstallAsync then sets its own message.
            SetStage(FormPanel);
        }
        catch (Exception ex)
        {
            // Exception text passes through Sanitize, so URLs and values after labels like
            // password or token are masked before display.
            ShowFailure(Sanitize(ex.Message));
        }
        finally
        {
            request.Dispose();
        }
    }

    /// <summary>
    /// Hands the question to the UI thread with Dispatcher and returns a task that completes with
    /// the user's answer. RunContinuationsAsynchronously keeps the installer's continuation from
    /// running inline inside the prompt's Closed handler.
    /// </summary>
    private Task<bool> ConfirmHostKeyAsync(InstallEvent.HostKey key, CancellationToken ct)
    {
        var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.InvokeAsync(() => ShowHostKeyDialog(key, result, ct));
        // On cancellation, rejects the open prompt, which completes the task through its Closed
        // handler; with no prompt open, the task completes with false directly.
        ct.Register(() => Dispatcher.BeginInvoke(() =>
        {
            if (hostKeyPrompt is not null) hostKeyPrompt.Reject();
            else result.TrySetResult(false);
        }));
        return result.Task;
    }

    private async Task ShowHostKeyAsync(InstallEvent.HostKey key, CancellationToken ct)
    {
        await Task.CompletedTask;
    }

    private void ShowHostKeyDialog(InstallEvent.HostKey key, TaskCompletionSource<bool> result, CancellationToken ct)
    {
        // Only one prompt is active at a time: an earlier one is rejected, and the ReferenceEquals
        // check below stops its late Closed handler from clearing the newer prompt.
        hostKeyPrompt?.Reject();
        var prompt = new HostKeyPrompt(key, this);
        hostKeyPrompt = prompt;
        prompt.Closed += (_, _) =>
        {
            if (ReferenceEquals(hostKeyPrompt, prompt)) hostKeyPrompt = null;
            // TrySetResult tolerates the task having already been completed with false by
            // cancellation.
            result.TrySetResult(prompt.Accepted);
            HostKeyPanel.Visibility = Visibility.Collapsed;
            SetStage(ProgressPanel);
        };
        HostKeyPanel.Visibility = Visibility.Visible;
        SetStage(HostKeyPanel);
        Fingerprint.Text = key.Fingerprint;
        KeyType.Text = "Тип ключа: " + key.KeyType;
        // A changed key shows the previous fingerprint and a stronger accept label; otherwise the
        // user is asked to check the fingerprint for host:port.
        HostKeyWarning.Text = key.Changed
            ? "Ключ хоста изменился. Предыдущий отпечаток: " + key.PreviousFingerprint + ". Подключайтесь только если это ожидаемая замена."
            : $"Проверьте отпечаток {key.Host}:{key.Port} перед продолжением.";
        HostKeyAccept.Content = key.Changed ? "Всё равно подключиться" : "Подтвердить";
        prompt.Show();
    }

    private void HostKeyAcceptClick(object sender, RoutedEventArgs e) => hostKeyPrompt?.Accept();
    private void HostKeyRejectClick(object sender, RoutedEventArgs e) => hostKeyPrompt?.Reject();

    private async void CancelClick(object sender, RoutedEventArgs e) => await RequestCancelAsync(false);

    private async void WindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        await RequestCancelAsync(false);
    }

    private async Task RequestCancelAsync(bool closeAfterCancel)
    {
        if (closingPrompt) return;
        // Once an install has succeeded (the save button is showing), or when nothing is running,
        // the window closes without asking.
        if (SaveButton.Visibility == Visibility.Visible || installTask is null)
        {
            allowClose = true;
            Close();
            return;
        }
        closingPrompt = true;
        try
        {
            // No is the default button, so pressing Enter does not cancel the install.
            if (MessageBox.Show(this,
                    "Установка могла продолжиться на сервере. Повторите её: повторный запуск безопасен.",
                    "Отменить установку?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) !=
                MessageBoxResult.Yes)
                return;
            await CancelInstallAsync();
            // Set only by WindowClosing; the cancel button and Escape leave the window open on the
            // form.
            if (closeAfterCancel)
            {
                allowClose = true;
                Close();
            }
        }
        finally { closingPrompt = false; }
    }

    /// <summary>
    /// Order matters: cancel the token, reject any open prompt so a pending ConfirmHostKeyAsync
    /// task completes, discard the installer, then wait for the run to finish before restoring the
    /// form.
    /// </summary>
    private async Task CancelInstallAsync()
    {
        runCancellation?.Cancel();
        hostKeyPrompt?.Reject();
        installer?.Discard();
        try { if (installTask is not null) await installTask; }
        catch (OperationCanceledException) { }
        CancelButton.Content = "Закрыть";
        StartButton.Visibility = Visibility.Visible;
        SetStage(FormPanel);
        ShowValidation("Установка отменена. Установка могла продолжиться на сервере. Повторите её: повторный запуск безопасен.");
    }

    private void RetryClick(object sender, RoutedEventArgs e)
    {
        // Drops the finished installer so the next StartClick creates a new one and starts with an
        // empty journal.
        installer?.Discard();
        installer = null;
        ResetRunState();
        FailurePanel.Visibility = Visibility.Collapsed;
        StartButton.Visibility = Visibility.Visible;
        SaveButton.Visibility = Visibility.Collapsed;
        CancelButton.Content = "Отмена";
        SetStage(FormPanel);
        Validation.Text = "";
    }

    private void SaveClick(object sender, RoutedEventArgs e)
    {
        // installer is set to null after a successful save, so further clicks do nothing.
        if (installer is null) return;
        var warning = OwnServerWizardText.BuildReplacementWarning(source.Profiles, source.SelectedId, SuccessUrl.Text);
        // When BuildReplacementWarning returns a warning, the user must press OK or nothing is
        // saved; Cancel is the default.
        if (warning is not null && MessageBox.Show(this, warning, "Сделать текущим сервером?",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
            return;
        try
        {
            // The connection is written into the Settings clone and persisted; the caller reads
            // Settings once the dialog result is true.
            var connection = installer.TakeConnection();
            OwnServerProfiles.SaveAsCurrent(Settings!, connection);
            SecretStore.SaveSettings(Settings!);
            installer = null;
            SaveButton.IsEnabled = false;
            SaveButton.Content = "Сохранено";
            CancelButton.Content = "Закрыть";
            // Set before DialogResult, which closes the window, so WindowClosing lets the close
            // through.
            allowClose = true;
            DialogResult = true;
        }
        catch (Exception)
        {
            ShowFailure("Не удалось сохранить подключение. Повторите установку.");
        }
    }

    private void JournalClick(object sender, RoutedEventArgs e)
    {
        Journal.Visibility = Journal.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        JournalButton.Content = Journal.Visibility == Visibility.Visible ? "Скрыть журнал" : "Показать журнал";
    }

    private void FailureJournalClick(object sender, RoutedEventArgs e)
    {
        FailureJournal.Visibility = FailureJournal.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        // Refreshed on every toggle so it shows the journal's current lines.
        FailureJournal.Text = string.Join(Environment.NewLine, journal);
    }

    private void AddLog(string line)
    {
        journal.Add(Sanitize(line));
        if (journal.Count > 500) journal.RemoveAt(0);
        Journal.Text = string.Join(Environment.NewLine, journal);
    }

    private void ShowFailure(string message)
    {
        FailureText.Text = Sanitize(message);
        FailureJournal.Text = string.Join(Environment.NewLine, journal);
        StartButton.Visibility = Visibility.Collapsed;
        SaveButton.Visibility = Visibility.Collapsed;
        SetStage(FailurePanel);
    }

    private void ShowValidation(string message)
    {
        Validation.Text = Sanitize(message);
        Validation.Visibility = Visibility.Visible;
        SetStage(FormPanel);
        Validation.BringIntoView();
        // Messages containing this word (any case) also move focus to the host field.
        if (message.Contains("адрес", StringComparison.OrdinalIgnoreCase))
        {
            Host.Focus();
            Host.BringIntoView();
        }
    }

    /// <summary>
    /// Clears progress, the journal and failure text so that nothing from a previous run shows in a
    /// new one.
    /// </summary>
    private void ResetRunState()
    {
        Steps.Items.Clear();
        CurrentStep.Text = "";
        Progress.Value = 0;
        journal.Clear();
        Journal.Clear();
        FailureJournal.Clear();
        Journal.Visibility = Visibility.Collapsed;
        FailureJournal.Visibility = Visibility.Collapsed;
        JournalButton.Content = "Показать журнал";
        FailureText.Text = "";
    }

    private void SetStage(UIElement active)
    {
        // Exactly one of the five stage panels is visible afterwards; passing an element outside
        // the list hides all of them.
        foreach (var panel in new UIElement[] { FormPanel, ProgressPanel, HostKeyPanel, FailurePanel, SuccessPanel })
            panel.Visibility = ReferenceEquals(panel, active) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ClearFormSecrets()
    {
        SshPassword.Clear();
        KeyPassphrase.Clear();
        ClearKey();
    }

    private void ClearKey()
    {
        // Zeroes the bytes before releasing them; the KeyName check allows calls before the
        // controls exist.
        if (keyBytes is not null) Array.Clear(keyBytes);
        keyBytes = null;
        if (KeyName is not null) KeyName.Text = "Файл не выбран";
    }

    /// <summary>
    /// Runs once the window has closed. The window-lifetime token is cancelled before it is
    /// disposed, so linked run tokens still see the cancel.
    /// </summary>
    private void Cleanup()
    {
        hostKeyPrompt?.Reject();
        runCancellation?.Cancel();
        installer?.Discard();
        ClearFormSecrets();
        stop.Cancel();
        stop.Dispose();
    }

    private void WindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // While an install is running the close is cancelled and RequestCancelAsync(true) asks the
        // user, then closes after cancelling. A second close attempt while that prompt is open is
        // simply blocked.
        if (allowClose || installTask is null) return;
        e.Cancel = true;
        if (closingPrompt) return;
        _ = RequestCancelAsync(true);
    }

    /// <summary>
    /// Replaces http and https URLs with a placeholder, then keeps labels such as password, secret
    /// or access_token and replaces the value after ':' or '=' with a mask. Null or whitespace
    /// input gives an empty string.
    /// </summary>
    private static string Sanitize(string? value) => string.IsNullOrWhiteSpace(value)
        ? ""
        : Regex.Replace(Regex.Replace(value, "https?://\\S+", "<ссылка скрыта>", RegexOptions.IgnoreCase),
            "(?i)(authorization[_-]?url|user[_-]?code|access[_-]?token|password|secret)\\s*[:=]\\s*\\S+", "$1=<скрыто>");

    /// <summary>
    /// Deep copy by JSON round-trip; a null result falls back to default settings.
    /// </summary>
    private static ClientSettings Clone(ClientSettings settings) => JsonSerializer.Deserialize<ClientSettings>(
        JsonSerializer.Serialize(settings)) ?? new ClientSettings();

    private sealed class FormValidationException(string message) : ArgumentException(message);

    private static Brush Brush(string name) => (Brush)Application.Current.FindResource(name);

    /// <summary>
    /// Modeless prompt that disables its owner while shown and re-enables it when it closes.
    /// Accepted holds the last choice made.
    /// </summary>
    private sealed class HostKeyPrompt : Window
    {
        private readonly Window owner;
        private bool shown;
        public bool Accepted { get; private set; }

        public HostKeyPrompt(InstallEvent.HostKey key, Window owner)
        {
            this.owner = owner;
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Width = 560; MinHeight = 250; ShowInTaskbar = false;
            Background = (Brush)Application.Current.FindResource("BgBrush");
            Foreground = (Brush)Application.Current.FindResource("TextBrush");
            Title = "Подтверждение ключа хоста";
            var panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(new TextBlock { Text = "Проверьте ключ хоста перед подключением", FontSize = 18, FontWeight = FontWeights.SemiBold });
            panel.Children.Add(new TextBlock { Text = $"{key.Host}:{key.Port} · {key.KeyType}", Margin = new Thickness(0, 10, 0, 0) });
            panel.Children.Add(new TextBlock { Text = key.Fingerprint, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 15, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
            panel.Children.Add(new TextBlock { Text = key.Changed ? "Ключ изменился. Предыдущий отпечаток: " + key.PreviousFingerprint + ". Подключайтесь только если это ожидаемо." : "Если отпечаток не совпадает с ожидаемым, отмените подключение.", Foreground = (Brush)Application.Current.FindResource(key.Changed ? "DangerBrush" : "Text2Brush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            var accept = new Button { Content = key.Changed ? "Всё равно подключиться" : "Подтвердить", Style = (Style)Application.Current.FindResource("AccentButton") };
            accept.Click += (_, _) => Accept();
            var reject = new Button { Content = "Отмена" };
            reject.Click += (_, _) => Reject();
            buttons.Children.Add(reject); buttons.Children.Add(accept);
            panel.Children.Add(buttons);
            Content = panel;
            Closed += (_, _) => owner.IsEnabled = true;
        }

        public new void Show()
        {
            owner.IsEnabled = false;
            // Accept and Reject close the window only after Show; before that they just record the
            // choice.
            shown = true;
            base.Show();
        }

        public void Accept()
        {
            Accepted = true;
            if (shown) Close();
        }

        public void Reject()
        {
            Accepted = false;
            if (shown) Close();
        }
    }
}
