/*
 * Drives the voice-provider part of the settings window. It switches the form between provider
 * specs, keeps a per-provider draft of the non-secret fields, and runs load, test, save and reset
 * requests against the server's voice configuration. Each request starts through
 * BeginVoiceOperation, which increments voiceGeneration and replaces voiceOpCts; a reply whose
 * generation no longer matches is dropped, so it cannot overwrite newer state. voiceBusy and
 * voiceForbidden gate the action buttons through UpdateVoiceActionButtons. voiceUpdatingUi stops
 * code-driven combo changes from re-entering VoiceProviderSelected. Server replies go through
 * ApplyServerSnapshot, which replaces serverVoiceState, reseeds the drafts and redraws the form
 * and summary.
 */
using TalveLia.Core;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalveLia.Desktop;

public partial class SettingsWindow
{
    private void VoiceEnabledChanged(object sender, RoutedEventArgs e)
    {
        UpdateVoiceEnabledHint();
    }

    private void UpdateVoiceEnabledHint()
    {
        // Returns early while the hint element is not yet available, so the method does nothing if
        // it is called before the window's named elements exist.
        if (VoiceHiddenHint == null)
            return;
        // The hint is shown whenever the checkbox is not explicitly checked, so an indeterminate
        // (null) state counts as disabled.
        VoiceHiddenHint.Visibility = VoiceInputEnabledCheck.IsChecked == true
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void VoiceProviderSelected(object sender, SelectionChangedEventArgs e)
    {
        // A null VoiceAudioNotice means the form is not built yet. voiceUpdatingUi means the
        // selection was set by code that already updated currentProviderId, so capturing a draft
        // here would file the form under the wrong provider.
        if (VoiceAudioNotice == null || voiceUpdatingUi)
            return;
        if (VoiceProviderCombo.SelectedItem is not VoiceProviderSpec newSpec)
            return;

        // Собранный черновик предыдущего провайдера сохраняется без секрета.
        providerDrafts[currentProviderId] = CaptureNonSecretDraft(currentProviderId);
        // The typed secret is never stored in a draft, so switching providers discards it. The
        // clear-secret and private-network ticks are reset so they cannot carry over to the new
        // provider; the old provider's private-network value is already in its draft.
        VoiceSecretBox.Clear();
        VoiceClearSecretCheck.IsChecked = false;
        if (VoiceAllowPrivateNetworkCheck != null)
            VoiceAllowPrivateNetworkCheck.IsChecked = false;

        currentProviderId = newSpec.Id;
        // Redraws the form from the new spec, using its cached draft if there is one, otherwise
        // the server snapshot.
        ApplySelectedProviderUi();
    }

    /// <summary>
    /// Supplies language and timeout for fields the spec hides, so building a draft does not blank
    /// them. A cached draft wins, then the server snapshot if it is for the same provider, else
    /// (null, null). Example: the server is configured for provider P with language "ru" and
    /// timeout 30, and no draft exists; the call for P returns ("ru", 30).
    /// </summary>
    private (string? Language, int? TimeoutSeconds) HiddenDefaultsFor(string providerId)
    {
        if (providerDrafts.TryGetValue(providerId, out var cached))
            return (cached.Language, cached.TimeoutSeconds);
        if (serverVoiceState.Configured &&
            string.Equals(serverVoiceState.Provider, providerId, StringComparison.Ordinal))
            return (serverVoiceState.Language, serverVoiceState.TimeoutSeconds);
        return (null, null);
    }

    private VoiceProviderDraft CaptureNonSecretDraft(string providerId)
    {
        var spec = VoiceProviderCatalog.GetOrDefault(providerId);
        var (language, timeout) = HiddenDefaultsFor(providerId);
        // This parse is lenient: text such as "abc" becomes a null timeout instead of an error,
        // unlike TryBuildVoiceDraft, which rejects it.
        if (spec.ShowTimeout)
            timeout = int.TryParse(VoiceTimeoutBox.Text.Trim(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                ? parsed : null;
        // Base URL and model are always read from their boxes, even when the panels are hidden,
        // because ApplySelectedProviderUi filled them from the draft. Secret is null and
        // clear-secret is false by construction.
        return new VoiceProviderDraft(
            providerId,
            VoiceBaseUrlBox.Text.Trim(),
            VoiceModelBox.Text.Trim(),
            spec.ShowLanguage ? VoiceLanguageBox.Text.Trim() : language,
            timeout,
            null, false,
            spec.ShowAllowPrivateNetwork && VoiceAllowPrivateNetworkCheck.IsChecked == true);
    }

    private void ApplySelectedProviderUi()
    {
        var spec = VoiceProviderCatalog.GetOrDefault(currentProviderId);
        // If the provider has no draft yet, the form is seeded from the server snapshot through
        // ToDraft.
        if (!providerDrafts.TryGetValue(spec.Id, out var draft))
            draft = serverVoiceState.ToDraft(spec.Id);
        // Every assignment below can raise change events, so the flag is set for the whole block;
        // finally clears it even if an assignment throws.
        voiceUpdatingUi = true;
        try
        {
            VoiceAudioNotice.Text = spec.AudioProcessingNotice;
            VoiceBaseUrlPanel.Visibility = spec.ShowBaseUrl ? Visibility.Visible : Visibility.Collapsed;
            VoiceBaseUrlLabel.Content = spec.BaseUrlLabel;
            VoiceBaseUrlHint.Text = spec.BaseUrlHint;
            VoiceBaseUrlBox.Text = draft.BaseUrl;
            VoiceAllowPrivateNetworkCheck.Visibility = spec.ShowAllowPrivateNetwork
                ? Visibility.Visible : Visibility.Collapsed;
            VoiceAllowPrivateNetworkHint.Visibility = spec.ShowAllowPrivateNetwork
                ? Visibility.Visible : Visibility.Collapsed;
            VoiceAllowPrivateNetworkCheck.IsChecked =
                spec.ShowAllowPrivateNetwork && draft.AllowPrivateNetwork;
            VoiceModelPanel.Visibility = spec.ShowModel ? Visibility.Visible : Visibility.Collapsed;
            VoiceModelLabel.Content = spec.ModelLabel;
            VoiceModelHint.Text = spec.ModelHint;
            VoiceModelBox.Text = draft.Model;
            VoiceLanguagePanel.Visibility = spec.ShowLanguage ? Visibility.Visible : Visibility.Collapsed;
            VoiceLanguageBox.Text = spec.ShowLanguage ? draft.Language ?? "" : "";
            VoiceTimeoutPanel.Visibility = spec.ShowTimeout ? Visibility.Visible : Visibility.Collapsed;
            // Timeout falls back from the draft, to the spec default, to 60. Example: draft
            // timeout null and spec default null give "60".
            VoiceTimeoutBox.Text = spec.ShowTimeout
                ? (draft.TimeoutSeconds ?? spec.DefaultTimeoutSeconds ?? 60).ToString(
                    System.Globalization.CultureInfo.InvariantCulture)
                : "";
            VoiceSecretPanel.Visibility = spec.ShowSecret ? Visibility.Visible : Visibility.Collapsed;
            VoiceSecretLabel.Content = spec.SecretLabel;
            // The status comes from the server state only; a secret typed into the box is not
            // reflected here.
            VoiceSecretStatus.Text = serverVoiceState.SecretStatusText(spec);
            // Clearing is offered only when the secret is optional and the server holds one for
            // this same provider. In every other case the box is hidden and unticked, so a hidden
            // tick cannot be sent with a save.
            var canClear = !spec.SecretRequired
                && serverVoiceState.Configured
                && string.Equals(serverVoiceState.Provider, spec.Id, StringComparison.Ordinal)
                && serverVoiceState.HasSecret;
            VoiceClearSecretCheck.Visibility = canClear ? Visibility.Visible : Visibility.Collapsed;
            if (!canClear)
                VoiceClearSecretCheck.IsChecked = false;
        }
        finally
        {
            voiceUpdatingUi = false;
        }
        // Runs after voiceUpdatingUi is released, so the button state reflects the redrawn form.
        UpdateVoiceActionButtons();
    }

    /// <summary>
    /// Discards everything learned from the server when the connection target changes. Incrementing
    /// the generation makes any in-flight reply stale. voiceBusy is cleared here because that
    /// operation's finally block skips the reset once its generation no longer matches.
    /// </summary>
    private void ResetServerVoiceView(string summaryText)
    {
        voiceGeneration++;
        voiceOpCts?.Cancel();
        voiceOpCts?.Dispose();
        voiceOpCts = null;
        voiceBusy = false;
        providerDrafts.Clear();
        VoiceSecretBox.Clear();
        VoiceClearSecretCheck.IsChecked = false;
        if (VoiceAllowPrivateNetworkCheck != null)
            VoiceAllowPrivateNetworkCheck.IsChecked = false;
        serverVoiceState = VoiceConfigSnapshot.Empty;
        voiceForbidden = false;
        if (VoiceProviderStateText != null)
            VoiceProviderStateText.Text = summaryText;
        if (VoiceConfigStatus != null)
            VoiceConfigStatus.Text = "";
        // The provider choice is kept, but the form falls back to empty defaults because the
        // drafts and snapshot were just cleared.
        if (VoiceAudioNotice != null)
            ApplySelectedProviderUi();
    }

    /// <summary>Новое поколение операции /v1/voice/config и её линкованный токен отмены.</summary>
    private (int Generation, CancellationToken Token) BeginVoiceOperation()
    {
        // The previous operation's token is cancelled before the new source is made. That
        // operation's pending await ends in OperationCanceledException, which its filtered catch
        // swallows because the generation now differs.
        voiceGeneration++;
        voiceOpCts?.Cancel();
        voiceOpCts?.Dispose();
        // Линковка с voiceCts: закрытие окна отменяет и фоновые операции.
        voiceOpCts = CancellationTokenSource.CreateLinkedTokenSource(voiceCts.Token);
        // Callers compare the returned generation with voiceGeneration after each await to detect
        // stale results.
        return (voiceGeneration, voiceOpCts.Token);
    }

    private void UpdateVoiceStateSummary()
    {
        if (VoiceProviderStateText == null)
            return;
        // The missing-rights message takes priority over any configured state.
        if (voiceForbidden)
        {
            VoiceProviderStateText.Text =
                "Нет прав на изменение провайдера распознавания на этом сервере " +
                "(требуются права администратора). Словарь и микрофон можно менять локально.";
            return;
        }
        if (!serverVoiceState.Configured)
        {
            // A server state of "invalid" gets its own message; any other unconfigured state is
            // reported as not set up.
            VoiceProviderStateText.Text = serverVoiceState.State == "invalid"
                ? "Сервер: конфигурация распознавания повреждена — задайте провайдера заново."
                : "Сервер: провайдер распознавания речи пока не настроен.";
            return;
        }
        // The display name falls back to the raw provider id, then to a generic label.
        var name = VoiceProviderCatalog.Find(serverVoiceState.Provider)?.DisplayName
                   ?? serverVoiceState.Provider ?? "Неизвестный провайдер";
        // Shows the fingerprint when the server sent one, a generic saved-secret note when it did
        // not, or no-key when there is no secret.
        var secret = serverVoiceState.HasSecret
            ? string.IsNullOrWhiteSpace(serverVoiceState.SecretFingerprint)
                ? "секрет сохранён"
                : $"секрет {serverVoiceState.SecretFingerprint}"
            : "без ключа";
        VoiceProviderStateText.Text = $"Сервер: {name} · {secret}";
    }

    private void UpdateVoiceActionButtons()
    {
        if (VoiceReloadButton == null)
            return;
        // Reload stays enabled when forbidden, so the user can retry after rights change. Test and
        // save need both flags clear, and reset also needs a configured server state.
        var checkPossible = !voiceBusy && !voiceForbidden;
        VoiceReloadButton.IsEnabled = !voiceBusy;
        VoiceTestButton.IsEnabled = checkPossible;
        VoiceSaveButton.IsEnabled = checkPossible;
        VoiceResetButton.IsEnabled = checkPossible && serverVoiceState.Configured;
    }

    /// <summary>Совпадают ли текущие адрес и ключ формы с уже подключённым в этом же сеансе сервером.</summary>
    private bool IsSameAsConnectedProfile()
    {
        // Without a client, server and token captured at construction there is no session to
        // match, so the answer is always false.
        if (initialVoiceClient == null || initialConnectedServer == null || initialConnectedToken == null)
            return false;
        try
        {
            // The address is compared as a normalised absolute URI ignoring case; the token is
            // compared exactly. An ArgumentException from parsing counts as a mismatch.
            var profile = ServerProfile.Parse(Address.Text);
            return string.Equals(profile.BaseUri.AbsoluteUri, initialConnectedServer, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(AccessToken.Password, initialConnectedToken, StringComparison.Ordinal);
        }
        catch (ArgumentException) { return false; }
    }

    /// <summary>Клиент для голосовой конфигурации: общий с подключённым сервером или новый по текущей форме.</summary>
    private bool TryResolveVoiceClient(
        out IVoiceConfigClient? client, out bool owned,
        out string? error)
    {
        // The shared client is returned with owned false, so callers must not dispose it; a client
        // built below is owned and disposed by the caller's finally block.
        if (IsSameAsConnectedProfile() && initialVoiceClient != null)
        {
            client = initialVoiceClient;
            owned = false;
            error = null;
            return true;
        }
        try
        {
            var profile = ServerProfile.Parse(Address.Text);
            // The address is parsed first, so a bad address gives the second message and a valid
            // address with a blank token gives this one.
            if (string.IsNullOrWhiteSpace(AccessToken.Password))
            {
                client = null; owned = false;
                error = "Сначала укажите HTTPS-адрес сервера и API-токен профиля.";
                return false;
            }
            client = new ApiClient(profile, AccessToken.Password);
            owned = true;
            error = null;
            return true;
        }
        catch (ArgumentException)
        {
            client = null; owned = false;
            error = "Сначала укажите корректный HTTPS-адрес сервера и API-токен профиля.";
            return false;
        }
    }

    /// <summary>Черновик с формы; ошибка локальной проверки не ломает окно настроек.</summary>
    private bool TryBuildVoiceDraft(out VoiceProviderDraft draft, out string? error)
    {
        // Unlike CaptureNonSecretDraft, the timeout is validated strictly. TryParseTimeout
        // receives the hidden default by ref; on failure the caller gets the error and a default
        // draft that must not be sent.
        var spec = VoiceProviderCatalog.GetOrDefault(currentProviderId);
        var (language, timeout) = HiddenDefaultsFor(spec.Id);
        if (spec.ShowTimeout &&
            !VoiceProviderValidation.TryParseTimeout(VoiceTimeoutBox.Text, ref timeout, out error))
        {
            draft = VoiceProviderCatalog.DefaultDraft(spec.Id);
            return false;
        }
        // An empty secret box yields null rather than an empty string.
        draft = new VoiceProviderDraft(
            spec.Id,
            VoiceBaseUrlBox.Text.Trim(),
            VoiceModelBox.Text.Trim(),
            spec.ShowLanguage ? VoiceLanguageBox.Text.Trim() : language,
            timeout,
            string.IsNullOrEmpty(VoiceSecretBox.Password) ? null : VoiceSecretBox.Password,
            VoiceClearSecretCheck.IsChecked == true,
            spec.ShowAllowPrivateNetwork && VoiceAllowPrivateNetworkCheck.IsChecked == true);
        error = null;
        return true;
    }

    private void SetVoiceFeedback(string text, string brushKey)
    {
        VoiceConfigStatus.Text = text;
        VoiceConfigStatus.Foreground = (Brush)FindResource(brushKey);
    }

    private async void VoiceReloadClick(object sender, RoutedEventArgs e)
    {
        await LoadVoiceConfigAsync();
    }

    private async System.Threading.Tasks.Task LoadVoiceConfigAsync()
    {
        // Prevents overlapping loads; this method is also called from the window's Loaded handler.
        if (voiceBusy) return;
        if (!TryResolveVoiceClient(out var client, out var owned, out var resolveError) || client == null)
        {
            SetVoiceFeedback(resolveError ?? "Нет подключения к серверу.", "DangerBrush");
            return;
        }
        var (gen, token) = BeginVoiceOperation();
        voiceBusy = true;
        // Cleared before the request so a successful retry lifts an earlier forbidden state.
        voiceForbidden = false;
        SetVoiceFeedback("Загрузка настроек провайдера с сервера…", "Text2Brush");
        UpdateVoiceActionButtons();
        try
        {
            var snapshot = await client.GetVoiceConfigAsync(token);
            // A newer operation or a reset started while waiting; its state must not be
            // overwritten.
            if (gen != voiceGeneration) return;
            ApplyServerSnapshot(snapshot);
            SetVoiceFeedback("Настройки провайдера загружены с сервера.", "OkBrush");
        }
        catch (OperationCanceledException) when (voiceCts.IsCancellationRequested || gen != voiceGeneration)
        {
        }
        catch (ApiException apiException) when (apiException.Status == 403 || apiException.Code == "forbidden")
        {
            // A 403 status or a "forbidden" code marks the server as read-only for this user,
            // which disables test, save and reset. The message uses the neutral brush rather than
            // the danger brush.
            if (gen != voiceGeneration) return;
            voiceForbidden = true;
            UpdateVoiceStateSummary();
            SetVoiceFeedback(VoiceConfigContract.FormatError(apiException), "Text2Brush");
        }
        catch (Exception exception)
        {
            if (gen != voiceGeneration) return;
            SetVoiceFeedback(VoiceConfigContract.FormatError(exception), "DangerBrush");
        }
        finally
        {
            // An owned client is disposed even when the result is stale. The busy flag is released
            // only by the current generation, because a newer operation owns it.
            if (owned && client is IDisposable disposable) disposable.Dispose();
            if (gen == voiceGeneration)
            {
                voiceBusy = false;
                UpdateVoiceActionButtons();
            }
        }
    }

    private async void VoiceTestClick(object sender, RoutedEventArgs e)
    {
        // The same guards as the buttons, in case the click arrives before the buttons are
        // disabled.
        if (voiceBusy || voiceForbidden) return;
        if (!TryBuildVoiceDraft(out var draft, out var draftError))
        {
            SetVoiceFeedback(draftError ?? "Проверьте параметры провайдера.", "DangerBrush");
            return;
        }
        if (!TryResolveVoiceClient(out var client, out var owned, out var resolveError) || client == null)
        {
            SetVoiceFeedback(resolveError ?? "Нет подключения к серверу.", "DangerBrush");
            return;
        }
        var (gen, token) = BeginVoiceOperation();
        voiceBusy = true;
        SetVoiceFeedback("Проверка подключения к провайдеру…", "Text2Brush");
        UpdateVoiceActionButtons();
        try
        {
            // A test sends the draft with the current server state but does not change
            // serverVoiceState or the form.
            var result = await client.TestVoiceConfigAsync(draft, serverVoiceState, token);
            if (gen != voiceGeneration) return;
            SetVoiceFeedback(result.Message, result.Ok ? "OkBrush" : "DangerBrush");
        }
        catch (OperationCanceledException) when (voiceCts.IsCancellationRequested || gen != voiceGeneration)
        {
        }
        catch (Exception exception)
        {
            if (gen != voiceGeneration) return;
            SetVoiceFeedback(VoiceConfigContract.FormatError(exception), "DangerBrush");
        }
        finally
        {
            if (owned && client is IDisposable disposable) disposable.Dispose();
            if (gen == voiceGeneration)
            {
                voiceBusy = false;
                UpdateVoiceActionButtons();
            }
        }
    }

    private async void VoiceSaveClick(object sender, RoutedEventArgs e)
    {
        if (voiceBusy || voiceForbidden) return;
        if (!TryBuildVoiceDraft(out var draft, out var draftError))
        {
            SetVoiceFeedback(draftError ?? "Проверьте параметры провайдера.", "DangerBrush");
            return;
        }
        if (!TryResolveVoiceClient(out var client, out var owned, out var resolveError) || client == null)
        {
            SetVoiceFeedback(resolveError ?? "Нет подключения к серверу.", "DangerBrush");
            return;
        }
        var (gen, token) = BeginVoiceOperation();
        voiceBusy = true;
        SetVoiceFeedback("Проверка и сохранение настроек провайдера на сервере…", "Text2Brush");
        UpdateVoiceActionButtons();
        try
        {
            // The returned snapshot replaces the server state through ApplyServerSnapshot, which
            // also wipes the secret box.
            var saved = await client.SaveVoiceConfigAsync(draft, true, serverVoiceState, token);
            if (gen != voiceGeneration) return;
            ApplyServerSnapshot(saved);
            SetVoiceFeedback("Настройки голосового ввода проверены и сохранены на сервере.", "OkBrush");
        }
        catch (OperationCanceledException) when (voiceCts.IsCancellationRequested || gen != voiceGeneration)
        {
        }
        catch (Exception exception)
        {
            if (gen != voiceGeneration) return;
            SetVoiceFeedback(VoiceConfigContract.FormatError(exception), "DangerBrush");
        }
        finally
        {
            if (owned && client is IDisposable disposable) disposable.Dispose();
            if (gen == voiceGeneration)
            {
                voiceBusy = false;
                UpdateVoiceActionButtons();
            }
        }
    }

    private async void VoiceResetClick(object sender, RoutedEventArgs e)
    {
        if (voiceBusy || voiceForbidden) return;
        // The default button is No, and any answer other than Yes stops before a client is
        // resolved.
        if (MessageBox.Show(this,
            "Сбросить сохранённые настройки провайдера голосового ввода на сервере?",
            "TalveLia", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        if (!TryResolveVoiceClient(out var client, out var owned, out var resolveError) || client == null)
        {
            SetVoiceFeedback(resolveError ?? "Нет подключения к серверу.", "DangerBrush");
            return;
        }
        var (gen, token) = BeginVoiceOperation();
        voiceBusy = true;
        SetVoiceFeedback("Сброс настроек провайдера на сервере…", "Text2Brush");
        UpdateVoiceActionButtons();
        try
        {
            // The snapshot the server returns after deletion is applied like a load result, so the
            // form and summary show the reset state.
            var cleared = await client.DeleteVoiceConfigAsync(token);
            if (gen != voiceGeneration) return;
            providerDrafts.Clear();
            ApplyServerSnapshot(cleared);
            SetVoiceFeedback("Настройки провайдера сброшены.", "OkBrush");
        }
        catch (OperationCanceledException) when (voiceCts.IsCancellationRequested || gen != voiceGeneration)
        {
        }
        catch (Exception exception)
        {
            if (gen != voiceGeneration) return;
            SetVoiceFeedback(VoiceConfigContract.FormatError(exception), "DangerBrush");
        }
        finally
        {
            if (owned && client is IDisposable disposable) disposable.Dispose();
            if (gen == voiceGeneration)
            {
                voiceBusy = false;
                UpdateVoiceActionButtons();
            }
        }
    }

    /// <summary>
    /// Replaces the local state wholesale: the secret box, the clear tick and all drafts go, and
    /// only the server provider's draft is reseeded. If the provider id is not in the catalog, the
    /// combo keeps its selection and the form shows that provider with empty defaults.
    /// </summary>
    private void ApplyServerSnapshot(VoiceConfigSnapshot snapshot)
    {
        VoiceSecretBox.Clear();
        VoiceClearSecretCheck.IsChecked = false;
        providerDrafts.Clear();
        serverVoiceState = snapshot;
        if (snapshot.Configured)
        {
            var spec = VoiceProviderCatalog.Find(snapshot.Provider);
            if (spec != null)
            {
                providerDrafts[spec.Id] = snapshot.ToDraft(spec.Id);
                currentProviderId = spec.Id;
                // Guards the combo assignment so VoiceProviderSelected does not capture the old
                // provider's form under the new id.
                voiceUpdatingUi = true;
                VoiceProviderCombo.SelectedItem = spec;
                voiceUpdatingUi = false;
            }
        }
        ApplySelectedProviderUi();
        UpdateVoiceStateSummary();
    }
}
