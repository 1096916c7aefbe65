/*
 * A modal WPF window shows one work session's state, dialog and event log, reloading them from the
 * server through ApiClient when opened, every six seconds and on demand. Each refresh reads the
 * session details into WorkSessionContent, then may run a separate Git snapshot check that decides
 * whether the changes button is shown. A cancellation token linked to the profile token stops the
 * work once the profile ends or the window closes. Pressing the terminal button closes the window
 * with a true dialog result.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TalveLia.Core;
namespace TalveLia.Desktop;
internal sealed class WorkSessionWindow : Window
{
    private readonly ApiClient client;
    private readonly SessionInfo session;
    private readonly CancellationToken token;
    private readonly TextBlock overview = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBox dialog = View();
    private readonly TextBox events = View();
    private readonly Button terminal = new() { Content = "Открыть терминал", IsEnabled = false };
    private readonly Button results = new() { Content = "Результаты…", IsEnabled = false };
    private readonly Button git = new() { Content = "Изменения…", Visibility = Visibility.Collapsed };
    private readonly DispatcherTimer ticker = new() { Interval = TimeSpan.FromSeconds(6) };
    /// <summary>
    /// Set while a refresh runs, so timer ticks and button clicks that arrive meanwhile are dropped
    /// rather than queued.
    /// </summary>
    private bool refreshing;
    private bool openingGit;
    /// <summary>
    /// Starts true so the first timer tick checks Git. It is cleared after any check, and Clear
    /// sets it again so polling rechecks after a failure.
    /// </summary>
    private bool gitNeedsCheck = true;
    internal WorkSessionWindow(ApiClient client, SessionInfo session, CancellationToken profileToken)
    {
        this.client = client;
        this.session = session;
        // Cancelled either by the profile token or by the Closed handler below, which also
        // disposes it.
        CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(profileToken);
        token = lifetime.Token;
        Title = "Рабочая сессия · " + (session.Title ?? session.SessionId);
        Width = 720; Height = 570; MinWidth = 360; MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "BgBrush"); SetResourceReference(ForegroundProperty, "TextBrush");
        DockPanel root = new() { Margin = new Thickness(14) };
        DockPanel.SetDock(overview, Dock.Top); root.Children.Add(overview);
        overview.Margin = new Thickness(0, 0, 0, 12); overview.Text = "Загрузка данных сессии…";
        WrapPanel actions = new() { Margin = new Thickness(0, 8, 0, 0) }; DockPanel.SetDock(actions, Dock.Bottom);
        Button refresh = new() { Content = "Обновить" }; foreach (Button b in new[]{terminal,results,git,refresh}) { b.Margin = new Thickness(0,0,8,0); actions.Children.Add(b); }
        root.Children.Add(actions);
        TabControl tabs = new(); tabs.Items.Add(new TabItem { Header = "Диалог", Content = dialog }); tabs.Items.Add(new TabItem { Header = "События", Content = events });
        root.Children.Add(tabs); Content = root;
        // Setting DialogResult closes the window and makes ShowDialog return true.
        terminal.Click += (_, _) => { if (terminal.IsEnabled && !token.IsCancellationRequested) DialogResult = true; };
        results.Click += (_,_) => { if (!token.IsCancellationRequested) new SessionResultsWindow(client, session, token) { Owner=this }.ShowDialog(); };
        git.Click += async (_,_) => await OpenGitAsync();
        // The button always rechecks Git, while ticks recheck only when gitNeedsCheck is set.
        refresh.Click += async (_,_) => await RefreshAsync(true); ticker.Tick += async (_,_) => await RefreshAsync(gitNeedsCheck);
        Loaded += async (_,_) => { ticker.Start(); await RefreshAsync(true); }; Closed += (_,_) => { ticker.Stop(); lifetime.Cancel(); lifetime.Dispose(); };
    }
    private static TextBox View() => new() { IsReadOnly=true, TextWrapping=TextWrapping.Wrap, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, AcceptsReturn=true, Padding=new Thickness(8) };
    private async Task RefreshAsync(bool checkGit)
    {
        if (refreshing || token.IsCancellationRequested) return; refreshing = true;
        try
        {
            System.Text.Json.JsonElement details = await client.SessionDetailsAsync(session, token);
            // Re-checked after the await because the window may have closed while the request was
            // pending.
            if (token.IsCancellationRequested) return; WorkSessionContent? content = WorkSessionContent.Read(session, details);
            if (content is null) { Clear("Эта сессия недоступна."); return; }
            // Empty parts are skipped. For example, state "Running", empty task and activity
            // "Build" give "Running\nBuild".
            overview.Text = string.Join("\n", new[]{content.State,content.Task,content.Activity}.Where(value=>value.Length>0));
            // Text is assigned only when it differs, so unchanged logs are not rewritten on every
            // poll.
            if (dialog.Text!=content.Dialog) dialog.Text=content.Dialog; if (events.Text!=content.Events) events.Text=content.Events;
            terminal.IsEnabled = content.CanOpenTerminal; results.IsEnabled = true;
            if (checkGit) {
                gitNeedsCheck = false;
                // Hidden before the check so the button stays hidden if the check throws or is not
                // confirmed. A Git failure is swallowed here and does not clear the session view.
                git.Visibility = Visibility.Collapsed;
                try {
                    GitSnapshot gitAvailability = await client.GitSnapshotAsync(session, false, token);
                    if (!token.IsCancellationRequested && ConfirmedGit(gitAvailability))
                        git.Visibility = Visibility.Visible;
                } catch (Exception) when (!token.IsCancellationRequested) {
                }
            }
        }
        catch (Exception) { if (!token.IsCancellationRequested) Clear("Не удалось получить сведения. Повторите после подключения."); }
        finally { refreshing = false; }
    }
    /// <summary>
    /// A snapshot counts only with a root path and either a detached head or a named branch.
    /// </summary>
    private static bool ConfirmedGit(GitSnapshot snapshot) =>
        snapshot.Available && !string.IsNullOrEmpty(snapshot.Root) &&
        (snapshot.Detached || !string.IsNullOrEmpty(snapshot.Branch));
    private async Task OpenGitAsync() {
        // The button is disabled while loading so a second click cannot open a second window.
        if (openingGit || token.IsCancellationRequested) return; openingGit = true; git.IsEnabled = false;
        try {
            GitSnapshot snapshot = await client.GitSnapshotAsync(session, true, token);
            if (token.IsCancellationRequested) return;
            if (ConfirmedGit(snapshot)) new GitChangesWindow(snapshot, session.Title ?? session.SessionId) { Owner = this }.ShowDialog();
            else git.Visibility = Visibility.Collapsed;
        } catch (Exception) { if (!token.IsCancellationRequested) overview.Text += "\nНе удалось получить изменения Git."; }
        finally { openingGit = false; git.IsEnabled = true; }
    }
    /// <summary>
    /// Flags Git for a recheck so a later tick can restore the button once the session loads again.
    /// </summary>
    private void Clear(string message) { gitNeedsCheck = true; overview.Text=message; dialog.Clear(); events.Clear(); terminal.IsEnabled=false; results.IsEnabled=false; git.Visibility=Visibility.Collapsed; }
}
