/*
 * Builds the pinned-folders launch menu and shows server load gauges, either as chips in the
 * header toolbar or as plain text in the status bar. The header chips are shrunk through up to
 * three densities until the toolbar fits. Load is polled with a throttle, and any result is
 * dropped if the client or catalog generation changed while it was awaited. The profile, settings
 * and own-server dialogs disable profile controls while open. Confirming them releases the current
 * connection before new settings are saved, then reconnects. The file also starts dictation from
 * the microphone button. Shared state lives in fields such as serverLoadModuleVisible,
 * serverLoadHasData, serverLoadUnsupported, loadChips and the connecting/profileChanging/closing
 * guards.
 */
namespace TalveLia.Desktop;

using TalveLia.Core;

using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

public partial class MainWindow : Window
{
    /// <summary>
    /// The client and catalog generation are captured when the menu opens and passed to each launch
    /// item, the same client-and-generation pair that RefreshServerLoadAsync compares before
    /// applying a result.
    /// </summary>
    private void PinnedFoldersClick(object sender, RoutedEventArgs e)
    {
        var client = api;
        var profile = client is null ? null : SelectedProfile();
        if (client is null || profile is null) return;
        var epoch = catalog.Generation;
        var menu = new ContextMenu { PlacementTarget = PinnedFoldersButton, Placement = PlacementMode.MousePoint };
        // A disabled first row names the profile and the server authority, for example "Name ·
        // host:8080".
        menu.Items.Add(new MenuItem { Header = $"{profile.Name} · {client.Profile.BaseUri.Authority}", IsEnabled = false });
        // Only pins saved for this profile and its server are listed, ordered by project id with
        // ordinal comparison.
        foreach (var folder in settings.PinnedFolders.Where(folder => folder.ForProfile(profile)).OrderBy(folder => folder.ProjectId, StringComparer.Ordinal))
        {
            // A pin whose project is no longer in the workspace still gets a submenu, with a
            // placeholder path and only the unpin action; launch items need the project.
            var project = workspace.Projects.FirstOrDefault(p => p.Id == folder.ProjectId);
            var projectPath = project is null ? "Проект недоступен" : ProjectTree.Path(workspace.Projects, folder.ProjectId);
            var submenu = new MenuItem { Header = folder.Cwd, ToolTip = $"{projectPath}\n{folder.Cwd}" };
            submenu.Items.Add(new MenuItem { Header = projectPath, IsEnabled = false });
            if (project is not null && launchAgents.Length == 0)
                submenu.Items.Add(new MenuItem { Header = "Нет доступных агентов", IsEnabled = false });
            if (project is not null)
            {
                foreach (var cli in launchAgents)
                {
                    var item = new MenuItem { Header = $"Новая сессия · {AgentAvailability.LaunchLabel(cli)}" };
                    // The foreach variables are fresh per iteration, so each handler keeps its own
                    // folder and agent; the returned task is discarded, not awaited.
                    item.Click += (_, _) => _ = LaunchFolderAsync(client, epoch, profile.Id, folder, cli);
                    submenu.Items.Add(item);
                }
            }
            var remove = new MenuItem { Header = "Открепить папку" };
            remove.Click += (_, _) => RemovePin(profile, folder);
            submenu.Items.Add(remove);
            menu.Items.Add(submenu);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// The flag is stored so ResetServerLoad and ShowServerLoad can reapply it. At most one panel
    /// is shown, chosen by the placement string; any placement other than "header" or "status"
    /// hides both.
    /// </summary>
    private void ApplyServerLoadVisibility(bool moduleVisible)
    {
        serverLoadModuleVisible = moduleVisible;
        var placement = settings.View.LoadPlacement;
        var show = moduleVisible && serverLoadHasData && !serverLoadUnsupported;
        LoadPanel.Visibility = show && placement == "header"
            ? Visibility.Visible : Visibility.Collapsed;
        if (StatusLoadPanel is not null)
            StatusLoadPanel.Visibility = show && placement == "status"
                ? Visibility.Visible : Visibility.Collapsed;
        QueueServerLoadFit();
    }

    /// <summary>
    /// Several requests before layout collapse into one dispatcher callback at Loaded priority. The
    /// flag is cleared before fitting, so a fit can queue another.
    /// </summary>
    private void QueueServerLoadFit()
    {
        if (serverLoadFitQueued) return;
        serverLoadFitQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
            () => { serverLoadFitQueued = false; FitServerLoad(); });
    }

    /// <summary>
    /// Runs only for header placement with chips present, and only when FleetButton sits in a
    /// StackPanel inside a DockPanel. The crumbs are taken to be the dock's first other StackPanel.
    /// </summary>
    private void FitServerLoad()
    {
        if (!serverLoadModuleVisible || settings.View.LoadPlacement != "header"
            || !serverLoadHasData || serverLoadUnsupported || loadChips.Count == 0
            || FleetButton.Parent is not StackPanel toolbar
            || toolbar.Parent is not DockPanel docked)
            return;
        var crumbs = docked.Children.OfType<StackPanel>().FirstOrDefault(x => x != toolbar);
        LoadPanel.Visibility = Visibility.Visible;
        // Tries density 0, then 1, then 2, measuring after each with UpdateLayout, and stops at
        // the first that fits.
        for (var density = 0; density < 3; density++)
        {
            SetServerLoadDensity(density);
            UpdateLayout();
            // TerminalTitle's desired width is left out, with MinCrumbWidth added instead as the
            // crumbs' floor. For example, a 600 toolbar plus 300 of crumbs plus a MinCrumbWidth of
            // 80 needs 980; in a 900-wide dock the next density is tried.
            var crumbsWidth = MinCrumbWidth + (crumbs is null ? 0 : crumbs.Margin.Left + crumbs.Margin.Right +
                              crumbs.Children.OfType<FrameworkElement>()
                                      .Where(x => x != TerminalTitle && x.Visibility != Visibility.Collapsed)
                                      .Sum(x => x.DesiredSize.Width));
            var required = toolbar.Children.OfType<FrameworkElement>()
                                  .Where(x => x.Visibility != Visibility.Collapsed)
                                  .Sum(x => x.DesiredSize.Width) + crumbsWidth;
            if (required <= docked.ActualWidth) return;
        }
        // When no density fits, chips are left compact and the panel is collapsed.
        // serverLoadDensity is then set to 3 after SetServerLoadDensity wrote 2, marking the
        // hidden state.
        SetServerLoadDensity(2);
        LoadPanel.Visibility = Visibility.Collapsed;
        serverLoadDensity = 3;
    }

    /// <summary>
    /// Density 0 shows label, bar and value; 1 drops the bar; 2 also drops the label, the value's
    /// minimum width and margin, and narrows padding. Values are repainted because their colour
    /// depends on density.
    /// </summary>
    private void SetServerLoadDensity(int density)
    {
        serverLoadDensity = density;
        foreach (var chip in loadChips.Values)
        {
            chip.Track.Visibility = density == 0 ? Visibility.Visible : Visibility.Collapsed;
            chip.Label.Visibility = density <= 1 ? Visibility.Visible : Visibility.Collapsed;
            chip.Value.MinWidth = density <= 1 ? 26 : 0;
            chip.Value.Margin = new Thickness(density <= 1 ? 5 : 0, 0, 0, 0);
            chip.Box.Padding = density <= 1 ? new Thickness(6, 3, 6, 3) : new Thickness(5, 3, 5, 3);
            PaintLoadValue(chip);
        }
    }

    /// <summary>
    /// At density 0 the bar carries the level colour, so Normal or unknown values use neutral
    /// Text2Brush. At every other density the value takes the level colour; Warning and Critical
    /// are always coloured.
    /// </summary>
    private void PaintLoadValue(LoadChip chip)
    {
        var brush = LevelBrush(chip.Level);
        chip.Value.SetResourceReference(TextBlock.ForegroundProperty,
            serverLoadDensity > 0 || chip.Level is LoadLevel.Warning or LoadLevel.Critical ? brush : "Text2Brush");
    }

    /// <summary>
    /// Returns resource keys, applied through SetResourceReference so theme changes reach existing
    /// chips; any other level maps to Text3Brush.
    /// </summary>
    private static string LevelBrush(LoadLevel level) => level switch
    {
        LoadLevel.Critical => "DangerBrush",
        LoadLevel.Warning => "WaitBrush",
        LoadLevel.Normal => "OkBrush",
        _ => "Text3Brush",
    };

    /// <summary>
    /// serverLoadAt goes back to MinValue so the next refresh is not throttled. Chips are removed
    /// so the next server's gauges rebuild. With no data, reapplying visibility hides both panels.
    /// </summary>
    private void ResetServerLoad()
    {
        serverLoadAt = DateTime.MinValue;
        serverLoadUnsupported = false;
        serverLoadHasData = false;
        LoadPanel.Children.Clear();
        loadChips.Clear();
        StatusLoadPanel?.Children.Clear();
        ApplyServerLoadVisibility(serverLoadModuleVisible);
    }

    /// <summary>
    /// Skips when the module is hidden, the endpoint is unsupported, a request is in flight, or
    /// under 4 s have passed since the last attempt. An attempt at 10:00:00 blocks calls until
    /// 10:00:04.
    /// </summary>
    private async Task RefreshServerLoadAsync(ApiClient client, long epoch)
    {
        if (!serverLoadModuleVisible || serverLoadUnsupported || serverLoadBusy
            || DateTime.UtcNow - serverLoadAt < TimeSpan.FromSeconds(4)) return;
        serverLoadBusy = true;
        try
        {
            var snapshot = await client.ServerLoadAsync(profileCancel.Token);
            // After the await, a result for a replaced client or older catalog generation is
            // ignored. After ReleaseConnectionAsync nulls api, cancelled requests also end here or
            // in the catch guards.
            if (!ReferenceEquals(client, api) || epoch != catalog.Generation) return;
            serverLoadAt = DateTime.UtcNow;
            // A null snapshot keeps the chips' last values but dims them as stale.
            if (snapshot is null) { MarkServerLoadStale("Сервер не сообщил свою нагрузку."); return; }
            ShowServerLoad(snapshot);
        }
        catch (ApiException error) when (error.Status == (int)HttpStatusCode.NotFound)
        {
            if (!ReferenceEquals(client, api) || epoch != catalog.Generation) return;
            serverLoadUnsupported = true;
            ApplyServerLoadVisibility(serverLoadModuleVisible);
        }
        catch
        {
            // Any other failure dims the chips, and serverLoadAt is still advanced, so retries
            // keep the 4-second spacing.
            if (!ReferenceEquals(client, api) || epoch != catalog.Generation) return;
            serverLoadAt = DateTime.UtcNow;
            MarkServerLoadStale("Связь с сервером потеряна. Нагрузка может быть устаревшей.");
        }
        finally { serverLoadBusy = false; }
    }

    /// <summary>
    /// Chips are created lazily per gauge key and reused. Chips whose key is missing from a
    /// snapshot are not removed or updated here.
    /// </summary>
    private void ShowServerLoad(ServerLoadSnapshot snapshot)
    {
        var updated = "\nОбновлено: " + DateTime.Now.ToString("HH:mm:ss");
        foreach (var gauge in snapshot.Gauges)
        {
            var chip = EnsureLoadChip(gauge);
            // Full opacity undoes a previous stale mark.
            chip.Box.Opacity = 1;
            chip.Box.ToolTip = gauge.Hint + updated;
            chip.Value.Text = gauge.Text;
            AutomationProperties.SetName(chip.Box, gauge.Label + " " + gauge.Text);
            // A null percent gives an empty bar; otherwise width is LoadBarWidth × percent / 100
            // with a 1-pixel floor. With a width of 40, 35% gives 14 and 0% gives 1. Values above
            // 100 overflow the width, but the track clips them.
            chip.Fill.Width = gauge.Percent is null ? 0 : Math.Max(1, LoadBarWidth * gauge.Percent.Value / 100.0);
            chip.Level = gauge.Level;
            chip.Fill.SetResourceReference(Shape.FillProperty, LevelBrush(gauge.Level));
            PaintLoadValue(chip);
        }
        serverLoadHasData = true;
        // The status text is rebuilt even under header placement, so switching placement shows
        // current values.
        RenderStatusServerLoad(snapshot, updated);
        // Reapplying visibility also queues a fit, which resets density on every chip, including
        // ones just created.
        ApplyServerLoadVisibility(serverLoadModuleVisible);
    }

    /// <summary>
    /// Rebuilds from scratch as "Label Value · Label Value", with a separator before every gauge
    /// except the first. Colouring matches header chips at density 0.
    /// </summary>
    private void RenderStatusServerLoad(ServerLoadSnapshot snapshot, string updated)
    {
        if (StatusLoadPanel is null) return;
        StatusLoadPanel.Children.Clear();
        var first = true;
        foreach (var gauge in snapshot.Gauges)
        {
            if (!first)
            {
                var separator = new TextBlock
                {
                    Text = " · ",
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                separator.SetResourceReference(TextBlock.ForegroundProperty, "Text3Brush");
                StatusLoadPanel.Children.Add(separator);
            }
            first = false;
            var label = new TextBlock
            {
                Text = gauge.Label + " ",
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "Text3Brush");
            var value = new TextBlock
            {
                Text = gauge.Text,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = gauge.Hint + updated,
            };
            value.SetResourceReference(TextBlock.ForegroundProperty, gauge.Level is LoadLevel.Warning or LoadLevel.Critical
                ? LevelBrush(gauge.Level) : "Text2Brush");
            StatusLoadPanel.Children.Add(label);
            StatusLoadPanel.Children.Add(value);
        }
    }

    /// <summary>
    /// Values stay as they were; only the header chips are dimmed, and their tooltip becomes the
    /// reason. The status bar text is left unchanged.
    /// </summary>
    private void MarkServerLoadStale(string reason)
    {
        foreach (var chip in loadChips.Values)
        {
            chip.Box.Opacity = 0.5;
            chip.Box.ToolTip = reason;
        }
    }

    /// <summary>
    /// Chips are appended in the order their keys first appear. The label text is set only at
    /// creation, so a later label change for the same key is not shown. The value shows "—" until
    /// ShowServerLoad fills it.
    /// </summary>
    private LoadChip EnsureLoadChip(LoadGauge gauge)
    {
        if (loadChips.TryGetValue(gauge.Key, out var existing)) return existing;
        var label = new TextBlock
        {
            Text = gauge.Label,
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "Text3Brush");
        var track = new Border
        {
            Width = LoadBarWidth,
            Height = 4,
            CornerRadius = new CornerRadius(2),
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true,
        };
        track.SetResourceReference(Border.BackgroundProperty, "LineBrush");
        var fill = new Rectangle
        {
            Width = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            RadiusX = 2,
            RadiusY = 2,
        };
        // The left-aligned fill grows from the left inside a track that clips to its bounds and
        // rounded corners.
        track.Child = fill;
        var value = new TextBlock
        {
            Text = "—",
            FontSize = 10,
            MinWidth = 26,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5, 0, 0, 0),
        };
        value.SetResourceReference(TextBlock.ForegroundProperty, "Text2Brush");
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(label);
        content.Children.Add(track);
        content.Children.Add(value);
        var box = new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 3, 6, 3),
            Margin = new Thickness(2, 0, 2, 0),
            Child = content,
            Focusable = false,
        };
        box.SetResourceReference(Border.BackgroundProperty, "Panel2Brush");
        var chip = new LoadChip(box, label, track, fill, value);
        loadChips[gauge.Key] = chip;
        LoadPanel.Children.Add(box);
        return chip;
    }

    /// <summary>
    /// Disabling also closes any open popups.
    /// </summary>
    private void ProfileControls(bool enabled)
    {
        ServerButton.IsEnabled = enabled;
        SettingsButton.IsEnabled = enabled;
        if (!enabled) ClosePopups(null, EventArgs.Empty);
    }

    /// <summary>
    /// Returns null when no profile matches SelectedId.
    /// </summary>
    private ConnectionProfile? SelectedProfile()
        => settings.Profiles.FirstOrDefault(p => p.Id == settings.SelectedId);

    /// <summary>
    /// Rebuilds the server list. The host column shows the URI authority when the server string
    /// parses as an absolute URI, otherwise the raw string.
    /// </summary>
    private void RefreshProfiles()
    {
        ServerProfilesPanel.Children.Clear();
        foreach (var profile in settings.Profiles)
        {
            string host = Uri.TryCreate(profile.Server, UriKind.Absolute, out var uri) ? uri.Authority : profile.Server;
            var row = new DockPanel();
            row.Children.Add(new Ellipse
            {
                Width = 7,
                Height = 7,
                Margin = new Thickness(0, 0, 9, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Fill = (Brush)FindResource(profile.Id == settings.SelectedId ? "AccentBrush" : "LineBrush"),
            });
            var hostText = new TextBlock
            {
                Text = host,
                Foreground = (Brush)FindResource("Text3Brush"),
                FontSize = 11,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(hostText, Dock.Right);
            // The host is docked right before the name is added, so the name, as the last child,
            // fills the rest and trims with an ellipsis.
            row.Children.Add(hostText);
            row.Children.Add(new TextBlock
            {
                Text = profile.Name,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = profile.Id == settings.SelectedId ? FontWeights.SemiBold : FontWeights.Normal,
            });
            // Tag carries the profile id for Profile_Click.
            var button = new Button
            {
                Style = (Style)FindResource("MenuRow"),
                Content = row,
                Tag = profile.Id,
                ToolTip = profile.Server,
            };
            button.Click += Profile_Click;
            ServerProfilesPanel.Children.Add(button);
        }
        if (settings.Profiles.Count == 0)
            ServerProfilesPanel.Children.Add(new TextBlock
            {
                Text = "Нет сохранённых серверов",
                Foreground = (Brush)FindResource("Text3Brush"),
                Margin = new Thickness(10, 4, 10, 4),
            });
        // While disconnected, the server indicator follows the current selection as offline.
        if (api is null) ShowServer(SelectedProfile(), ServerState.Offline);
    }

    /// <summary>
    /// Views and catalog are reset and the profile token cancelled first. api and paste are then
    /// nulled so late results fail their client checks. Disconnect, paste and voice work are
    /// awaited before the old client is disposed, so nothing still running uses a disposed client.
    /// </summary>
    private async Task ReleaseConnectionAsync()
    {
        ResetGoView();
        catalog.Reset();
        ResetWorkspace();
        profileCancel.Cancel();
        var old = api;
        api = null;
        paste = null;
        FilterSessions();
        await DisconnectAsync();
        await WaitForPasteAsync();
        await voiceWork;
        old?.Dispose();
    }

    private void SettingsClick(object sender, RoutedEventArgs e)
    {
        ClosePopups(null, EventArgs.Empty);
        OpenSettings(firstRun: false);
    }

    private async void OwnServerClick(object sender, RoutedEventArgs e)
    {
        ClosePopups(null, EventArgs.Empty);
        await OpenOwnServerAsync();
    }

    /// <summary>
    /// The dialog is refused while no client exists or any connection change is in progress.
    /// statusAt is cleared before the dashboard refresh.
    /// </summary>
    private async void AgentConnectionsClick(object sender, RoutedEventArgs e)
    {
        ClosePopups(null, EventArgs.Empty);
        if (api is null || connecting || profileChanging || closing)
        {
            Status.Text = "Сначала подключитесь к серверу.";
            return;
        }
        new AgentConnectionsWindow(api) { Owner = this }.ShowDialog();
        statusAt = DateTime.MinValue;
        await RefreshDashboardAsync();
    }

    /// <summary>
    /// Checks only for a client, unlike AgentConnectionsClick; it is called after own-server setup
    /// has connected.
    /// </summary>
    private async Task OpenAgentConnectionsAsync()
    {
        if (api is null) { Status.Text = "Сначала подключитесь к серверу."; return; }
        new AgentConnectionsWindow(api) { Owner = this }.ShowDialog();
        statusAt = DateTime.MinValue;
        await RefreshDashboardAsync();
    }

    /// <summary>
    /// Re-entry is refused during any connection change. profileChanging stays set, with profile
    /// controls off and voice cancelled, while the dialog runs. On confirmation the connection is
    /// released before the new settings are saved and adopted.
    /// </summary>
    private async Task OpenOwnServerAsync()
    {
        if (connecting || profileChanging || closing)
        {
            Status.Text = "Дождитесь завершения текущего изменения подключения.";
            return;
        }
        profileChanging = true;
        ProfileControls(false);
        CancelVoice();
        bool applied = false;
        try
        {
            var dialog = new OwnServerWindow(settings) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            await ReleaseConnectionAsync();
            SecretStore.SaveSettings(dialog.Settings);
            settings = dialog.Settings;
            settingsLoaded = true;
            RefreshProfiles();
            UpdateOnboardingVisibility();
            applied = true;
        }
        catch (Exception error)
        {
            Status.Text = SafeError(error);
        }
        finally
        {
            profileChanging = false;
            ProfileControls(true);
        }
        // Reconnection happens only after finally has cleared profileChanging; agent connections
        // open only if a client resulted.
        if (!applied) return;
        await ConnectSelectedAsync();
        if (api is not null) await OpenAgentConnectionsAsync();
    }

    /// <summary>
    /// Uses the same guards as OpenOwnServerAsync but returns silently. A request for the
    /// own-server dialog takes precedence over the dialog result.
    /// </summary>
    private async void OpenSettings(bool firstRun)
    {
        if (connecting || profileChanging || closing) return;
        profileChanging = true;
        ProfileControls(false);
        CancelVoice();
        bool applied = false;
        var openOwnServer = false;
        try
        {
            var dialog = new SettingsWindow(settings, firstRun, api) { Owner = this };
            var result = dialog.ShowDialog();
            if (dialog.OwnServerRequested)
            {
                openOwnServer = true;
            }
            else if (result == true)
            {
                await ReleaseConnectionAsync();
                // View and Interface are copied from the current settings onto the dialog's, so
                // saving here never changes them.
                dialog.Settings.View = settings.View;
                dialog.Settings.Interface = settings.Interface;
                SecretStore.SaveSettings(dialog.Settings);
                settings = dialog.Settings;
                settingsLoaded = true;
                RefreshProfiles();
                ApplyModules();
                UpdateOnboardingVisibility();
                applied = true;
                Status.Text = "Настройки сохранены.";
            }
        }
        catch (Exception error)
        {
            Status.Text = SafeError(error);
        }
        finally
        {
            profileChanging = false;
            ProfileControls(true);
        }
        if (applied) await ConnectSelectedAsync();
        if (openOwnServer) await OpenOwnServerAsync();
    }

    /// <summary>
    /// Acts as a toggle: while recording, a click only stops the recorder, and recognition
    /// continues in voiceWork. A new recording waits until that work completes and any earlier
    /// draft is dealt with.
    /// </summary>
    private void MicClick(object sender, RoutedEventArgs e)
    {
        if (goMode || !settings.IsVoiceUiVisible) return;
        if (recorder is not null)
        {
            recorder.Stop();
            return;
        }
        if (!voiceWork.IsCompleted) return;
        var context = api is null ? null : SelectedContext;
        if (api is null || context is null || !SelectedReady ||
            SelectedBridge?.IsOpen != true || !SelectedTracker.CanDeliver(context))
        {
            VoiceStatus.Text = "Для диктовки откройте терминал.";
            return;
        }
        if (voiceDraft is not null)
        {
            VoiceStatus.Text = "Сначала вставьте, скопируйте или уберите предыдущую диктовку.";
            return;
        }
        try
        {
            voiceSecondary = SecondarySelected;
            var client = api;
            var server = client.Profile.BaseUri.AbsoluteUri;
            var preset = SelectedProfile()?.Preset ?? "default";
            var microphone = new MicrophoneRecorder(settings.MicrophoneDevice);
            // The linked token ends recognition if the active session's token (secondary or
            // primary) or the profile token is cancelled.
            voiceCancel = CancellationTokenSource.CreateLinkedTokenSource(
                (voiceSecondary ? secondarySessionCancel : sessionCancel).Token, profileCancel.Token);
            recorder = microphone;
            microphone.Start();
            VoiceStatus.Text = "";
            SetVoiceUi(VoiceUi.Recording);
            VoiceTick(null, EventArgs.Empty);
            // Removing before adding keeps exactly one VoiceTick subscription across recordings.
            voiceClock.Tick -= VoiceTick;
            voiceClock.Tick += VoiceTick;
            voiceClock.Start();
            voiceWork = RecognizeRecordingAsync(microphone, client, server, context, preset, voiceCancel);
        }
        catch (Exception error)
        {
            recorder?.Dispose();
            recorder = null;
            voiceCancel?.Dispose();
            voiceCancel = null;
            VoiceStatus.Text = VoiceError(error);
        }
    }

    /// <summary>
    /// Remembers whether a recording was running at press time and when the press began. It
    /// captures the mouse so the release is seen outside the button, and starts recording on press
    /// only when none is running.
    /// </summary>
    private void MicMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        voiceMouseDown = true;
        voiceRecordingAtPress = recorder is not null;
        voicePressStarted = DateTime.UtcNow;
        MicButton.CaptureMouse();
        if (!voiceRecordingAtPress) MicClick(this, new RoutedEventArgs());
        e.Handled = true;
    }
}
