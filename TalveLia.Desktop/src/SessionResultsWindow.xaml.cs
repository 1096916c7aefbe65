/*
 * Shows the results of one session: the list of result files is fetched once, and selecting a file
 * reads it page by page into a preview. Every read goes through ReadPage, which cancels any
 * earlier read and drops replies for a file that is no longer selected. Next and Previous keep a
 * stack of earlier page offsets, changing it only after the requested page has actually loaded.
 * All requests use tokens linked to the profile token, and StopReading cancels them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TalveLia.Core;

namespace TalveLia.Desktop;

public partial class SessionResultsWindow : Window
{
    private readonly ApiClient client;
    private readonly SessionInfo session;
    /// <summary>
    /// Offsets of pages shown before the current one, newest on top; Previous goes back to the top
    /// entry.
    /// </summary>
    private readonly Stack<long> history = new();
    /// <summary>
    /// Linked to the profile token, so cancelling either the profile or this window stops every
    /// request.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// Token source for the single read in flight; ReadPage replaces it on each call.
    /// </summary>
    private CancellationTokenSource? reading;
    private SessionResultPage? current;
    /// <summary>
    /// Set from the list response's Truncated flag and used only to pick the message shown after a
    /// file is fully read.
    /// </summary>
    private bool limitedList;

    public SessionResultsWindow(ApiClient client, SessionInfo session, CancellationToken profileToken)
    {
        InitializeComponent();
        this.client = client;
        this.session = session;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(profileToken);
        SessionName.Text = session.Cli + " · " + (session.Title ?? session.SessionId);
        SessionName.ToolTip = session.SessionId;
    }

    private async void LoadResults(object sender, RoutedEventArgs e)
    {
        Message.Text = "Загрузка списка…";
        try
        {
            var results = await client.ResultsAsync(session, lifetime.Token);
            if (lifetime.IsCancellationRequested) return;
            Files.ItemsSource = results.Items;
            limitedList = results.Truncated;
            // All returns true for an empty list, so the hint also appears when the server returns
            // no items.
            if (results.Items.All(x => x.Kind == "log"))
            {
                OutputHint.Text = "Отчёты и diff из рабочей папки появятся здесь, если сохранить их в .talvelia/results/" + session.SessionId + "/.";
                OutputHint.Visibility = Visibility.Visible;
            }
            if (results.Items.Length > 0)
            {
                // Setting the index raises SelectionChanged, so SelectFile loads the first file.
                Files.SelectedIndex = 0;
            }
            else
            {
                Message.Text = "Сервер пока не вернул результатов этой сессии.";
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Message.Text = ErrorText(ex);
        }
    }

    /// <summary>
    /// The 403 arm is checked first, then the result_not_found code for any other status, including
    /// 404, and only then the generic 404 text.
    /// </summary>
    private static string ErrorText(Exception ex) => ex is ApiException api
        ? api.Status switch
        {
            403 => "Доступ к результату закрыт.",
            _ when api.Code == "result_not_found" => "Файл больше недоступен.",
            404 => "Сессия или функция просмотра результатов недоступна на сервере.",
            _ => "Не удалось прочитать результат. Проверьте подключение и повторите открытие."
        }
        : "Не удалось прочитать результат. Проверьте подключение и повторите открытие.";

    private async void SelectFile(object sender, SelectionChangedEventArgs e)
    {
        // A newly selected file starts with empty history, so Previous stays disabled until a Next
        // succeeds.
        history.Clear();
        current = null;
        Preview.Clear();
        await ReadPage(0);
    }

    private async Task ReadPage(long offset)
    {
        if (Files.SelectedItem is not SessionResultItem item) return;
        // Cancelling the earlier read makes its catch filter on its own token swallow the
        // cancellation quietly.
        reading?.Cancel();
        reading?.Dispose();
        reading = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var token = reading.Token;
        Message.Text = "Чтение…";
        Preview.Clear();
        Previous.IsEnabled = false;
        Next.IsEnabled = false;
        try
        {
            var page = await client.ReadResultAsync(session, item, offset, token);
            // A reply that arrives after a newer read started or after another file was selected
            // is dropped, so the preview shows only the latest request.
            if (token.IsCancellationRequested || !ReferenceEquals(Files.SelectedItem, item)) return;
            current = page;
            Preview.Text = page.Text;
            if (page.Encoding == SessionResultPageEncoding.Binary || page.Encoding == SessionResultPageEncoding.InvalidUtf16)
            {
                Message.Text = "Формат результата пока не поддерживается.";
                // Clearing history here leaves Previous disabled for an unsupported format.
                history.Clear();
            }
            else if (page.Truncated)
            {
                Message.Text = "Показан только начальный фрагмент результата.";
            }
            else
            {
                Message.Text = limitedList ? "Показан доступный лимитированный список результатов." : "Файл полностью прочитан.";
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Message.Text = ErrorText(ex);
        }
        finally
        {
            // Buttons are set only if this item is still selected; otherwise the newer read owns
            // them.
            if (ReferenceEquals(Files.SelectedItem, item))
            {
                Previous.IsEnabled = history.Count > 0;
                Next.IsEnabled = current?.NextOffset is not null;
            }
        }
    }

    private async void NextPage(object sender, RoutedEventArgs e)
    {
        if (current?.NextOffset is not long next || Files.SelectedItem is not SessionResultItem item) return;
        // The offset is saved before the read because a successful ReadPage replaces current.
        var previous = current.Offset;
        await ReadPage(next);
        // The offset is pushed only if the page really loaded: if the read at offset 4096 fails,
        // current stays at the old page, its Offset is not 4096, and nothing is pushed.
        if (ReferenceEquals(Files.SelectedItem, item) && current?.Offset == next)
        {
            history.Push(previous);
            Previous.IsEnabled = true;
        }
    }

    private async void PreviousPage(object sender, RoutedEventArgs e)
    {
        // Peek rather than Pop, so a failed read keeps the offset for another try.
        if (!history.TryPeek(out var previous) || Files.SelectedItem is not SessionResultItem item) return;
        await ReadPage(previous);
        // Pops only while the top entry is still the offset that was just read.
        if (ReferenceEquals(Files.SelectedItem, item) && current?.Offset == previous && history.TryPeek(out var remaining) && remaining == previous)
        {
            history.Pop();
        }
        Previous.IsEnabled = history.Count > 0;
    }

    private void StopReading(object? sender, EventArgs e)
    {
        // Cancelling lifetime also cancels the linked reading token.
        lifetime.Cancel();
        lifetime.Dispose();
    }
}
