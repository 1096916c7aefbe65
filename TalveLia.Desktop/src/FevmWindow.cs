/*
 * Shows the FEVM training dashboard of one session, fetched with ApiClient.TrainingAsync with
 * examples requested, as six read-only text tabs. A load runs when the window opens and on each
 * click of the refresh button. LoadAsync fetches the board, and Render rebuilds every tab from it
 * while keeping the selected tab. One CancellationTokenSource lives as long as the window: closing
 * cancels it, and each step after an await checks it before touching controls.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using TalveLia.Core;

namespace TalveLia.Desktop;

/// <summary>
/// FEVM tasks and training of one session: the training dashboard, loaded on open and on refresh.
/// </summary>
internal sealed class FevmWindow : Window
{
    /// <summary>
    /// Shared with the caller and not disposed here; the window only sends requests through it.
    /// </summary>
    private readonly ApiClient client;
    private readonly SessionInfo session;
    /// <summary>
    /// Cancelled and disposed on Closed; LoadAsync passes its token to the request and checks it
    /// after each await.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TabControl tabs = new();
    /// <summary>
    /// Enabled only between loads; LoadAsync turns it off at the start and back on in finally.
    /// </summary>
    private readonly Button refresh = new() { Content = "Обновить", MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };

    public FevmWindow(ApiClient client, SessionInfo session)
    {
        this.client = client;
        this.session = session;
        Title = "FEVM: задачи и обучение · " + (session.Title ?? session.SessionId);
        Width = 760; Height = 560; MinWidth = 400; MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "BgBrush"); SetResourceReference(ForegroundProperty, "TextBrush");
        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(refresh, Dock.Bottom); root.Children.Add(refresh);
        DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status);
        root.Children.Add(tabs);
        Content = root;
        // Both handlers go through the same LoadAsync, so the first load and a refresh behave
        // alike.
        refresh.Click += async (_, _) => await LoadAsync();
        Loaded += async (_, _) => await LoadAsync();
        // Cancelling on close stops a pending request from drawing into a closed window.
        Closed += (_, _) => { lifetime.Cancel(); lifetime.Dispose(); };
    }

    private async Task LoadAsync()
    {
        // Read once before any await, so every later check tests the token of this load.
        var token = lifetime.Token;
        // The disabled button keeps a second load from overlapping the first.
        refresh.IsEnabled = false;
        status.Text = "Загрузка…";
        try
        {
            // Passing true asks the server for the training examples too, which fills the
            // "Примеры" tab instead of its not-fetched note.
            var board = await client.TrainingAsync(session, true, token);
            // The window may have closed during the await; returning here leaves the dead controls
            // untouched.
            if (token.IsCancellationRequested) return;
            Render(board);
            // The time is local wall-clock time in HH:mm:ss form, for example "Обновлено в
            // 14:05:09".
            status.Text = "Обновлено в " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or InvalidDataException or OperationCanceledException)
        {
            // A cancellation caused by closing is ignored silently. A timeout also arrives as
            // OperationCanceledException, but with this token still live, so it reaches the
            // message below.
            if (token.IsCancellationRequested) return;
            // Only ApiException shows its own Message. The fallback arm covers
            // InvalidDataException, the one filtered type left.
            status.Text = error switch
            {
                ApiException => error.Message,
                HttpRequestException => "Нет связи с сервером.",
                OperationCanceledException => "Сервер не ответил вовремя.",
                _ => "Сервер вернул данные в неожиданном формате.",
            };
        }
        finally { if (!token.IsCancellationRequested) refresh.IsEnabled = true; }
    }

    private void Render(TrainingDashboard board)
    {
        // A null time gives an empty string, which Row then drops. Otherwise the time is converted
        // to local time, for example "03.02.2025 09:15".
        static string When(DateTimeOffset? at) => at?.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) ?? "";
        // Empty parts are skipped, so a row has no dangling separators.
        static string Row(params string?[] parts) => string.Join(" · ", parts.Where(part => !string.IsNullOrEmpty(part)));
        // Clearing the items resets the selection, so it is saved first and restored after the
        // rebuild.
        var selected = tabs.SelectedIndex;
        tabs.Items.Clear();
        var preflight = board.Preflight;
        // A null preflight yields no lines, so the tab shows "Пусто.". A ready preflight yields
        // one line. Otherwise a heading is followed by each issue, and null issues add nothing.
        Tab("Готовность", preflight is null ? [] : preflight.Ready ? ["Обучение доступно."] : ["Обучение недоступно:", .. preflight.Issues ?? []]);
        Tab("Наборы данных", (board.Datasets ?? []).Select(d => Row(d.Name, "примеров: " + d.ExamplesCount, d.Id)));
        Tab("Задачи", (board.Jobs ?? []).Select(j => Row(j.Id, j.Status, j.Model, When(j.CreatedAt), j.Error)));
        Tab("Модели", (board.Models ?? []).Select(m => Row(m.Tag, m.Status, m.Id)));
        // Elapsed seconds keep at most one decimal, so 12.34 becomes "12.3 с" and 5 becomes "5 с".
        // Exit code 0 reads as passed, and 2 becomes "тест: код 2".
        Tab("Запуски", (board.Runs ?? []).Select(r => Row(r.Id, r.Model,
            r.ElapsedSeconds is { } s ? s.ToString("0.#", CultureInfo.InvariantCulture) + " с" : null,
            r.TestExit is { } exit ? (exit == 0 ? "тест пройден" : "тест: код " + exit) : null, r.TaskId, r.Variant)));
        // Null examples mean they were not fetched, which differs from an empty list.
        Tab("Примеры", board.Examples is null ? ["Примеры не запрошены."] :
            board.Examples.Select(e => Row(When(e.CreatedAt), e.TaskKey, e.Cli, e.SessionId, e.TestCommand, e.Id)));
        // SelectedIndex is -1 when nothing was selected, as on the first load, so it falls back to
        // the first tab.
        tabs.SelectedIndex = Math.Max(selected, 0);

        // Joins the lines with newlines into a read-only, non-wrapping TextBox that scrolls both
        // ways. A tab with no text shows "Пусто." instead of an empty box.
        void Tab(string header, IEnumerable<string> lines)
        {
            var text = string.Join("\n", lines);
            tabs.Items.Add(new TabItem
            {
                Header = header,
                Content = new TextBox
                {
                    Text = text.Length == 0 ? "Пусто." : text, IsReadOnly = true, TextWrapping = TextWrapping.NoWrap, Padding = new Thickness(8),
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                }
            });
        }
    }
}
