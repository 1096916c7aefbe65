/*
 * Hosts a WebView2 page served from the local FleetView folder under a virtual host and turns its
 * web messages into ApiClient calls. The page announces itself with goReady. After that, Resume
 * and Suspend push the window's visibility and selected session to it. Request messages carry an
 * id and a page GUID. GET and POST paths under /api/v1/ are forwarded, and each result goes back
 * as a response message with an HTTP-style status. The window's lifetime token is linked to the
 * profile token, so closing the window or the profile cancels pending calls and stops replies.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TalveLia.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace TalveLia.Desktop;

internal sealed class GoWindow : Window
{
    private const string Host = "go.talvelia.invalid";
    private const string Origin = "https://" + Host;
    private const string Start = Origin + "/go.html";
    private readonly WebView2 view = new();
    private readonly ApiClient api;
    private bool dark;
    /// <summary>
    /// Cancelled on Close or when the profile token fires; every reply and visibility post checks
    /// it first.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    private readonly CancellationTokenRegistration profileClosed;
    /// <summary>
    /// Set only by the page's goReady message, so nothing is posted before the page has said it can
    /// listen.
    /// </summary>
    private bool browserReady;
    private string? selectedSession;

    public event Action<string>? ReturnToCode;

    public GoWindow(ApiClient api, CancellationToken profile, bool dark)
    {
        this.api = api;
        this.dark = dark;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(profile);
        // The profile token can fire on any thread, so closing is marshalled to the dispatcher;
        // the IsLoaded check skips a window that is already closed.
        profileClosed = profile.Register(() => Dispatcher.InvokeAsync(() => { if (IsLoaded) Close(); }));
        Title = "TalveLia Go";
        Width = 900;
        Height = 670;
        MinWidth = 345;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var version = new TextBlock
        {
            Text = MainWindow.ReleaseVersion,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(8, 2, 12, 3),
            FontSize = 11,
        };
        var content = new DockPanel();
        DockPanel.SetDock(version, Dock.Bottom);
        content.Children.Add(version);
        content.Children.Add(view);
        Content = content;
        Loaded += InitializeAsync;
        Closed += (_, _) =>
        {
            // Cancelling before disposing the view makes in-flight RequestAsync calls skip Reply
            // instead of touching a disposed browser.
            lifetime.Cancel();
            profileClosed.Dispose();
            lifetime.Dispose();
            view.Dispose();
        };
    }

    /// <summary>
    /// Shows a hidden window again for the given session; the theme is applied at once only if the
    /// browser already exists, otherwise InitializeAsync applies it.
    /// </summary>
    public void Resume(string session, bool darkTheme)
    {
        selectedSession = session;
        dark = darkTheme;
        if (view.CoreWebView2 is { } core)
            ApplyTheme(core);
        Show();
        PublishVisibility();
        Activate();
    }

    public void Suspend()
    {
        Hide();
        PublishVisibility();
    }

    private void ApplyTheme(CoreWebView2 core) => core.Profile.PreferredColorScheme = dark
        ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;

    private void PublishVisibility()
    {
        // Posting while not ready would reach a page that has not signalled goReady; the goReady
        // handler calls this itself.
        if (!browserReady || lifetime.IsCancellationRequested) return;
        view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
            { type = "goVisibility", visible = IsVisible, selectedSession }));
    }

    private async void InitializeAsync(object sender, RoutedEventArgs e)
    {
        // Loaded can be raised again after the window is re-shown, so unsubscribing keeps the
        // browser from being created twice.
        Loaded -= InitializeAsync;
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(SecretStore.DataDirectory, "WebView2"));
            // The window may have closed during the await; continuing would configure a disposed
            // view.
            if (!IsLoaded || lifetime.IsCancellationRequested) return;
            await view.EnsureCoreWebView2Async(environment);
            if (!IsLoaded || lifetime.IsCancellationRequested) return;
            var core = view.CoreWebView2;
            core.SetVirtualHostNameToFolderMapping(Host,
                Path.Combine(AppContext.BaseDirectory, "FleetView"),
                CoreWebView2HostResourceAccessKind.DenyCors);
            ApplyTheme(core);
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsStatusBarEnabled = false;
            // Only the exact start page may load at top level, and every frame navigation is
            // refused, so page links cannot replace the bridge page.
            core.NavigationStarting += (_, args) => args.Cancel = args.Uri != Start;
            core.FrameNavigationStarting += (_, args) => args.Cancel = true;
            core.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
                // Pop-ups are never opened inside WebView2; only user-initiated ones whose URL
                // UrlGuard accepts go to the default browser, and a failed launch is ignored.
                if (!args.IsUserInitiated || !UrlGuard.TryNormalize(args.Uri, out var url)) return;
                try { Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
                catch (Win32Exception) { }
            };
            core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
            core.WebMessageReceived += RequestAsync;
            core.Navigate(Start);
        }
        catch when (IsLoaded)
        {
            var fallback = new StackPanel { Margin = new Thickness(22) };
            fallback.Children.Add(new TextBlock
            {
                Text = "Не удалось открыть TalveLia Go. Проверьте WebView2.",
                TextWrapping = TextWrapping.Wrap,
            });
            var close = new Button { Content = "TalveLia Code", Margin = new Thickness(0, 12, 0, 0) };
            close.Click += (_, _) => ReturnToCode?.Invoke(null!);
            fallback.Children.Add(close);
            Content = fallback;
        }
        catch when (!IsLoaded) { }
    }

    private async void RequestAsync(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Messages from any other page, or longer than 100000 characters, are dropped without a
        // reply.
        if (args.Source != Start || lifetime.IsCancellationRequested ||
            args.WebMessageAsJson.Length > 100000) return;
        // Reply ignores id 0, so messages that fail before a valid id is parsed get no answer even
        // from the catch blocks.
        long id = 0;
        string page = "";
        try
        {
            using var document = JsonDocument.Parse(args.WebMessageAsJson);
            var root = document.RootElement;
            page = FleetText.String(root, "page");
            var type = FleetText.String(root, "type");
            if (type == "goReady")
            {
                browserReady = true;
                PublishVisibility();
                return;
            }
            if (type == "goToCode")
            {
                if (IsVisible) ReturnToCode?.Invoke(FleetText.String(root, "key"));
                return;
            }
            if (type != "request" || !Guid.TryParse(page, out _) ||
                !root.TryGetProperty("id", out var idProperty) ||
                !idProperty.TryGetInt64(out id)) return;
            var path = FleetText.String(root, "path");
            // Only API paths are forwarded. The 8-character prefix is cut, so
            // "/api/v1/launch?wait_for_session=true" becomes "launch?wait_for_session=true".
            if (!path.StartsWith("/api/v1/", StringComparison.Ordinal)) throw new ArgumentException();
            path = path[8..];
            var method = FleetText.String(root, "method");
            var token = lifetime.Token;
            JsonElement data;
            if (method == "GET")
            {
                data = await api.GoReadAsync(path, token);
            }
            else if (method == "POST")
            {
                // The POST body arrives as a JSON string inside the message and is parsed on its
                // own; bad JSON becomes a 400.
                using var body = JsonDocument.Parse(FleetText.String(root, "body"));
                data = await SendAsync(path, body.RootElement, token);
            }
            else throw new ArgumentException();
            Reply(id, page, 200, data);
        }
        catch (ApiException caught)
        {
            Reply(id, page, caught.Status, new { error = new { code = caught.Code } });
        }
        catch (Exception caught) when (caught is ArgumentException or JsonException)
        {
            Reply(id, page, 400, new { });
        }
        catch (Exception)
        {
            Reply(id, page, 503, new { });
        }
    }

    private Task<JsonElement> SendAsync(string path, JsonElement body, CancellationToken token)
    {
        // Launch has a fixed route and reads cli and prompt from the body.
        if (path == "launch?wait_for_session=true")
            return api.GoLaunchAsync(FleetText.String(body, "cli"),
                FleetText.String(body, "prompt"), token);
        var continuing = path.EndsWith("/open", StringComparison.Ordinal);
        // "open" is rewritten to "input" for route parsing only. For example, "a/b/open" becomes
        // "a/b/input", so open is accepted only where a valid input route exists.
        var action = continuing ? path[..^4] + "input" : path;
        if (!FleetPostRoute.TryParse(action, out var route) || route.Action != "input")
            throw new ArgumentException();
        if (continuing) return api.GoContinueAsync(route.Cli, route.Id, token);
        var text = FleetText.String(body, "text").Trim();
        // Whitespace-only text trims to length 0 and is rejected, as is anything over 4000
        // characters.
        if (text.Length is < 1 or > 4000) throw new ArgumentException();
        return api.FleetInputAsync(route.Cli, route.Id, text, token);
    }

    private void Reply(long id, string page, int status, object data)
    {
        // The page may be gone, or the browser torn down, while an API call was awaited; failed
        // posts are ignored.
        if (!IsLoaded || lifetime.IsCancellationRequested || id == 0) return;
        try
        {
            view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "response", id, page, status, data }));
        }
        catch (InvalidOperationException) { }
        catch (COMException) { }
    }
}
