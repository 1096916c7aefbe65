/*
 * Hosts a local web page in WebView2 and relays messages between that page and the desktop app.
 * InitializeAsync runs once on Loaded: it maps a virtual host to the app's FleetView folder,
 * allows only the start URL to load, and subscribes RequestAsync to page messages. RequestAsync
 * handles "goReady", "goSelected", "goDictation", "goUpload" and "request" messages, forwarding
 * requests through ApiClient and answering with a "response" message that carries the same id and
 * page. Pushes to the page are skipped after dispose, and the visibility, voice and theme-palette
 * pushes also wait until the page sends goReady. Only one dictation can run at a time; its state
 * is shared by HandleDictationAsync and CancelDictation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TalveLia.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace TalveLia.Desktop;

internal sealed partial class GoView : ContentControl, IDisposable
{
    private const string Host = "go.talvelia.invalid";
    private const string Origin = "https://go.talvelia.invalid";
    /// <summary>
    /// The only URL the view may navigate to, and the only message source RequestAsync accepts.
    /// </summary>
    private const string Start = Origin + "/go.html";
    private readonly ApiClient api;
    private readonly Dictionary<Guid, CancellationTokenSource> goUploads = new();
    private readonly WebView2 view = new();
    private bool dark;
    /// <summary>
    /// Linked to the profile token and cancelled by Dispose; every async path and every push checks
    /// it before touching the browser.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// browserReady becomes true only when the page sends goReady, so pushes sent before that point
    /// are dropped rather than queued.
    /// </summary>
    private bool disposed, open, browserReady;
    private string? selectedSession;
    public event Action<string>? Selected;
    private readonly Func<(int MicrophoneDevice, string Preset)> voiceSettings;
    private bool voiceEnabled;
    /// <summary>
    /// These three fields together describe the single active recording; recordingId is Guid.Empty
    /// when no recording is active.
    /// </summary>
    private CancellationTokenSource? dictation;
    private MicrophoneRecorder? microphone;
    private Guid recordingId;

    /// <summary>
    /// The length cap is the Base64 size of the byte cap: ceil(65,536 / 3) × 4 = 87,384 characters.
    /// The decoded bytes must start with the JPEG start marker FF D8 and end with the end marker FF
    /// D9.
    /// </summary>
    private static Attachment CameraAttachment(string payload)
    {
        if (payload.Length > 87_384 || payload.Length == 0) throw new ArgumentException("Размер фотографии превышает предел.");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(payload); }
        catch (FormatException exception) { throw new ArgumentException("Неверный формат фотографии.", exception); }
        if (bytes.Length < 4 || bytes.Length > 65_536 || bytes[0] != 0xff || bytes[1] != 0xd8 || bytes[^2] != 0xff || bytes[^1] != 0xd9) throw new ArgumentException("Неверный формат фотографии.");
        return Attachment.FromBytes("Фото.jpg", bytes);
    }

    /// <summary>
    /// Errors of these two types from posting are ignored, as in the other push helpers.
    /// </summary>
    private void GoUploadEvent(object data)
    {
        if (disposed || lifetime.IsCancellationRequested) return;
        try { view.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "goUpload", data })); }
        catch (InvalidOperationException) { }
        catch (System.Runtime.InteropServices.COMException) { }
    }

    public void ShowChat(string session, bool darkTheme)
    {
        // Moving to a different session stops any recording, but a null session keeps it running
        // while still clearing selectedSession.
        if (session != null && session != selectedSession) CancelDictation();
        selectedSession = session;
        open = true;
        dark = darkTheme;
        if (view.CoreWebView2 is { } core) ApplyTheme(core);
        PublishVisibility();
    }

    public void Suspend()
    {
        // open is cleared before CancelDictation runs, so VoiceEvent suppresses the "disabled"
        // error that would otherwise reach the page.
        open = false;
        CancelDictation();
        PublishVisibility();
    }

    public void RefreshTheme(bool darkTheme)
    {
        dark = darkTheme;
        if (view.CoreWebView2 is { } core) ApplyTheme(core);
    }

    private void ApplyTheme(CoreWebView2 core)
    {
        // Reads the "<key>Brush" resource and formats it as #RRGGBB with alpha dropped. For
        // example, R=30, G=144, B=255 gives "#1E90FF". A missing key or a brush that is not a
        // SolidColorBrush throws.
        string Color(string key)
        {
            System.Windows.Media.Color c = ((System.Windows.Media.SolidColorBrush)FindResource(key + "Brush")).Color;
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }
        // The preferred color scheme is applied even before goReady, while the palette below is
        // only posted once the page is listening.
        core.Profile.PreferredColorScheme = dark ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;
        if (!browserReady || disposed) return;
        var colors = new Dictionary<string, string>
        {
            ["canvas"] = Color("Bg"), ["rail"] = Color("Panel"), ["raised"] = Color("Panel2"),
            ["hover"] = Color("Hover"), ["selected"] = Color("Panel2"), ["ink"] = Color("Text"),
            ["muted"] = Color("Text2"), ["line"] = Color("Line"), ["blue"] = Color("Accent"),
            ["focus"] = Color("Accent"), ["accent-ink"] = Color("AccentInk"), ["danger"] = Color("Danger")
        };
        core.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "goTheme", colors }));
    }

    private void PublishVisibility()
    {
        if (!browserReady || disposed || lifetime.IsCancellationRequested) return;
        try { view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "goVisibility", open, key = selectedSession })); }
        catch (InvalidOperationException) { }
        catch (System.Runtime.InteropServices.COMException) { }
    }

    public void SetVoiceEnabled(bool enabled)
    {
        voiceEnabled = enabled;
        if (!enabled) CancelDictation();
        PublishVoiceVisibility();
    }

    private void PublishVoiceVisibility()
    {
        if (!browserReady || disposed || lifetime.IsCancellationRequested) return;
        try { view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "goVoiceVisibility", enabled = voiceEnabled })); }
        catch (InvalidOperationException) { }
        catch (System.Runtime.InteropServices.COMException) { }
    }

    /// <summary>
    /// Browser creation is deferred to the Loaded event because it needs the control in a live
    /// visual tree.
    /// </summary>
    public GoView(ApiClient api, CancellationToken profile, bool dark, Func<(int MicrophoneDevice, string Preset)> voiceSettings, bool voiceEnabled = true)
    {
        this.api = api;
        this.voiceSettings = voiceSettings;
        this.voiceEnabled = voiceEnabled;
        this.dark = dark;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(profile);
        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
        Content = view;
        Loaded += InitializeAsync;
    }

    public void Dispose()
    {
        if (disposed) return;
        // disposed is set first, so the CancelDictation call below posts nothing. lifetime is
        // cancelled before the view is disposed so that pending awaits stop at their checks.
        disposed = true;
        CancelDictation();
        lifetime.Cancel();
        view.Dispose();
        lifetime.Dispose();
    }

    private async void InitializeAsync(object? sender, RoutedEventArgs e)
    {
        // Unsubscribing keeps a later Loaded event, for example after the control is re-parented,
        // from creating a second environment.
        Loaded -= InitializeAsync;
        try
        {
            // Browser profile data goes into a WebView2 folder under the app's data directory.
            var environment = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(SecretStore.DataDirectory, "WebView2"));
            // Dispose may run during either await, so both awaits are followed by a check before
            // the view is used.
            if (disposed || lifetime.IsCancellationRequested) return;
            await view.EnsureCoreWebView2Async(environment);
            if (disposed || lifetime.IsCancellationRequested) return;
            CoreWebView2 core = view.CoreWebView2;
            // DenyCors keeps other origins from reading files served from this mapped folder.
            core.SetVirtualHostNameToFolderMapping(Host, System.IO.Path.Combine(AppContext.BaseDirectory, "FleetView"),
                CoreWebView2HostResourceAccessKind.DenyCors);
            await core.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.MultipleAutomaticDownloads, Origin,
                CoreWebView2PermissionState.Allow);
            ApplyTheme(core);
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsStatusBarEnabled = false;
            // Any top-level navigation other than the start URL is cancelled, including link
            // clicks inside the page.
            core.NavigationStarting += (_, args) => args.Cancel = args.Uri != Start;
            // Every frame navigation is cancelled, so the page cannot load iframes.
            core.FrameNavigationStarting += (_, args) => args.Cancel = true;
            // New windows never open inside the view. A user-initiated URL that UrlGuard accepts
            // is handed to the system shell, and shell failures are ignored.
            core.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
                if (args.IsUserInitiated && UrlGuard.TryNormalize(args.Uri, out Uri? target))
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true }); }
                    catch (System.ComponentModel.Win32Exception) { }
            };
            core.PermissionRequested += (_, args) =>
            {
                // The camera gets Default, which lets WebView2 show its own prompt, only for a
                // user-initiated request from this origin while the view is open. Multiple
                // downloads are allowed from the origin or its blob: URLs, and every other request
                // is denied.
                bool trusted = args.Uri == Origin || args.Uri.StartsWith(Origin + "/", StringComparison.Ordinal);
                if (open && trusted && args.IsUserInitiated && args.PermissionKind == CoreWebView2PermissionKind.Camera) args.State = CoreWebView2PermissionState.Default;
                else args.State = args.PermissionKind == CoreWebView2PermissionKind.MultipleAutomaticDownloads && (trusted ||
                    args.Uri.StartsWith("blob:" + Origin + "/", StringComparison.Ordinal)) ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            };
            // The handler is attached before Navigate so the page's goReady message cannot arrive
            // unheard.
            core.WebMessageReceived += RequestAsync;
            core.Navigate(Start);
        }
        catch (Exception) when (!disposed && !lifetime.IsCancellationRequested)
        {
            // Replaces the browser with an error text; the second catch keeps a failure caused by
            // disposal from showing it.
            Content = new StackPanel { Margin = new Thickness(22), Children =
            { new TextBlock { Text = "Не удалось открыть TalveLia Go. Проверьте WebView2.", TextWrapping = TextWrapping.Wrap } } };
        }
        catch (Exception) when (disposed || lifetime.IsCancellationRequested) { }
    }

    private async void RequestAsync(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Messages from any other source, or longer than 100,000 characters, are dropped without a
        // reply.
        if (args.Source != Start || disposed || lifetime.IsCancellationRequested || args.WebMessageAsJson.Length > 100_000) return;
        // id stays 0 until a request has been validated, and Reply ignores id 0. Failures in the
        // non-request cases or in early checks therefore send nothing back.
        long id = 0; string page = "";
        try
        {
            using JsonDocument document = JsonDocument.Parse(args.WebMessageAsJson);
            JsonElement root = document.RootElement;
            // page is read before the switch so that error replies can echo it.
            page = FleetText.String(root, "page");
            switch (FleetText.String(root, "type"))
            {
                case "goReady":
                    // Marks the page ready and flushes the current theme, voice and visibility
                    // state that earlier pushes skipped.
                    browserReady = true;
                    ApplyTheme(view.CoreWebView2);
                    PublishVoiceVisibility();
                    PublishVisibility();
                    return;
                case "goSelected":
                    // Selections coming from the page are ignored while the view is suspended.
                    if (open)
                    {
                        string selected = FleetText.String(root, "key");
                        if (selectedSession != selected) CancelDictation();
                        selectedSession = selected;
                        Selected?.Invoke(selected);
                    }
                    return;
                case "goDictation":
                    if (open && voiceEnabled && Guid.TryParse(FleetText.String(root, "id"), out Guid remoteId))
                        await HandleDictationAsync(remoteId, FleetText.String(root, "action"));
                    return;
                case "goUpload":
                    if (open && Guid.TryParse(FleetText.String(root, "id"), out Guid uploadId)) await HandleGoUploadAsync(uploadId, FleetText.String(root, "action"), FleetText.String(root, "payload"), args);
                    return;
                case "request":
                    break;
                default:
                    return;
            }
            // A request needs a GUID page and an integer id; otherwise it is dropped silently.
            if (!Guid.TryParse(page, out _) || !root.TryGetProperty("id", out JsonElement identity) || !identity.TryGetInt64(out id)) return;
            string path = FleetText.String(root, "path");
            // The prefix is stripped before calling ApiClient: "/api/v1/sessions" becomes
            // "sessions". A path without the prefix gets a 400 reply.
            if (!path.StartsWith("/api/v1/", StringComparison.Ordinal)) throw new ArgumentException();
            path = path[8..];
            string method = FleetText.String(root, "method");
            CancellationToken token = lifetime.Token;
            JsonElement data;
            if (method == "GET") data = await api.GoReadAsync(path, token);
            else if (method == "POST")
            {
                using JsonDocument body = JsonDocument.Parse(FleetText.String(root, "body"));
                data = await SendAsync(path, body.RootElement, token);
            }
            else throw new ArgumentException();
            Reply(id, page, 200, data);
        }
        catch (ApiException exception) { Reply(id, page, exception.Status, new { error = new { code = exception.Code } }); }
        catch (Exception exception) when (exception is ArgumentException or JsonException) { Reply(id, page, 400, new { }); }
        catch (Exception) { Reply(id, page, 503, new { }); }
    }

    private void CancelDictation()
    {
        // The id is captured before the fields are cleared so the error event can still name the
        // recording.
        Guid id = recordingId;
        // An error event is sent only when a recording was actually active, so repeated calls stay
        // silent.
        bool wasActive = dictation is not null && id != Guid.Empty;
        dictation?.Cancel();
        dictation = null; recordingId = Guid.Empty;
        microphone?.Dispose(); microphone = null;
        if (wasActive) VoiceEvent(id, "error", "Голосовой ввод отключён.");
    }

    private void VoiceEvent(Guid id, string state, string text = "")
    {
        // Dictation events are not sent while the view is suspended.
        if (disposed || !open || lifetime.IsCancellationRequested) return;
        try { view.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "goDictation", id, state, text })); }
        catch (InvalidOperationException) { }
        catch (System.Runtime.InteropServices.COMException) { }
    }

    private async Task HandleDictationAsync(Guid id, string action)
    {
        // cancel and stop act only on the current recording's id. stop ends capture so Completion
        // yields the audio, whereas cancel discards everything.
        if (action == "cancel" && recordingId == id) { CancelDictation(); return; }
        if (action == "stop" && recordingId == id) { microphone?.Stop(); return; }
        if (action != "start") return;
        // A second start while one is active is refused with a busy error.
        if (dictation is not null) { VoiceEvent(id, "error", "Микрофон занят."); return; }
        using var capture = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // Claims the shared dictation slot before the first await, so concurrent starts see it as
        // taken.
        dictation = capture; recordingId = id; byte[]? audio = null;
        try
        {
            var (microphoneDevice, preset) = voiceSettings();
            using var recorder = new MicrophoneRecorder(microphoneDevice);
            microphone = recorder;
            recorder.Start();
            VoiceEvent(id, "recording");
            audio = await recorder.Completion.WaitAsync(capture.Token);
            // Cancellation that arrives just as the recorder completes is still honoured before
            // the audio is sent for transcription.
            recorder.Dispose(); capture.Token.ThrowIfCancellationRequested();
            microphone = null;
            VoiceEvent(id, "processing");
            VoiceTranscript result = await api.TranscribeAsync(audio, preset, capture.Token);
            // A NoSpeech result is reported as an empty string.
            if (!capture.IsCancellationRequested) VoiceEvent(id, "result", result.NoSpeech ? "" : result.Text ?? "");
        }
        catch (OperationCanceledException) when (capture.IsCancellationRequested) { }
        catch (Exception exception) { if (!capture.IsCancellationRequested) VoiceEvent(id, "error", MainWindow.VoiceError(exception)); }
        finally
        {
            // The captured audio is zeroed once the attempt ends, whether it succeeded or failed.
            if (audio is not null) Array.Clear(audio);
            // State is cleared only if this attempt still owns the slot. After a cancel, a new
            // start may already own it, and this keeps that newer recording intact.
            if (ReferenceEquals(dictation, capture)) { dictation = null; microphone = null; }
        }
    }

    private Task<JsonElement> SendAsync(string path, JsonElement body, CancellationToken token)
    {
        // Launch requests take cli and prompt from the body, interrupts take no body fields, and
        // any other path is a write of the trimmed "text" field.
        if (path == "launch?wait_for_session=true") return api.GoLaunchAsync(FleetText.String(body, "cli"), FleetText.String(body, "prompt"), token);
        if (ApiClient.IsGoProjectLaunch(path)) return api.GoLaunchProjectAsync(path, FleetText.String(body, "cli"), FleetText.String(body, "prompt"), token);
        if (ApiClient.IsGoInterrupt(path)) return api.GoInterruptAsync(path, token);
        return api.GoWriteAsync(path, FleetText.String(body, "text").Trim(), token);
    }

    private void Reply(long id, string page, int status, object data)
    {
        // id 0 marks a message that expects no reply.
        if (disposed || lifetime.IsCancellationRequested || id == 0) return;
        try { view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "response", id, page, status, data })); }
        catch (InvalidOperationException) { }
        catch (System.Runtime.InteropServices.COMException) { }
    }
}
