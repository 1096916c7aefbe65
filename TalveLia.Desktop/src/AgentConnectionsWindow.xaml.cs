/*
 * Builds a window that lists the server's AI agents as cards and drives agent operations on the
 * server: install, login, check and disconnect. A click starts an operation through the API
 * client, and the returned state is kept in one shared field. A one-second poll loop updates that
 * state until the operation stops pending, then the catalog is reloaded. Every state change
 * rebuilds each card's operation panel and re-enables buttons from the busy, pending and per-agent
 * flags. Closing the window cancels one shared token, which ends all pending requests and delays,
 * and clears any typed one-time codes.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TalveLia.Core;

namespace TalveLia.Desktop;

/// <summary>
/// Модальный центр подключения AI-агентов. Список, установка, вход, проверка и отключение
/// выполняются на подключённом сервере TalveLia. Страница входа открывается внешней кнопкой
/// после проверки адреса; одноразовый код Claude передаётся на сервер отдельно.
/// </summary>
public partial class AgentConnectionsWindow : Window
{
    /// <summary>
    /// Client for the connected server; the authority of its base URI is shown in the header.
    /// </summary>
    private readonly ApiClient client;
    /// <summary>
    /// One token for every request and delay in the window; it is cancelled and disposed on close,
    /// and cancellation from it is swallowed silently in each catch chain.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Cards keyed by agent id with ordinal comparison; rebuilt from scratch on every catalog
    /// refresh.
    /// </summary>
    private readonly Dictionary<string, Card> cards = new(StringComparer.Ordinal);
    /// <summary>
    /// Region choices live outside the cards, so a Kimi region picked before a refresh is restored
    /// when the card is rebuilt.
    /// </summary>
    private readonly AgentRegionSelections regionSelections = new();
    /// <summary>
    /// Last operation state received from the server, or null when there is none; RenderOperation
    /// reads it to decide which card shows a panel.
    /// </summary>
    private AgentOperation? operation;
    /// <summary>
    /// True while a start, send or cancel request is in flight; it disables every action button and
    /// the panel buttons.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Guards PollAsync so that only one poll loop runs at a time.
    /// </summary>
    private bool polling;

    public AgentConnectionsWindow(ApiClient client)
    {
        InitializeComponent();
        this.client = client;
        ServerLabel.Text = client.Profile.BaseUri.Authority;
        // Loading waits for Loaded so that resources and named controls exist before cards are
        // built.
        Loaded += async (_, _) => await LoadAsync();
        Closed += (_, _) =>
        {
            // Codes are cleared before cancelling so typed secrets do not outlive the window even
            // if a request is still awaiting.
            ClearSecrets();
            stop.Cancel();
            stop.Dispose();
        };
    }

    /// <summary>
    /// Loads the catalog, then asks the server for an operation already in progress, for example
    /// one started before the window was opened, and resumes polling it.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            await RefreshAsync();
            var current = await client.CurrentAgentOperationAsync(stop.Token);
            if (current.Operation is not null)
            {
                Show(current.Operation);
                await PollAsync();
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (OperationCanceledException ex) { Failure(ex); }
        catch (Exception ex) { Failure(ex); }
    }

    /// <summary>
    /// Fetches the catalog and rebuilds every card, then reapplies the current operation to the new
    /// cards.
    /// </summary>
    private async Task RefreshAsync()
    {
        var catalog = await client.AgentsAsync(stop.Token);
        // Old cards and their code boxes are discarded below, so their secrets are wiped first.
        ClearSecrets();
        AgentRows.Children.Clear();
        cards.Clear();
        foreach (var agent in catalog.Agents ?? [])
        {
            var card = BuildCard(agent);
            cards[agent.Id] = card;
            AgentRows.Children.Add(card.Root);
        }
        // A null or empty agent list shows a placeholder line instead of cards.
        if (catalog.Agents is null || catalog.Agents.Length == 0)
            AgentRows.Children.Add(new TextBlock
            {
                Text = "Список агентов пуст",
                Foreground = Brush("Text3Brush"),
                Margin = new Thickness(0, 8, 0, 8)
            });
        RenderOperation();
    }

    /// <summary>
    /// Builds one card; the body's child order matters because FindOperationPanel takes the last
    /// StackPanel child and FindButtons takes buttons inside WrapPanel children.
    /// </summary>
    private Card BuildCard(AgentInfo agent)
    {
        var body = new StackPanel();
        var root = new Border { Style = (Style)FindResource("SettingsCard"), Child = body };
        // An empty name falls back to the agent id.
        body.Children.Add(new TextBlock
        {
            Text = agent.Name.Length == 0 ? agent.Id : agent.Name,
            Style = (Style)FindResource("SettingsHeading")
        });
        body.Children.Add(new TextBlock
        {
            Text = AgentCatalogRules.StatusLabel(agent),
            Foreground = Brush("Text2Brush")
        });
        if (!string.IsNullOrWhiteSpace(agent.Version))
            body.Children.Add(new TextBlock { Text = "Версия: " + agent.Version });
        // A missing management block becomes all-false, so every action button on this card starts
        // disabled.
        var management = agent.Management ?? new AgentManagement(false, false, false, false, null, false, null, null, null);
        if (!string.IsNullOrWhiteSpace(management.PinnedVersion))
            body.Children.Add(new TextBlock { Text = "Закреплённая версия: " + management.PinnedVersion });
        if (!string.IsNullOrWhiteSpace(management.BlockedReason))
            body.Children.Add(new TextBlock
            {
                Text = AgentCatalogRules.ReasonLabel(management.BlockedReason),
                Foreground = Brush("DangerBrush"),
                TextWrapping = TextWrapping.Wrap
            });
        if (!string.IsNullOrWhiteSpace(management.LoginHint))
            body.Children.Add(new TextBlock
            {
                Text = management.LoginHint,
                Foreground = Brush("Text3Brush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });

        TextBox? email = null;
        // The email field appears only for the claude agent when login is allowed.
        if (agent.Id == "claude" && management.Login)
        {
            body.Children.Add(new Label
            {
                Content = "Почта Claude (необязательно)",
                Margin = new Thickness(-5, 8, 0, 0)
            });
            email = new TextBox();
            AutomationProperties.SetName(email, "Почта аккаунта Claude");
            body.Children.Add(email);
        }
        ComboBox? region = null;
        // The region picker appears only for kimi when install or login is allowed; each change is
        // remembered immediately.
        if (agent.Id == "kimi" && (management.Install || management.Login))
        {
            body.Children.Add(new Label
            {
                Content = "Регион",
                Margin = new Thickness(-5, 8, 0, 0)
            });
            var kimiRegion = new ComboBox { ItemsSource = AgentCatalogRules.KimiRegions, SelectedItem = regionSelections.Get(agent.Id) };
            AutomationProperties.SetName(kimiRegion, "Регион Kimi");
            kimiRegion.SelectionChanged += (_, _) => regionSelections.Remember(agent.Id, kimiRegion.SelectedItem as string);
            region = kimiRegion;
            body.Children.Add(kimiRegion);
        }

        var panel = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Each button's Tag holds its action name, which RenderOperation later uses to recompute
        // whether the button is enabled.
        AddButton(panel, "Добавить на сервер", "install", management.Install, agent);
        AddButton(panel, "Войти", "login", management.Login, agent);
        AddButton(panel, "Проверить", "check", management.Check, agent);
        AddButton(panel, "Выйти", "disconnect", management.Disable, agent);
        body.Children.Add(panel);

        // Empty operation panel; it must stay the last StackPanel added to the body.
        body.Children.Add(new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 12, 0, 0) });
        // The code box is created once per claude card but is put on screen only while the
        // operation awaits login.
        PasswordBox? code = agent.Id == "claude" ? new PasswordBox() : null;
        if (code is not null)
            AutomationProperties.SetName(code, "Одноразовый код Claude");

        return new Card { Agent = agent, Email = email, Region = region, Code = code, Body = body, Root = root };
    }

    /// <summary>
    /// Adds one action button whose click starts that action for the owning agent.
    /// </summary>
    private void AddButton(Panel panel, string text, string action, bool enabled, AgentInfo owner)
    {
        var button = new Button { Content = text, Tag = action, IsEnabled = enabled, Margin = new Thickness(0, 0, 8, 0) };
        button.Click += async (_, _) => await StartAsync(owner, action);
        panel.Children.Add(button);
    }

    /// <summary>
    /// Starts an action on the server and then polls it; force is set only by the button shown when
    /// the server reports a newer installed version.
    /// </summary>
    private async Task StartAsync(AgentInfo agent, string action, bool force = false)
    {
        // Only one operation at a time: a local request in flight or a pending server operation
        // blocks new starts.
        if (busy || operation?.Pending == true)
            return;
        // Disconnect asks for confirmation with Cancel as the default; any answer but OK aborts.
        if (action == "disconnect" &&
            MessageBox.Show(this, "Выйти из серверного аккаунта " + agent.Name + "? Новый вход потребуется всем сотрудникам, использующим этот сервер.",
                "Выход из агента", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK)
            return;
        busy = true;
        RenderOperation();
        try
        {
            // Throws if the card is gone, and the general catch below turns that into the generic
            // error notice.
            var card = cards[agent.Id];
            var email = card.Email?.Text.Trim();
            var region = card.Region?.SelectedItem as string;
            regionSelections.Remember(agent.Id, region);
            // A fresh id of 32 hex digits without hyphens goes with each start; the region is sent
            // only for kimi, and email is null when the card has no email field.
            operation = await client.StartAgentOperationAsync(agent.Id, action, Guid.NewGuid().ToString("N"), email, agent.Id == "kimi" ? regionSelections.Get(agent.Id) : null, force, stop.Token);
            Show(operation);
            // busy is cleared before polling so the Cancel button in the panel is enabled during
            // the wait.
            busy = false;
            RenderOperation();
            await PollAsync();
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (OperationCanceledException ex) { Failure(ex); }
        catch (Exception ex) { Failure(ex); }
        finally
        {
            busy = false;
            // RenderOperation rewrites Notice from the operation state, so the text, for example
            // an error set by Failure, is saved and restored around it.
            var message = Notice.Text;
            RenderOperation();
            Notice.Text = message;
        }
    }

    /// <summary>
    /// Polls the pending operation once a second until it stops pending, then reloads the catalog
    /// so card statuses reflect the result.
    /// </summary>
    private async Task PollAsync()
    {
        if (polling)
            return;
        polling = true;
        try
        {
            // The loop keeps the id it started with; a failed fetch leaves operation unchanged, so
            // the same id is retried.
            while (operation is { Pending: true } current)
            {
                await Task.Delay(1000, stop.Token);
                // 0 means the fetch succeeded, and 1 to 3 mean a transient failure: a timeout not
                // caused by closing, a network error, or HTTP 408, 429 or any 5xx.
                var outcome = 0;
                try
                {
                    operation = await client.AgentOperationAsync(current.Id, stop.Token);
                    Show(operation);
                }
                catch (OperationCanceledException) when (!stop.IsCancellationRequested) { outcome = 1; }
                catch (HttpRequestException) when (!stop.IsCancellationRequested) { outcome = 2; }
                catch (ApiException ex) when (!stop.IsCancellationRequested && (ex.Status == 408 || ex.Status == 429 || ex.Status >= 500)) { outcome = 3; }
                // After a transient failure the next fetch comes 2 s plus the 1 s loop delay
                // later, so 3 s in all.
                switch (outcome)
                {
                    case 1:
                        Notice.Text = "Не удалось обновить состояние. Повторяю…";
                        await Task.Delay(2000, stop.Token);
                        break;
                    case 2:
                        Notice.Text = "Не удалось обновить состояние. Повторяю…";
                        await Task.Delay(2000, stop.Token);
                        break;
                    case 3:
                        Notice.Text = "Не удалось обновить состояние. Повторяю…";
                        await Task.Delay(2000, stop.Token);
                        break;
                }
            }
            // Reached once the operation is no longer pending, for example ready, cancelled or
            // failed.
            await RefreshAsync();
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (OperationCanceledException ex) { Failure(ex); }
        catch (Exception ex) { Failure(ex); }
        finally
        {
            polling = false;
        }
    }

    /// <summary>
    /// Applies a new operation state; codes are cleared when the operation finishes or when a
    /// different operation replaces the current one.
    /// </summary>
    private void Show(AgentOperation next)
    {
        if (!next.Pending || (operation is not null && operation.Id != next.Id))
            ClearSecrets();
        operation = next;
        RenderOperation();
    }

    /// <summary>
    /// Rebuilds the operation panel of every card from scratch and recomputes the enabled state of
    /// all action buttons.
    /// </summary>
    private void RenderOperation()
    {
        foreach (var card in cards.Values)
        {
            var operationPanel = FindOperationPanel(card.Body);
            operationPanel.Children.Clear();
            // An operation with no agent is matched to claude, so only the card of the operation's
            // agent shows its panel.
            var visible = operation is not null && (operation.Agent ?? "claude") == card.Agent.Id;
            operationPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // Action buttons need no request in flight, no pending operation and the matching
            // management flag.
            var available = !busy && operation?.Pending != true;
            foreach (var button in FindButtons(card.Body))
                button.IsEnabled = available && IsActionAvailable(card.Agent, button.Tag as string);
            // A local copy lets the click handlers below keep this exact state even after the
            // field changes.
            var active = operation;
            if (!visible || active is null)
                continue;
            operationPanel.Children.Add(new TextBlock
            {
                Text = "Операция: " + AgentCatalogRules.OperationLabel(active.State),
                FontWeight = FontWeights.SemiBold
            });
            if (!string.IsNullOrWhiteSpace(active.Hint))
                operationPanel.Children.Add(new TextBlock
                {
                    Text = active.Hint,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            if (!string.IsNullOrWhiteSpace(active.UserCode))
            {
                operationPanel.Children.Add(new TextBlock
                {
                    Text = "Код устройства: " + active.UserCode,
                    FontSize = 18,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 8, 0, 0)
                });
                var copy = new Button { Content = "Скопировать код", Tag = "copy", HorizontalAlignment = HorizontalAlignment.Left };
                copy.Click += (_, _) =>
                {
                    try
                    {
                        // The clipboard can be locked by another process and throw, which the
                        // catch reports.
                        Clipboard.SetText(active.UserCode!);
                        Notice.Text = "Код устройства скопирован.";
                    }
                    catch
                    {
                        Notice.Text = "Буфер обмена занят. Повторите копирование.";
                    }
                };
                operationPanel.Children.Add(copy);
            }
            if (active.LoginUri is { } uri)
            {
                var open = new Button { Content = "Открыть в браузере", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
                open.Click += (_, _) => OpenLogin(uri);
                operationPanel.Children.Add(open);
            }
            // The same PasswordBox is re-added on every render; the panel was cleared above, so
            // the box has no other parent and its typed text survives re-renders.
            if (active.State == "awaiting_login" && card.Agent.Id == "claude" && card.Code is { } code)
            {
                operationPanel.Children.Add(new Label
                {
                    Content = "Одноразовый код",
                    Margin = new Thickness(-5, 6, 0, 0)
                });
                operationPanel.Children.Add(code);
                var send = new Button { Content = "Передать", IsEnabled = !busy, HorizontalAlignment = HorizontalAlignment.Left };
                send.Click += async (_, _) => await SendCodeAsync(active, code);
                operationPanel.Children.Add(send);
            }
            if (active.Pending)
            {
                var cancel = new Button
                {
                    Content = "Отменить",
                    IsEnabled = !busy,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 8, 0, 0)
                };
                cancel.Click += async (_, _) => await CancelAsync(active);
                operationPanel.Children.Add(cancel);
            }
            // This error code replaces the plain error text with a button that retries install
            // with force set.
            if (active.ErrorCode == "already_installed_newer")
            {
                operationPanel.Children.Add(new TextBlock
                {
                    Text = "На сервере более новая версия",
                    Foreground = Brush("DangerBrush"),
                    Margin = new Thickness(0, 6, 0, 0)
                });
                var forceButton = new Button
                {
                    Content = "Поставить закреплённую",
                    IsEnabled = !busy,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                forceButton.Click += async (_, _) => await StartAsync(card.Agent, "install", force: true);
                operationPanel.Children.Add(forceButton);
            }
            else if (!string.IsNullOrWhiteSpace(active.Error))
                operationPanel.Children.Add(new TextBlock
                {
                    Text = active.Error,
                    Foreground = Brush("DangerBrush"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0)
                });
            // Unknown states blank the notice; when several cards are visible, the last one
            // processed sets the text.
            Notice.Text = active.State switch
            {
                "running" => "Операция выполняется на сервере…",
                "awaiting_login" => "Завершите вход в браузере.",
                "ready" => "Вход подтверждён. Состояние агента обновлено.",
                "installed" => "Агент установлен. Теперь выполните вход.",
                "cancelled" => "Операция отменена.",
                "disconnected" => "Серверный аккаунт отключён.",
                _ => ""
            };
        }
    }

    /// <summary>
    /// Sends the claude one-time code for an operation that is awaiting login.
    /// </summary>
    private async Task SendCodeAsync(AgentOperation active, PasswordBox codeBox)
    {
        if (busy || active.State != "awaiting_login")
            return;
        // The code is copied to a char array and the box is cleared at once, so the secret leaves
        // the input before validation.
        var characters = codeBox.Password.ToCharArray();
        codeBox.Clear();
        // Only printable ASCII, characters 32 to 126, and at most 2048 characters are accepted; a
        // tab (9) or a Cyrillic letter is rejected.
        if (characters.Length > 2_048 || characters.Any(c => c is < (char)32 or > (char)126))
        {
            Array.Clear(characters);
            Notice.Text = "Введите печатный ASCII-код длиной не более 2048 символов";
            return;
        }
        var code = new string(characters);
        // The array is wiped once the string is built, whether or not the send succeeds.
        Array.Clear(characters);
        busy = true;
        RenderOperation();
        try
        {
            await client.SendAgentCodeAsync(active.Id, code, stop.Token);
            // Success only means the code reached the server; the poll loop reports the final
            // state.
            Notice.Text = "Код передан. Ожидаем подтверждения CLI…";
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (OperationCanceledException ex) { Failure(ex); }
        catch (Exception ex) { Failure(ex); }
        finally
        {
            code = "";
            busy = false;
            var message = Notice.Text;
            RenderOperation();
            Notice.Text = message;
        }
    }

    /// <summary>
    /// Asks the server to cancel a pending operation and shows the state it returns.
    /// </summary>
    private async Task CancelAsync(AgentOperation active)
    {
        if (busy || !active.Pending)
            return;
        busy = true;
        RenderOperation();
        try { Show(await client.CancelAgentOperationAsync(active.Id, stop.Token)); }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (OperationCanceledException ex) { Failure(ex); }
        catch (Exception ex) { Failure(ex); }
        finally
        {
            busy = false;
            var message = Notice.Text;
            RenderOperation();
            Notice.Text = message;
        }
    }

    /// <summary>
    /// Async void event handler, so every exception must be caught here or it would reach the
    /// dispatcher.
    /// </summary>
    private async void RefreshClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await RefreshAsync();
            // A running poll loop or a request in flight already keeps the state current, so only
            // the catalog is reloaded in that case.
            if (!polling && !busy)
            {
                // A known pending operation is fetched by its id; otherwise the server is asked
                // for whatever operation is current.
                var current = operation?.Pending == true
                    ? new CurrentAgentOperation(await client.AgentOperationAsync(operation.Id, stop.Token))
                    : await client.CurrentAgentOperationAsync(stop.Token);
                if (current.Operation is not null)
                    Show(current.Operation);
                if (operation?.Pending == true)
                    await PollAsync();
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (OperationCanceledException ex) { Failure(ex); }
        catch (Exception ex) { Failure(ex); }
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Opens the login page in the default browser only if the URL passes the allow check for the
    /// current operation's agent, claude when none is named; a failed check does nothing.
    /// </summary>
    private void OpenLogin(Uri uri)
    {
        if (!AgentOperation.IsAllowedAuthorizationUrl(operation?.Agent ?? "claude", uri.AbsoluteUri))
            return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { Notice.Text = "Не удалось открыть браузер. Проверьте браузер по умолчанию в Windows."; }
    }

    /// <summary>
    /// API errors are mapped to an agent-specific message with a fallback text; every other failure
    /// gets a generic connection message.
    /// </summary>
    private void Failure(Exception ex)
    {
        Notice.Text = ex is ApiException api
            ? AgentCatalogRules.AgentErrorMessage(api, "Дождитесь завершения текущей операции")
            : "Не удалось связаться с сервером. Обновите состояния и повторите попытку.";
    }

    /// <summary>
    /// Empties the one-time code box of every card.
    /// </summary>
    private void ClearSecrets()
    {
        foreach (var card in cards.Values)
            card.Code?.Clear();
    }

    /// <summary>
    /// Looks up a brush in application resources; FindResource throws if the key is missing.
    /// </summary>
    private static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>
    /// Returns the operation panel, which works only while it is the body's last StackPanel child.
    /// </summary>
    private static StackPanel FindOperationPanel(StackPanel body) =>
        body.Children.OfType<StackPanel>().Last();

    /// <summary>
    /// Finds the action buttons inside the card's WrapPanel.
    /// </summary>
    private static IEnumerable<Button> FindButtons(StackPanel body) =>
        body.Children.OfType<WrapPanel>().SelectMany(x => x.Children.OfType<Button>());

    /// <summary>
    /// Maps a button's Tag to its management flag; an unknown tag or missing management gives
    /// false, which keeps that button disabled.
    /// </summary>
    private static bool IsActionAvailable(AgentInfo agent, string? action) => action switch
    {
        "install" => agent.Management?.Install == true,
        "login" => agent.Management?.Login == true,
        "check" => agent.Management?.Check == true,
        "disconnect" => agent.Management?.Disable == true,
        _ => false
    };

    /// <summary>
    /// Controls of one agent card; Email is set only for claude with login, Code only for claude,
    /// and Region only for kimi.
    /// </summary>
    private sealed class Card
    {
        public required AgentInfo Agent { get; init; }
        public TextBox? Email { get; init; }
        public PasswordBox? Code { get; init; }
        public ComboBox? Region { get; init; }
        public required StackPanel Body { get; init; }
        public required FrameworkElement Root { get; init; }
    }
}
