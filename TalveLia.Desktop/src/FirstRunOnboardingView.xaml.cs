/*
 * Runs the first-run wizard that connects the client to a server and then records whether voice
 * input is shown. The user takes one of three paths: verify an existing server, install one over
 * SSH with host-key confirmation, or rent a managed server. Each path ends in
 * stateMachine.OnServerConnected, which leads to the agent discovery stage and then the voice
 * choice stage; CompleteOnboardingClick passes the voice flag to onCompleted. A shared busy flag
 * keeps async handlers from overlapping, and lifetimeCts, cancelled in Cleanup when the view
 * unloads, bounds every network call. Typed secrets and the loaded key bytes are wiped by
 * ClearFormSecrets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TalveLia.Core;
using TalveLia.Core.OwnServer;
using Microsoft.Win32;

namespace TalveLia.Desktop;

/// <summary>
/// Первичный мастер на первом экране рабочего окна. Включает выбор
/// существующего сервера, ожидание SSH-установки через атомарный адаптер,
/// аренду, удалённый проброс и
/// обзор агентов. Секреты не сериализуются и очищаются после попытки или выхода.
/// </summary>
public partial class FirstRunOnboardingView : UserControl
{
    /// <summary>
    /// Profiles are upserted here on each successful path, and CompleteVoiceChoice records the
    /// voice decision into it.
    /// </summary>
    private readonly ClientSettings settings;
    /// <summary>
    /// Single source of external work: server verification, the SSH installer factory, the rental
    /// adapter, agent discovery and the guide link.
    /// </summary>
    private readonly IOnboardingFlowAdapter adapter;
    /// <summary>
    /// Called with each newly saved profile. The ApiClient it returns becomes connectedApi, which
    /// discovery and voice configuration depend on.
    /// </summary>
    private readonly Func<ConnectionProfile, Task<ApiClient>> onProfileSavedAsync;
    /// <summary>
    /// Opens the agent manager. The caller awaits it before refreshing discovery, so statuses
    /// reflect changes made there.
    /// </summary>
    private readonly Func<Task> onOpenAgentManagerAsync;
    /// <summary>
    /// Receives the final voice-input choice when the wizard is completed.
    /// </summary>
    private readonly Action<bool> onCompleted;
    /// <summary>
    /// Holds the current stage, the discovery summary and the last host-key error. It is created
    /// with hasConfiguredProfile false, and RenderStage reads its Stage after every transition.
    /// </summary>
    private readonly OnboardingStateMachine stateMachine;
    /// <summary>
    /// Rental lifecycle state (quote, instance, status) that RenderRentalState and the rental
    /// handlers read and update.
    /// </summary>
    private readonly ManagedRentalStateMachine rentalState = new();
    /// <summary>
    /// Parent token for all work in this view. sshRunCts and rentalPollCts are linked to it, so
    /// cancelling it in Cleanup stops installs and polling too. Handlers check
    /// IsCancellationRequested after each await so they don't touch an unloaded view.
    /// </summary>
    private readonly CancellationTokenSource lifetimeCts = new();
    /// <summary>
    /// Ticks every second to refresh the demo countdown text. RenderRentalState starts it only for
    /// a running demo instance that has an expiry.
    /// </summary>
    private readonly DispatcherTimer countdownTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Per-provider field values keyed by provider id with ordinal comparison, so switching
    /// providers in the combo restores what was typed for each one. Secrets are never stored here;
    /// drafts are built with a null secret.
    /// </summary>
    private readonly Dictionary<string, VoiceProviderDraft> onboardVoiceDrafts =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Last voice configuration received from the server. Drafts fall back to it when a provider
    /// has no local draft, and it drives the secret status text.
    /// </summary>
    private VoiceConfigSnapshot onboardVoiceState = VoiceConfigSnapshot.Empty;
    /// <summary>
    /// Id of the provider whose fields are currently on screen. Selection changes and a successful
    /// save update it.
    /// </summary>
    private string onboardVoiceProviderId = "aplogate";

    /// <summary>
    /// Null until a server path succeeds. Discovery refresh and the voice actions return early or
    /// show an error while it is null.
    /// </summary>
    private ApiClient? connectedApi;
    /// <summary>
    /// Installer for the SSH run in progress. It is discarded in SshStartClick's finally block and
    /// in Cleanup.
    /// </summary>
    private IOwnServerInstaller? activeInstaller;
    /// <summary>
    /// Linked to lifetimeCts, so both the cancel button and unloading stop the install.
    /// </summary>
    private CancellationTokenSource? sshRunCts;
    /// <summary>
    /// Controls the background status poll. It is replaced on each StartRentalPolling call and
    /// cleared by StopRentalPolling.
    /// </summary>
    private CancellationTokenSource? rentalPollCts;
    /// <summary>
    /// Task the installer awaits for the user's host-key answer. Accept, reject, cancel, cleanup or
    /// token cancellation complete it.
    /// </summary>
    private TaskCompletionSource<bool>? pendingHostKeyDecision;
    /// <summary>
    /// Raw private key bytes read from the chosen file. ClearSshKey zeroes them before dropping the
    /// reference.
    /// </summary>
    private byte[]? sshKeyBytes;
    /// <summary>
    /// Re-entrancy guard. Each async handler checks it first, sets it before awaiting and resets it
    /// in finally.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set while code changes the provider combo itself. OnboardVoiceProviderSelected then skips
    /// saving the on-screen fields into a draft under the wrong provider.
    /// </summary>
    private bool onboardVoiceUpdating;

    public FirstRunOnboardingView(ClientSettings settings, IOnboardingFlowAdapter adapter,
        Func<ConnectionProfile, Task<ApiClient>> onProfileSavedAsync,
        Func<Task> onOpenAgentManagerAsync, Action<bool> onCompleted)
    {
        InitializeComponent();
        this.settings = settings;
        this.adapter = adapter;
        this.onProfileSavedAsync = onProfileSavedAsync;
        this.onOpenAgentManagerAsync = onOpenAgentManagerAsync;
        this.onCompleted = onCompleted;
        stateMachine = new OnboardingStateMachine(hasConfiguredProfile: false);
        SshAdapterStatusText.Text = adapter.SshAdapterStatus;
        RentAdapterStatusText.Text = adapter.RentalAdapter.AdapterStatus;
        // Assigning SelectedItem raises SelectionChanged. The flag keeps that handler from
        // snapshotting the still-empty fields as a draft.
        onboardVoiceUpdating = true;
        OnboardVoiceProviderCombo.ItemsSource = VoiceProviderCatalog.All;
        OnboardVoiceProviderCombo.SelectedItem = VoiceProviderCatalog.TelmedexGate;
        onboardVoiceUpdating = false;
        // Fills the voice fields from the spec and draft for onboardVoiceProviderId.
        ApplyOnboardVoiceProviderUi();
        countdownTimer.Tick += (_, _) => UpdateRentalCountdown();
        // Unloading triggers Cleanup, so leaving the wizard cancels pending work and wipes
        // secrets.
        Unloaded += (_, _) => Cleanup();
        RenderStage();
    }

    // --- Выбор пути ---

    private void ConnectionGuideClick(object sender, RoutedEventArgs e)
    {
        // Shell execution hands the link to the default browser. If that throws, the link is shown
        // so it can be copied by hand.
        try { Process.Start(new ProcessStartInfo(adapter.ConnectionGuideUrl) { UseShellExecute = true }); }
        catch (Exception) { GlobalNoticeText.Text = "Не удалось открыть браузер. Скопируйте ссылку: " + adapter.ConnectionGuideUrl; }
    }

    private void CopyConnectionGuideClick(object sender, RoutedEventArgs e)
    {
        // Clipboard.SetText can throw when another process holds the clipboard. The fallback shows
        // the link instead.
        try { Clipboard.SetText(adapter.ConnectionGuideUrl); GlobalNoticeText.Text = "Ссылка на инструкцию скопирована."; }
        catch (Exception) { GlobalNoticeText.Text = "Скопируйте ссылку вручную: " + adapter.ConnectionGuideUrl; }
    }

    private void ChooseExistingClick(object sender, RoutedEventArgs e)
    {
        stateMachine.ChooseExistingServer();
        RenderStage();
    }

    private void ChooseOwnSshClick(object sender, RoutedEventArgs e)
    {
        stateMachine.ChooseOwnServerSsh();
        RenderStage();
    }

    /// <summary>
    /// The stage switches and renders before the quote request, so the rental panel appears at once
    /// and fills in when the quote arrives.
    /// </summary>
    private async void ChooseRentClick(object sender, RoutedEventArgs e)
    {
        stateMachine.ChooseRentManagedServer();
        RenderStage();
        await LoadRentalQuoteAsync();
    }

    private void BackClick(object sender, RoutedEventArgs e)
    {
        // Ignored while busy, so an in-flight result can't land on a different stage. Polling
        // stops and typed secrets are wiped before the state machine steps back.
        if (busy) { return; }
        StopRentalPolling();
        ClearFormSecrets();
        stateMachine.Back();
        RenderStage();
    }

    // --- Существующий сервер ---

    private async void ExistingTestClick(object sender, RoutedEventArgs e)
    {
        if (busy) { return; }
        // Field values are read before the await so later edits don't change this attempt.
        var url = ExistingUrlBox.Text;
        var token = ExistingTokenBox.Password;
        busy = true;
        SetStatus(ExistingStatusText, "Проверка подключения к серверу…", "Text2Brush");
        UpdateBusyState();
        try
        {
            var check = await adapter.VerifyExistingServerAsync(url, token, lifetimeCts.Token);
            // The view may have unloaded during the await. In that case the result is dropped.
            if (lifetimeCts.IsCancellationRequested) { return; }
            SetStatus(ExistingStatusText, check.Message, check.Ok ? "OkBrush" : "DangerBrush");
        }
        catch (OperationCanceledException) when (lifetimeCts.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            if (lifetimeCts.IsCancellationRequested) { return; }
            // Errors are formatted by the shared VoiceConfigContract helper rather than shown raw.
            SetStatus(ExistingStatusText, VoiceConfigContract.FormatError(ex), "DangerBrush");
        }
        finally
        {
            // Runs on early returns too, so the form is never left disabled.
            busy = false;
            UpdateBusyState();
        }
    }

    private async void ExistingConnectClick(object sender, RoutedEventArgs e)
    {
        if (busy) { return; }
        var url = ExistingUrlBox.Text;
        var token = ExistingTokenBox.Password;
        var rawName = ExistingNameBox.Text;
        busy = true;
        SetStatus(ExistingStatusText, "Проверка подключения и загрузка списка агентов…", "Text2Brush");
        UpdateBusyState();
        try
        {
            // Verifies again instead of relying on an earlier Test click. Only a fresh successful
            // check reaches the save below.
            var check = await adapter.VerifyExistingServerAsync(url, token, lifetimeCts.Token);
            if (lifetimeCts.IsCancellationRequested) { return; }
            // All three are required: a failed check, a missing discovery summary or a blank
            // normalized server shows the message and saves nothing.
            if (!check.Ok || check.Discovery is null || string.IsNullOrWhiteSpace(check.NormalizedServer))
            {
                SetStatus(ExistingStatusText, check.Message, "DangerBrush");
                return;
            }
            // A blank name falls back to a default label. Any other name is trimmed.
            var name = string.IsNullOrWhiteSpace(rawName) ? "Основной сервер" : rawName.Trim();
            // The profile stores the server URL as normalized by the check, not the raw typed
            // text.
            var saved = settings.Upsert(null, name, check.NormalizedServer, token);
            // The token has already been passed to the profile, so the box is cleared before the
            // next await.
            ExistingTokenBox.Clear();
            connectedApi = await onProfileSavedAsync(saved);
            if (lifetimeCts.IsCancellationRequested) { return; }
            // Moves the wizard to agent discovery with the summary obtained during verification.
            stateMachine.OnServerConnected(saved, check.Discovery);
            RenderStage();
        }
        catch (OperationCanceledException) when (lifetimeCts.IsCancellationRequested) { return; }
        catch (ArgumentException ex)
        {
            // Argument errors carry a message meant for display. Other failures get a generic text
            // below, without exception details.
            SetStatus(ExistingStatusText, ex.Message, "DangerBrush");
        }
        catch (Exception)
        {
            SetStatus(ExistingStatusText,
                "Не удалось сохранить профиль или подключиться к серверу. Проверьте права доступа и повторите попытку.",
                "DangerBrush");
        }
        finally
        {
            busy = false;
            UpdateBusyState();
        }
    }

    // --- SSH-проброс ---

    private void SshAuthModeChanged(object sender, RoutedEventArgs e)
    {
        // Radio check events can fire during InitializeComponent, before the panels exist.
        if (SshPasswordPanel is null || SshKeyPanel is null) { return; }
        var keyMode = SshKeyRadio.IsChecked == true;
        SshPasswordPanel.Visibility = keyMode ? Visibility.Collapsed : Visibility.Visible;
        SshKeyPanel.Visibility = keyMode ? Visibility.Visible : Visibility.Collapsed;
        // Switching auth mode wipes the other mode's secret, so only one kind of credential stays
        // in the form.
        if (keyMode) { SshPasswordBox.Clear(); }
        else
        {
            SshPassphraseBox.Clear();
            ClearSshKey();
        }
    }

    private void SshHttpsModeChanged(object sender, RoutedEventArgs e)
    {
        if (SshDomainPanel is null) { return; }
        SshDomainPanel.Visibility = SshDomainRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SshChooseKeyClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Выберите приватный SSH-ключ",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog() != true) { return; }
        try
        {
            var info = new FileInfo(dialog.FileName);
            // The size is checked before reading to avoid loading an oversized file.
            if (info.Length > OwnServerValidation.MaxKeyBytes) { throw new InvalidDataException("Файл приватного ключа должен быть не больше 64 КиБ."); }
            var raw = File.ReadAllBytes(dialog.FileName);
            // Checked again after reading because the file can change between the two calls. The
            // buffer is zeroed before throwing.
            if (raw.Length > OwnServerValidation.MaxKeyBytes)
            {
                Array.Clear(raw);
                throw new InvalidDataException("Файл приватного ключа должен быть не больше 64 КиБ.");
            }
            // The previously loaded key is zeroed before the new buffer replaces it.
            ClearSshKey();
            sshKeyBytes = raw;
            SshKeyFileLabel.Text = Path.GetFileName(dialog.FileName);
            SshStatusText.Text = "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            SetStatus(SshStatusText, ex.Message, "DangerBrush");
        }
    }

    private async void SshStartClick(object sender, RoutedEventArgs e)
    {
        if (busy) { return; }
        if (!adapter.SupportsSshInstaller)
        {
            SetStatus(SshStatusText, adapter.SshAdapterStatus, "DangerBrush");
            return;
        }
        // A non-numeric port leaves portValue at 0, and OwnServerValidation decides whether that
        // is rejected.
        _ = int.TryParse(SshPortBox.Text.Trim(), out var portValue);
        // The draft copies secrets into char arrays, and `using` disposes it on every return path
        // out of this method.
        using var draft = new OnboardingSshDraft
        {
            Host = SshHostBox.Text.Trim(),
            Port = portValue,
            Username = SshUserBox.Text.Trim(),
            UsePrivateKey = SshKeyRadio.IsChecked == true,
            Password = SshKeyRadio.IsChecked == true ? null : SshPasswordBox.Password.ToCharArray(),
            PrivateKeyBytes = SshKeyRadio.IsChecked == true && sshKeyBytes is not null ? sshKeyBytes.ToArray() : null,
            Passphrase = SshKeyRadio.IsChecked == true ? SshPassphraseBox.Password.ToCharArray() : null,
            Company = SshCompanyBox.Text.Trim(),
            HttpsMode = SshDomainRadio.IsChecked == true ? OwnServerHttpsMode.Domain : OwnServerHttpsMode.Sslip,
            Domain = SshDomainRadio.IsChecked == true ? SshDomainBox.Text.Trim() : null,
            LeEmail = string.IsNullOrWhiteSpace(SshEmailBox.Text) ? null : SshEmailBox.Text.Trim()
        };
        // The request is also disposed at method end, after the installer has finished with it.
        using var request = draft.ToOwnServerRequest();
        // A non-null result is a message for the user. Nothing starts until validation passes.
        var problem = OwnServerValidation.Validate(request);
        if (problem is not null)
        {
            SetStatus(SshStatusText, problem, "DangerBrush");
            return;
        }
        // Form secrets are wiped once they live only in the request.
        ClearFormSecrets();
        busy = true;
        InstallProgressBar.Value = 0;
        InstallStepText.Text = "Подключение по SSH…";
        InstallLogBox.Clear();
        // A fresh linked source for each run, so the cancel button cancels only this install.
        sshRunCts = CancellationTokenSource.CreateLinkedTokenSource(lifetimeCts.Token);
        activeInstaller = adapter.CreateSshInstaller(SecretStore.DataDirectory);
        // Switches to the installing panel directly. The state machine's stage is not changed
        // here.
        ShowOnlyPanel(InstallingPanel);
        UpdateBusyState();
        try
        {
            // Install events are handled one at a time. ConfirmHostKeyAsync is the callback the
            // installer awaits when a host key needs a decision.
            await foreach (var evt in activeInstaller.InstallAsync(
                               request,
                               ConfirmHostKeyAsync,
                               sshRunCts.Token))
            {
                switch (evt)
                {
                    case InstallEvent.Preparing prep:
                        InstallStepText.Text = SanitizeLog(prep.Text);
                        break;
                    case InstallEvent.Step step:
                        // Percent from the step counter: N=3, Total=8 gives 37.5. A zero Total
                        // shows 0 instead of dividing.
                        InstallProgressBar.Value = step.Total > 0 ? step.N * 100d / step.Total : 0;
                        InstallStepText.Text = $"{step.N}/{step.Total} · {SanitizeLog(step.Text)}";
                        break;
                    case InstallEvent.Log log:
                        // Every installer text goes through SanitizeLog before it reaches the UI.
                        InstallLogBox.AppendText(SanitizeLog(log.Line) + Environment.NewLine);
                        InstallLogBox.ScrollToEnd();
                        break;
                    case InstallEvent.Failed failed:
                        SetStatus(SshStatusText, SanitizeLog(failed.Text), "DangerBrush");
                        // A failure returns the wizard to the SSH form. The finally block still
                        // discards the installer.
                        stateMachine.ChooseOwnServerSsh();
                        RenderStage();
                        return;
                    case InstallEvent.Succeeded:
                        // A reported success is verified against the installed server before any
                        // profile is saved.
                        var verify = await activeInstaller.VerifyAsync(sshRunCts.Token);
                        if (!verify.Ok)
                        {
                            SetStatus(SshStatusText, SanitizeLog(verify.Error ?? "Не удалось проверить установленный сервер."), "DangerBrush");
                            stateMachine.ChooseOwnServerSsh();
                            RenderStage();
                            return;
                        }
                        // The connection is taken from the installer before the finally block
                        // discards it.
                        var connection = activeInstaller.TakeConnection();
                        var profile = OwnServerProfiles.SaveAsCurrent(settings, connection);
                        connectedApi = await onProfileSavedAsync(profile);
                        // The pattern also checks for null. Without an ApiClient, a catalog-only
                        // summary is built instead of querying the server.
                        var discovery = connectedApi is ApiClient api
                            ? await adapter.DiscoverAgentsAsync(api, lifetimeCts.Token)
                            : AgentDiscoverySummary.BuildFromCatalog(null);
                        stateMachine.OnServerConnected(profile, discovery);
                        RenderStage();
                        return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            SetStatus(SshStatusText, "Установка отменена.", "Text2Brush");
            stateMachine.ChooseOwnServerSsh();
            RenderStage();
        }
        catch (Exception)
        {
            SetStatus(SshStatusText, "Не удалось завершить установку по SSH.", "DangerBrush");
            stateMachine.ChooseOwnServerSsh();
            RenderStage();
        }
        finally
        {
            // Runs on success, failure and cancellation, so the installer and the linked source
            // never outlive the run.
            activeInstaller?.Discard();
            activeInstaller = null;
            sshRunCts?.Dispose();
            sshRunCts = null;
            busy = false;
            UpdateBusyState();
        }
    }

    /// <summary>
    /// The installer may call this from a background thread, so UI updates go through
    /// Dispatcher.InvokeAsync. RunContinuationsAsynchronously keeps the installer's continuation
    /// from running inline inside the click handler that completes the task.
    /// </summary>
    private Task<bool> ConfirmHostKeyAsync(InstallEvent.HostKey key, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only one pending decision is tracked. A new prompt replaces the previous source.
        pendingHostKeyDecision = tcs;
        _ = Dispatcher.InvokeAsync(() =>
        {
            stateMachine.PresentHostKey(key);
            HostKeyFingerprintText.Text = key.Fingerprint;
            HostKeyTypeText.Text = $"{key.Host}:{key.Port} · {key.KeyType}";
            // A changed key shows the previous fingerprint and a stronger accept label than a
            // first-seen key.
            HostKeyWarningText.Text = key.Changed
                ? "Ключ хоста изменился! Предыдущий отпечаток: " + key.PreviousFingerprint +
                  ". Подключайтесь только если это ожидаемая замена."
                : "Проверьте отпечаток нового SSH-ключа хоста перед продолжением.";
            HostKeyAcceptButton.Content = key.Changed ? "Всё равно подключиться" : "Подтвердить отпечаток";
            RenderStage();
        });
        // Cancellation resolves the decision as rejected, so the installer never waits forever.
        ct.Register(() => tcs.TrySetResult(false));
        return tcs.Task;
    }

    private void HostKeyAcceptClick(object sender, RoutedEventArgs e)
    {
        // The stage is resolved first, then the waiting installer is released. Clearing the field
        // makes a repeated click a no-op.
        stateMachine.ResolveHostKey(accepted: true);
        RenderStage();
        pendingHostKeyDecision?.TrySetResult(true);
        pendingHostKeyDecision = null;
    }

    private void HostKeyRejectClick(object sender, RoutedEventArgs e)
    {
        stateMachine.ResolveHostKey(accepted: false);
        // Prefers the state machine's own error text when it set one.
        SetStatus(SshStatusText, stateMachine.LastError ?? "Ключ хоста отклонён.", "DangerBrush");
        RenderStage();
        pendingHostKeyDecision?.TrySetResult(false);
        pendingHostKeyDecision = null;
    }

    private void SshCancelClick(object sender, RoutedEventArgs e)
    {
        // The pending host-key prompt is rejected before cancelling, so an installer waiting on it
        // resumes and observes cancellation.
        pendingHostKeyDecision?.TrySetResult(false);
        sshRunCts?.Cancel();
    }

    // --- Аренда ---

    private async Task LoadRentalQuoteAsync()
    {
        // Any failure, cancellation included, goes into rentalState as an error and is rendered.
        try
        {
            var quote = await adapter.RentalAdapter.GetQuoteAsync(lifetimeCts.Token);
            rentalState.SetQuote(quote);
            RenderRentalState();
        }
        catch (Exception ex)
        {
            rentalState.Fail(ex.Message);
            RenderRentalState();
        }
    }

    private void RentConfirmChanged(object sender, RoutedEventArgs e)
    {
        RenderRentalState();
    }

    private async void RentCreateClick(object sender, RoutedEventArgs e)
    {
        if (busy) { return; }
        // Repeats the quoteBindable rules from RenderRentalState. If they fail, it only re-renders
        // so the hint text is refreshed.
        if (!adapter.RentalAdapter.IsConfigured || rentalState.Quote is not { } quoteSnapshot || string.IsNullOrWhiteSpace(quoteSnapshot.QuoteId) ||
            quoteSnapshot.AccountLoginRequired && !quoteSnapshot.AccountBound)
        {
            RenderRentalState();
            return;
        }
        ManagedServerInstance? inst = null;
        ManagedRentalConfirmation? confirmation = null;
        try
        {
            // BeginCreate gets both confirmation checkboxes and demo mode and returns the
            // confirmation the adapter needs. If it throws, the catch below records the error.
            confirmation = rentalState.BeginCreate(
                RentConfirmCostCheck.IsChecked == true,
                RentConfirmDeleteCheck.IsChecked == true,
                ManagedRentalPlanMode.Demo);
            RenderRentalState();
            busy = true;
            UpdateBusyState();
            inst = await adapter.RentalAdapter.CreateAsync(confirmation, lifetimeCts.Token);
            rentalState.ApplyInstanceUpdate(inst);
            SetStatus(RentFeedbackText, ManagedRentalStatusInfo.DisplayLabel(inst.Status), "OkBrush");
            // Polling starts only while the instance is still being provisioned or installed.
            if (inst.Status is ManagedRentalStatus.Provisioning or ManagedRentalStatus.Installing)
            {
                StartRentalPolling(inst.InstanceId);
            }
        }
        catch (Exception ex)
        {
            rentalState.Fail(ex.Message);
            SetStatus(RentFeedbackText, ex.Message, "DangerBrush");
        }
        finally
        {
            busy = false;
            RenderRentalState();
            UpdateBusyState();
        }
    }

    private async void RentUpgradeClick(object sender, RoutedEventArgs e)
    {
        if (busy || rentalState.Instance is null) { return; }
        // The default button is No, so pressing Enter does not confirm the upgrade.
        if (MessageBox.Show("Подтвердить переход демо-сервера на постоянную аренду?",
                "Аренда сервера", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // The explicit confirmation is registered in rentalState before the adapter call,
            // which also receives true.
            rentalState.RequireUpgradeConfirmation(explicitUserConfirmation: true);
            busy = true;
            UpdateBusyState();
            var up = await adapter.RentalAdapter.UpgradeToPermanentAsync(rentalState.Instance.InstanceId, true, lifetimeCts.Token);
            rentalState.ApplyInstanceUpdate(up);
            SetStatus(RentFeedbackText, "Сервер переведён на постоянную аренду.", "OkBrush");
        }
        catch (Exception ex)
        {
            SetStatus(RentFeedbackText, ex.Message, "DangerBrush");
        }
        finally
        {
            busy = false;
            RenderRentalState();
            UpdateBusyState();
        }
    }

    private async void RentRefreshClick(object sender, RoutedEventArgs e)
    {
        // Requires an existing instance. The status response replaces the instance in rentalState.
        if (busy || rentalState.Instance is null) { return; }
        busy = true;
        UpdateBusyState();
        try
        {
            var fresh = await adapter.RentalAdapter.GetStatusAsync(rentalState.Instance.InstanceId, lifetimeCts.Token);
            rentalState.ApplyInstanceUpdate(fresh);
            SetStatus(RentFeedbackText, ManagedRentalStatusInfo.DisplayLabel(fresh.Status), "OkBrush");
        }
        catch (OperationCanceledException) when (lifetimeCts.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            SetStatus(RentFeedbackText, ex.Message, "DangerBrush");
        }
        finally
        {
            busy = false;
            RenderRentalState();
            UpdateBusyState();
        }
    }

    private void StartRentalPolling(string instanceId)
    {
        // Any previous loop is stopped first, so at most one poll runs.
        StopRentalPolling();
        rentalPollCts = CancellationTokenSource.CreateLinkedTokenSource(lifetimeCts.Token);
        // Fire-and-forget. The loop reports its own errors to RentFeedbackText.
        _ = PollRentalStatusAsync(instanceId, rentalPollCts.Token);
    }

    private void StopRentalPolling()
    {
        // Cancelling makes the loop's pending Task.Delay or status call throw, which ends it
        // quietly.
        rentalPollCts?.Cancel();
        rentalPollCts?.Dispose();
        rentalPollCts = null;
    }

    /// <summary>
    /// Polls every 3 seconds, starting with a delay, until the status leaves Provisioning and
    /// Installing. Example: Provisioning, then Installing, then Ready gives three requests and
    /// exits at Ready. The loop starts on the UI thread, so its awaits resume there and rendering
    /// touches controls safely.
    /// </summary>
    private async Task PollRentalStatusAsync(string instanceId, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
                var fresh = await adapter.RentalAdapter.GetStatusAsync(instanceId, ct);
                rentalState.ApplyInstanceUpdate(fresh);
                RenderRentalState();
                if (fresh.Status is not (ManagedRentalStatus.Provisioning or ManagedRentalStatus.Installing))
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException) { /* остановлен вручную — ошибка не нужна */ }
        catch (Exception ex)
        {
            SetStatus(RentFeedbackText, ex.Message, "DangerBrush");
        }
    }

    private async void RentContinueClick(object sender, RoutedEventArgs e)
    {
        if (busy) { return; }
        // Continuing needs an instance with a non-blank server URL in Provisioning or Ready.
        if (rentalState.Instance is not { ServerUrl: { } url } inst ||
            inst.Status is not (ManagedRentalStatus.Provisioning or ManagedRentalStatus.Ready) ||
            string.IsNullOrWhiteSpace(url))
        {
            return;
        }
        if (inst.OwnerTokenClaimable)
        {
            // Одноразовый токен владельца запрашивается только по явному нажатию кнопки.
            busy = true;
            SetStatus(RentFeedbackText, "Получение одноразового токена владельца и подключение…", "Text2Brush");
            UpdateBusyState();
            try
            {
                var claimed = await adapter.RentalAdapter.ClaimOwnerTokenAsync(inst.InstanceId, lifetimeCts.Token);
                // If the claim returns a blank URL or token, execution falls through to the manual
                // token path below.
                if (!string.IsNullOrWhiteSpace(claimed.Url) && !string.IsNullOrWhiteSpace(claimed.Token))
                {
                    // The claimed token goes straight into a new profile, the same way a typed
                    // token does in the existing-server flow.
                    var profile = settings.Upsert(null, "Арендованный сервер (Алматы)", claimed.Url, claimed.Token);
                    connectedApi = await onProfileSavedAsync(profile);
                    var discovery = connectedApi is ApiClient api
                        ? await adapter.DiscoverAgentsAsync(api, lifetimeCts.Token)
                        : AgentDiscoverySummary.BuildFromCatalog(null);
                    // Polling stops before leaving the rental stage.
                    StopRentalPolling();
                    stateMachine.OnServerConnected(profile, discovery);
                    RenderStage();
                    return;
                }
            }
            catch (OperationCanceledException) when (lifetimeCts.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                SetStatus(RentFeedbackText, ex.Message, "DangerBrush");
            }
            finally
            {
                busy = false;
                RenderRentalState();
                UpdateBusyState();
            }
        }
        // Fallback: ручной ввод токена уже арендованного сервера в поток «Существующий сервер».
        stateMachine.ChooseExistingServer();
        // The rented server's URL is prefilled. The user types the token in the existing-server
        // form.
        ExistingUrlBox.Text = url;
        SetStatus(ExistingStatusText, "Введите API-токен арендованного сервера для завершения подключения.", "Text2Brush");
        RenderStage();
    }

    private void RenderRentalState()
    {
        // For each field, values come from the instance first, then the quote, then a built-in
        // default.
        var quote = rentalState.Quote;
        var inst = rentalState.Instance;
        RentRegionText.Text = inst?.Region ?? quote?.Region ?? "Алматы (Selectel kz-1 / kz-1a)";
        RentConfigText.Text = inst?.ConfigSummary ?? quote?.ConfigSummary ?? "Минимальная конфигурация";
        RentPriceText.Text = inst?.PriceQuote ?? quote?.PriceText ?? "Цена / квота недоступна";
        // Without a quote, the notices come from a default ManagedServerQuote built here. Only its
        // notice text is used.
        RentBillingNoticeText.Text = quote?.StopBillingNotice ?? new ManagedServerQuote(
            "Алматы (Selectel kz-1 / kz-1a)", "kz-1", "kz-1a",
            "", "", "Selectel — управляемая ВМ", "Минимальная конфигурация (уточняется сервисом аренды)",
            null, null, true, true, false, "https://key.telmedex.example",
            "Модель оплаты Selectel — pay-as-you-go с почасовым списанием. Выключение ВМ НЕ останавливает биллинг: по окончании демо ВМ, диски, публичный IP и сетевые ресурсы удаляются полностью.",
            "Жёсткий spend cap провайдером не заявляется; контроль расходов обеспечивается TTL, квотами активных демо и показом ориентировочной стоимости до создания.",
            "Аренда включает только ВМ и сервер TalveLia. Бесплатных ИИ-агентов в аренде нет: для работы Kimi, Codex, Antigravity и Claude требуются собственный вход, подписка или API-ключ.").StopBillingNotice;
        RentAgentNoticeText.Text = quote?.AgentNotice ?? new ManagedServerQuote(
            "Алматы (Selectel kz-1 / kz-1a)", "kz-1", "kz-1a",
            "", "", "Selectel — управляемая ВМ", "Минимальная конфигурация (уточняется сервисом аренды)",
            null, null, true, true, false, "https://key.telmedex.example",
            "Модель оплаты Selectel — pay-as-you-go с почасовым списанием. Выключение ВМ НЕ останавливает биллинг: по окончании демо ВМ, диски, публичный IP и сетевые ресурсы удаляются полностью.",
            "Жёсткий spend cap провайдером не заявляется; контроль расходов обеспечивается TTL, квотами активных демо и показом ориентировочной стоимости до создания.",
            "Аренда включает только ВМ и сервер TalveLia. Бесплатных ИИ-агентов в аренде нет: для работы Kimi, Codex, Antigravity и Claude требуются собственный вход, подписка или API-ключ.").AgentNotice;
        RentLifecycleStatusText.Text = ManagedRentalStatusInfo.DisplayLabel(rentalState.Status);
        UpdateRentalCountdown();

        // A quote can be used only when the adapter is configured, the quote has an id, and any
        // required account login is bound.
        var quoteBindable = adapter.RentalAdapter.IsConfigured && quote is not null &&
                            !string.IsNullOrWhiteSpace(quote.QuoteId) &&
                            (!quote.AccountLoginRequired || quote.AccountBound);
        // Creation also needs both confirmations and a status of QuoteReady, Deleted or Error,
        // which allows a retry after deletion or failure.
        RentCreateButton.IsEnabled = !busy && quoteBindable && RentConfirmCostCheck.IsChecked == true &&
                                   RentConfirmDeleteCheck.IsChecked == true &&
                                   rentalState.Status is ManagedRentalStatus.QuoteReady or ManagedRentalStatus.Deleted or ManagedRentalStatus.Error;
        // Hints appear only when the feedback line is empty, so they never overwrite an error or a
        // success message.
        if (rentalState.Status == ManagedRentalStatus.QuoteReady && !quoteBindable && string.IsNullOrWhiteSpace(RentFeedbackText.Text))
        {
            if (!adapter.RentalAdapter.IsConfigured)
            {
                SetStatus(RentFeedbackText, "Сервис аренды пока не подключён в этой сборке — создание ВМ недоступно.", "Text2Brush");
            }
            else if (quote is { AccountLoginRequired: true, AccountBound: false })
            {
                SetStatus(RentFeedbackText, "Для создания арендованной ВМ требуется вход через TelmedexKey.", "Text2Brush");
            }
        }
        RentRefreshButton.Visibility = !busy && inst is not null && rentalState.Status is not (ManagedRentalStatus.Idle or ManagedRentalStatus.Deleted)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The upgrade is offered only for a demo instance that is provisioning or ready.
        RentUpgradeButton.Visibility = !busy && inst is {PlanMode: ManagedRentalPlanMode.Demo, Status: ManagedRentalStatus.Provisioning or ManagedRentalStatus.Ready}
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Handoff matches RentContinueClick's guard: a running instance with a server URL.
        var canHandoff = !busy && inst is { Status: ManagedRentalStatus.Provisioning or ManagedRentalStatus.Ready } &&
            !string.IsNullOrWhiteSpace(inst.ServerUrl);
        RentContinueButton.Visibility = canHandoff ? Visibility.Visible : Visibility.Collapsed;

        // The countdown ticks only for a demo instance with an expiry in Provisioning or Ready.
        // Otherwise the timer stops.
        if (inst is { PlanMode: ManagedRentalPlanMode.Demo, ExpiresAtUtc: { } } &&
            inst.Status is ManagedRentalStatus.Provisioning or ManagedRentalStatus.Ready)
        {
            countdownTimer.Start();
        }
        else
        {
            countdownTimer.Stop();
        }
    }

    private void UpdateRentalCountdown()
    {
        if (rentalState.Instance is { } inst)
        {
            // With an instance, the countdown is computed against the current UTC time. Without
            // one, the quote's TTL text is shown.
            RentCountdownText.Text = inst.FormatCountdown(DateTimeOffset.UtcNow);
            return;
        }
        RentCountdownText.Text = rentalState.Quote?.DemoTtlText ?? "Срок демо задаётся администратором";
    }

    // --- Обзор агентов (диагностика) ---

    private async void OpenAgentManagerClick(object sender, RoutedEventArgs e)
    {
        // Waits for the manager to close before refreshing discovery.
        await onOpenAgentManagerAsync();
        // После возврата из менеджера пересчитать статусы.
        await RefreshDiscoveryAsync();
    }

    private async void RefreshDiscoveryClick(object sender, RoutedEventArgs e)
    {
        await RefreshDiscoveryAsync();
    }

    private async Task RefreshDiscoveryAsync()
    {
        // Has no busy guard. It does nothing until a server is connected.
        if (connectedApi is null) { return; }
        try
        {
            var fresh = await adapter.DiscoverAgentsAsync(connectedApi, lifetimeCts.Token);
            // The state machine keeps the new summary, so RenderStage redraws the same list later.
            stateMachine.UpdateDiscovery(fresh);
            RenderDiscovery();
            SetStatus(DiscoveryStatusText, "Список агентов обновлён.", "OkBrush");
        }
        catch (Exception ex)
        {
            SetStatus(DiscoveryStatusText, ex.Message, "DangerBrush");
        }
    }

    private void ProceedToVoiceClick(object sender, RoutedEventArgs e)
    {
        stateMachine.ProceedToVoiceChoice();
        RenderStage();
        // Fire-and-forget. The loader checks the stage itself before applying its result.
        _ = LoadOnboardVoiceConfigAsync();
    }

    /// <summary>Подтянуть текущую конфигурацию голосового ввода с сервера, чтобы звёздочки отражали
    /// состояние на сервере, а не открывались пустыми. Если поток онбординга уже покинул шаг
    /// голосового выбора (например, пользователь сразу нажал «Готово»), результат игнорируется.</summary>
    private async Task LoadOnboardVoiceConfigAsync()
    {
        // Skipped while another operation is running, so those fields are left as they are.
        if (connectedApi is null || busy) { return; }
        busy = true;
        SetStatus(OnboardVoiceStatusText, "Загрузка текущих настроек голосового ввода…", "Text2Brush");
        UpdateBusyState();
        try
        {
            var state = await connectedApi.GetVoiceConfigAsync(lifetimeCts.Token);
            // Dropped if the view unloaded or the wizard moved past voice choice while loading.
            if (lifetimeCts.IsCancellationRequested || stateMachine.Stage != OnboardingStage.VoiceChoice) { return; }
            onboardVoiceState = state;
            // Local drafts are discarded so server state wins over earlier edits.
            onboardVoiceDrafts.Clear();
            OnboardVoiceSecretBox.Clear();
            // Only a configured provider that is known to the catalog is selected, silently, so no
            // draft is snapshotted.
            if (state.Configured && VoiceProviderCatalog.Find(state.Provider) is { } active)
            {
                onboardVoiceProviderId = active.Id;
                onboardVoiceDrafts[active.Id] = state.ToDraft(active.Id);
                onboardVoiceUpdating = true;
                OnboardVoiceProviderCombo.SelectedItem = active;
                onboardVoiceUpdating = false;
            }
            ApplyOnboardVoiceProviderUi();
            SetStatus(OnboardVoiceStatusText,
                state.Configured ? "Текущие настройки голосового ввода загружены с сервера." : "", "Text2Brush");
        }
        catch (OperationCanceledException) when (lifetimeCts.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            if (lifetimeCts.IsCancellationRequested) { return; }
            SetStatus(OnboardVoiceStatusText, VoiceConfigContract.FormatError(ex), "Text2Brush");
        }
        finally
        {
            busy = false;
            UpdateBusyState();
        }
    }

    private void VoiceChoiceChanged(object sender, RoutedEventArgs e)
    {
        // Событие может сработать до InitializeComponent(), пока элементы ещё null.
        if (VoiceChoiceInfoText is null || VoiceOnboardingConfigPanel is null) { return; }
        var visible = VoiceUseRadio.IsChecked == true;
        VoiceOnboardingConfigPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible)
        {
            // Hiding the voice panel wipes any typed provider secret.
            OnboardVoiceSecretBox.Clear();
        }
        VoiceChoiceInfoText.Text = visible
            ? "Выберите провайдера распознавания речи (TelmedexGate, Cloud.ru, Whisper API или собственный сервер) ниже или настройте его позже в «Серверы и доступы»."
            : "Кнопка микрофона и связанные элементы диктовки будут скрыты на всех экранах. Это не удаляет настройки провайдера и ключи — включить голосовой ввод можно позже в настройках.";
    }

    // --- Голосовой ввод (как в «Серверы и доступы», но в мастере первого входа) ---

    private void OnboardVoiceProviderSelected(object sender, SelectionChangedEventArgs e)
    {
        // Событие может сработать до InitializeComponent(), когда элементы ещё null.
        if (OnboardVoiceAudioNotice is null || onboardVoiceUpdating) { return; }
        // Non-provider items are ignored.
        if (OnboardVoiceProviderCombo.SelectedItem is not VoiceProviderSpec spec) { return; }
        // A timeout that doesn't parse is kept in the draft as null.
        int? timeout = int.TryParse(OnboardVoiceTimeoutBox.Text.Trim(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var parsedTimeout) ? parsedTimeout : null;
        // Saves the fields under the previous provider id before switching. The secret is passed
        // as null and the secret box is cleared.
        onboardVoiceDrafts[onboardVoiceProviderId] = new VoiceProviderDraft(
            onboardVoiceProviderId,
            OnboardVoiceBaseUrlBox.Text.Trim(),
            OnboardVoiceModelBox.Text.Trim(),
            OnboardVoiceLanguageBox.Text.Trim(),
            timeout,
            null,
            false,
            OnboardVoiceAllowPrivateNetworkCheck.IsChecked == true);
        OnboardVoiceSecretBox.Clear();
        onboardVoiceProviderId = spec.Id;
        ApplyOnboardVoiceProviderUi();
    }

    private void ApplyOnboardVoiceProviderUi()
    {
        // The spec comes from GetOrDefault. The draft comes from local edits if present, otherwise
        // from the server snapshot.
        var spec = VoiceProviderCatalog.GetOrDefault(onboardVoiceProviderId);
        if (!onboardVoiceDrafts.TryGetValue(spec.Id, out var draft))
        {
            draft = onboardVoiceState.ToDraft(spec.Id);
        }
        // Held through the writes and reset in finally even if a write throws.
        onboardVoiceUpdating = true;
        try
        {
            OnboardVoiceAudioNotice.Text = spec.AudioProcessingNotice;
            OnboardVoiceBaseUrlPanel.Visibility = spec.ShowBaseUrl ? Visibility.Visible : Visibility.Collapsed;
            OnboardVoiceBaseUrlLabel.Content = spec.BaseUrlLabel;
            OnboardVoiceBaseUrlHint.Text = spec.BaseUrlHint;
            OnboardVoiceBaseUrlBox.Text = draft.BaseUrl;
            OnboardVoiceAllowPrivateNetworkCheck.Visibility =
                spec.SupportsAllowPrivateNetwork ? Visibility.Visible : Visibility.Collapsed;
            // The checkbox is ticked only when the provider supports the option and the draft
            // enabled it.
            OnboardVoiceAllowPrivateNetworkCheck.IsChecked =
                spec.SupportsAllowPrivateNetwork && draft.AllowPrivateNetwork;

            OnboardVoiceModelPanel.Visibility = spec.ShowModel ? Visibility.Visible : Visibility.Collapsed;
            OnboardVoiceModelLabel.Content = spec.ModelLabel;
            OnboardVoiceModelHint.Text = spec.ModelHint;
            OnboardVoiceModelBox.Text = draft.Model;

            OnboardVoiceLanguagePanel.Visibility = spec.ShowLanguage ? Visibility.Visible : Visibility.Collapsed;
            // A blank draft language falls back to the spec default. Hidden language fields are
            // emptied.
            OnboardVoiceLanguageBox.Text = spec.ShowLanguage
                ? (string.IsNullOrWhiteSpace(draft.Language) ? spec.DefaultLanguage : draft.Language)
                : "";
            OnboardVoiceTimeoutPanel.Visibility = spec.ShowTimeout ? Visibility.Visible : Visibility.Collapsed;
            // Timeout precedence is draft, then spec default, then 60. Example: both null shows
            // "60".
            OnboardVoiceTimeoutBox.Text = spec.ShowTimeout
                ? (draft.TimeoutSeconds ?? spec.DefaultTimeoutSeconds ?? 60).ToString(CultureInfo.InvariantCulture)
                : "";

            OnboardVoiceSecretPanel.Visibility = spec.ShowSecret ? Visibility.Visible : Visibility.Collapsed;
            OnboardVoiceSecretLabel.Content = spec.SecretLabel;
            // The secret is never shown. Only a status derived from the server snapshot is
            // displayed.
            OnboardVoiceSecretStatus.Text = onboardVoiceState.SecretStatusText(spec);
        }
        finally
        {
            onboardVoiceUpdating = false;
        }
    }

    private bool TryBuildOnboardVoiceDraft(out VoiceProviderDraft draft, out string error)
    {
        var spec = VoiceProviderCatalog.GetOrDefault(onboardVoiceProviderId);
        int? timeout = null;
        // The timeout is parsed only when the provider shows that field. On failure a default
        // draft and the error are returned.
        if (spec.ShowTimeout && !VoiceProviderValidation.TryParseTimeout(OnboardVoiceTimeoutBox.Text, ref timeout, out error))
        {
            draft = VoiceProviderCatalog.DefaultDraft(spec.Id);
            return false;
        }
        draft = new VoiceProviderDraft(
            spec.Id,
            OnboardVoiceBaseUrlBox.Text.Trim(),
            OnboardVoiceModelBox.Text.Trim(),
            spec.ShowLanguage ? OnboardVoiceLanguageBox.Text.Trim() : "",
            timeout,
            string.IsNullOrEmpty(OnboardVoiceSecretBox.Password) ? null : OnboardVoiceSecretBox.Password,
            false,
            spec.SupportsAllowPrivateNetwork && OnboardVoiceAllowPrivateNetworkCheck.IsChecked == true);
        // Validation beyond the timeout is left to the server calls that use the draft.
        error = null;
        return true;
    }

    private async void OnboardVoiceTestClick(object sender, RoutedEventArgs e)
    {
        if (busy) { return; }
        if (connectedApi is null)
        {
            SetStatus(OnboardVoiceStatusText, "Сначала подключите сервер.", "DangerBrush");
            return;
        }
        if (!TryBuildOnboardVoiceDraft(out var draft, out var validationError))
        {
            SetStatus(OnboardVoiceStatusText, validationError ?? "Проверьте поля.", "DangerBrush");
            return;
        }
        busy = true;
        SetStatus(OnboardVoiceStatusText, "Проверка подключения к провайдеру…", "Text2Brush");
        UpdateBusyState();
        try
        {
            // The snapshot is sent with the draft. The result message is shown with a brush chosen
            // by Ok.
            var result = await connectedApi.TestVoiceConfigAsync(
                draft, onboardVoiceState, lifetimeCts.Token);
            if (lifetimeCts.IsCancellationRequested) { return; }
            SetStatus(OnboardVoiceStatusText, result.Message, result.Ok ? "OkBrush" : "DangerBrush");
        }
        catch (OperationCanceledException) when (lifetimeCts.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            if (lifetimeCts.IsCancellationRequested) { return; }
            SetStatus(OnboardVoiceStatusText, VoiceConfigContract.FormatError(ex), "DangerBrush");
        }
        finally
        {
            busy = false;
            UpdateBusyState();
        }
    }

    private async void OnboardVoiceSaveClick(object sender, RoutedEventArgs e)
    {
        if (busy) { return; }
        if (connectedApi is null)
        {
            SetStatus(OnboardVoiceStatusText, "Сначала подключите сервер.", "DangerBrush");
            return;
        }
        if (!TryBuildOnboardVoiceDraft(out var draft, out var validationError))
        {
            SetStatus(OnboardVoiceStatusText, validationError ?? "Проверьте поля.", "DangerBrush");
            return;
        }
        // The provider id is captured before the await so the following updates use the saved
        // provider.
        var targetProvider = draft.Provider;
        busy = true;
        SetStatus(OnboardVoiceStatusText, "Проверка и сохранение настроек провайдера…", "Text2Brush");
        UpdateBusyState();
        try
        {
            // Saves with check enabled. The returned configuration replaces the local snapshot.
            onboardVoiceState = await connectedApi.SaveVoiceConfigAsync(
                draft, check: true, onboardVoiceState, lifetimeCts.Token);
            if (lifetimeCts.IsCancellationRequested) { return; }
            onboardVoiceProviderId = targetProvider;
            // The draft is rebuilt from the returned state, so it holds no secret.
            onboardVoiceDrafts[targetProvider] = onboardVoiceState.ToDraft(targetProvider);
            if (VoiceProviderCatalog.Find(targetProvider) is { } active)
            {
                onboardVoiceUpdating = true;
                OnboardVoiceProviderCombo.SelectedItem = active;
                onboardVoiceUpdating = false;
            }
            // The saved secret is wiped from the box once the server has accepted it.
            OnboardVoiceSecretBox.Clear();
            ApplyOnboardVoiceProviderUi();
            SetStatus(OnboardVoiceStatusText, "Провайдер голосового ввода проверен и сохранён.", "OkBrush");
        }
        catch (OperationCanceledException) when (lifetimeCts.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            if (lifetimeCts.IsCancellationRequested) { return; }
            SetStatus(OnboardVoiceStatusText, VoiceConfigContract.FormatError(ex), "DangerBrush");
        }
        finally
        {
            busy = false;
            UpdateBusyState();
        }
    }

    private void CompleteOnboardingClick(object sender, RoutedEventArgs e)
    {
        var enabled = VoiceUseRadio.IsChecked == true;
        // The state machine records the choice into settings before secrets are wiped and the host
        // is notified.
        stateMachine.CompleteVoiceChoice(settings, enabled);
        ClearFormSecrets();
        onCompleted(enabled);
    }

    // --- Рендер ---

    private void RenderStage()
    {
        // Each stage sets a subtitle and shows exactly one panel. A stage not listed leaves the
        // panels unchanged.
        switch (stateMachine.Stage)
        {
            case OnboardingStage.ChooseServer:
                SubtitleText.Text = "Выберите способ подключения к серверу TalveLia";
                ShowOnlyPanel(ChooseServerPanel);
                break;
            case OnboardingStage.ExistingServer:
                SubtitleText.Text = "Подключение к уже установленному серверу";
                ShowOnlyPanel(ExistingServerPanel);
                break;
            case OnboardingStage.OwnServerSsh:
                SubtitleText.Text = "Установка TalveLia на ваш сервер по SSH";
                ShowOnlyPanel(OwnServerSshPanel);
                break;
            case OnboardingStage.HostKeyConfirmation:
                SubtitleText.Text = "Обязательная проверка ключа хоста SSH";
                ShowOnlyPanel(HostKeyPanel);
                break;
            case OnboardingStage.InstallingServer:
                SubtitleText.Text = "Установка и запуск TalveLia на сервере";
                ShowOnlyPanel(InstallingPanel);
                break;
            case OnboardingStage.RentManagedServer:
                SubtitleText.Text = "Аренда управляемого сервера (Selectel · Алматы)";
                ShowOnlyPanel(RentManagedPanel);
                // Re-rendered on entry so buttons reflect the current rental state.
                RenderRentalState();
                break;
            case OnboardingStage.AgentDiscovery:
                SubtitleText.Text = "Проверка установленных агентов и статусов входа";
                // Cards are rebuilt before the panel becomes visible.
                RenderDiscovery();
                ShowOnlyPanel(AgentDiscoveryPanel);
                break;
            case OnboardingStage.VoiceChoice:
                SubtitleText.Text = "Настройка видимости голосового ввода";
                ShowOnlyPanel(VoiceChoicePanel);
                break;
        }
    }

    private void RenderDiscovery()
    {
        // The list is rebuilt from scratch on each call. Without a summary, a catalog-only one is
        // used.
        DiscoveryAgentsList.Children.Clear();
        var discovery = stateMachine.Discovery ?? AgentDiscoverySummary.BuildFromCatalog(null);
        DiscoveryReminderText.Text = discovery.AgentAuthReminder;
        foreach (var agent in discovery.Agents)
        {
            var card = new Border
            {
                Background = (Brush)FindResource("Panel2Brush"),
                BorderBrush = (Brush)FindResource("LineBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 8)
            };
            var row = new DockPanel();
            var status = new TextBlock
            {
                Text = agent.StatusText,
                Foreground = (Brush)FindResource(agent.Installed && agent.AuthVerified
                    ? "OkBrush"
                    : "Text2Brush"),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(status, Dock.Right);
            row.Children.Add(status);
            var details = new StackPanel();
            details.Children.Add(new TextBlock { Text = agent.Name, FontWeight = FontWeights.SemiBold });
            details.Children.Add(new TextBlock
            {
                Text = !string.IsNullOrWhiteSpace(agent.Note)
                    ? agent.Note
                    : agent.Installed
                        ? "Установлен · auth: " + agent.AuthState
                        : "Не установлен — можно установить отдельным действием",
                Foreground = (Brush)FindResource("Text2Brush"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            });
            // A help link appears only when the URL passes UrlGuard.TryNormalize. The normalized
            // URI is what gets opened.
            if (!string.IsNullOrWhiteSpace(agent.AccountHelpUrl) &&
                UrlGuard.TryNormalize(agent.AccountHelpUrl, out var helpUri))
            {
                var link = new Button
                {
                    Content = (agent.AccountHelpLabel ?? "Как завести аккаунт") + " ↗",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 6, 0, 0)
                };
                link.Click += (_, _) =>
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(helpUri.AbsoluteUri) { UseShellExecute = true });
                    }
                    catch (Exception)
                    {
                        GlobalNoticeText.Text = "Не удалось открыть браузер: " + helpUri.AbsoluteUri;
                    }
                };
                details.Children.Add(link);
            }
            row.Children.Add(details);
            card.Child = row;
            DiscoveryAgentsList.Children.Add(card);
        }
    }

    private void ShowOnlyPanel(UIElement active)
    {
        // Visibility is matched by reference, so passing a panel outside this list hides all of
        // them.
        foreach (var panel in new UIElement[]
                 {
                     ChooseServerPanel, ExistingServerPanel, OwnServerSshPanel, HostKeyPanel,
                     InstallingPanel, RentManagedPanel, AgentDiscoveryPanel, VoiceChoicePanel
                 })
        {
            panel.Visibility = ReferenceEquals(panel, active) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void UpdateBusyState()
    {
        // Only form inputs are toggled here. Rental buttons follow busy through RenderRentalState.
        ExistingUrlBox.IsEnabled = !busy;
        ExistingTokenBox.IsEnabled = !busy;
        ExistingNameBox.IsEnabled = !busy;
        ExistingTestButton.IsEnabled = !busy;
        ExistingConnectButton.IsEnabled = !busy;
        SshStartButton.IsEnabled = !busy;
        OnboardVoiceProviderCombo.IsEnabled = !busy;
        OnboardVoiceBaseUrlBox.IsEnabled = !busy;
        OnboardVoiceModelBox.IsEnabled = !busy;
        OnboardVoiceLanguageBox.IsEnabled = !busy;
        OnboardVoiceTimeoutBox.IsEnabled = !busy;
        OnboardVoiceSecretBox.IsEnabled = !busy;
        OnboardVoiceAllowPrivateNetworkCheck.IsEnabled = !busy;
        OnboardVoiceTestButton.IsEnabled = !busy;
        OnboardVoiceSaveButton.IsEnabled = !busy;
    }

    private void SetStatus(TextBlock target, string text, string brushKey)
    {
        target.Text = text;
        // FindResource throws if the brush key is missing from the resources.
        target.Foreground = (Brush)FindResource(brushKey);
    }

    private void ClearFormSecrets()
    {
        // Covers every secret input in the wizard, plus the loaded key bytes.
        ExistingTokenBox.Clear();
        SshPasswordBox.Clear();
        SshPassphraseBox.Clear();
        OnboardVoiceSecretBox.Clear();
        ClearSshKey();
    }

    private void ClearSshKey()
    {
        if (sshKeyBytes is not null) { Array.Clear(sshKeyBytes); }
        sshKeyBytes = null;
        // The label may still be null when this runs during early initialization.
        if (SshKeyFileLabel is not null) { SshKeyFileLabel.Text = "Файл не выбран"; }
    }

    private void Cleanup()
    {
        // Order matters: background work stops, the pending host-key wait is rejected, the SSH run
        // is cancelled and its installer discarded, secrets are wiped, and the lifetime source is
        // cancelled before being disposed.
        countdownTimer.Stop();
        StopRentalPolling();
        pendingHostKeyDecision?.TrySetResult(false);
        sshRunCts?.Cancel();
        activeInstaller?.Discard();
        ClearFormSecrets();
        lifetimeCts.Cancel();
        lifetimeCts.Dispose();
    }

    /// <summary>
    /// Скрывает любые ссылки (host-urls) и секретные параметры перед выводом в UI.
    /// </summary>
    private static string SanitizeLog(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) { return ""; }
        // First pass: every http or https run up to whitespace becomes the hidden-link marker.
        var masked = Regex.Replace(value, @"https?://\S+", "<ссылка скрыта>", RegexOptions.IgnoreCase);
        // Second pass: known secret names followed by ":" or "=" have their value replaced, and
        // the separator becomes "=". Example: "token: abc" becomes "token=" plus the hidden
        // marker.
        return Regex.Replace(
            masked,
            @"(?i)(authorization[_-]?url|user[_-]?code|access[_-]?token|api[_-]?key|password|secret|token)\s*[:=]\s*\S+",
            "$1=<скрыто>");
    }
}
