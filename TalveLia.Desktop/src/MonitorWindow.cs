/*
 * Shows several remote terminal sessions side by side in a WPF window. A MonitorBoard holds the
 * layout model: slots, a grid or split tree, the active slot, pins, zoom, rotation and named
 * layouts. The window turns that model into nested Grids and Borders. Toolbar, keyboard, drag and
 * drop, palette and voice input all change the board, then BuildVisual rebuilds the visual tree
 * and QueueSave debounces a write through MonitorLayoutStore. Panels are kept per session id and
 * are started only once StartAsync has created the shared WebView2 environment and their slot is
 * visible. Closing is intercepted so that panels are disposed and the layout is saved before the
 * window actually closes.
 */
namespace TalveLia.Desktop;

using TalveLia.Core;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

public sealed class MonitorWindow : Window
{
    private readonly string profileId;
    private readonly string? layoutPath;
    private readonly ApiClient api;
    private readonly CancellationToken profileToken;
    /// <summary>
    /// One panel object per session id, reused across rebuilds: BuildVisual detaches it and
    /// reattaches it to a new cell. Entries are dropped only by RetireUnassignedAsync or
    /// RemovePanelAsync.
    /// </summary>
    private readonly Dictionary<MonitorSessionId, MonitorTerminalPanel> panels = new();
    /// <summary>
    /// Ids whose panel StartAsync has been called. HashSet.Add returning false stops a second
    /// start, and a failed start removes the id so a later rebuild retries it.
    /// </summary>
    private readonly HashSet<MonitorSessionId> startedPanels = new();
    /// <summary>
    /// Cells from the most recent BuildVisual, cleared on each rebuild. SlotAt hit-tests them
    /// during a panel drag.
    /// </summary>
    private readonly List<Border> slotCells = new();
    private MonitorTerminalPanel? draggingPanel;
    /// <summary>
    /// Slot index under the pointer during a panel drag, or -1 for none; UpdateSlotBorders
    /// highlights it.
    /// </summary>
    private int dragTarget = -1;
    /// <summary>
    /// Every known session keyed by (Cli, SessionId). Panels, the palette and the attention queue
    /// all read from it. Entries are added or overwritten here but never removed.
    /// </summary>
    private readonly Dictionary<MonitorSessionId, SessionInfo> catalog = new();
    private readonly MonitorAttentionQueue attention = new();
    private readonly Grid grid = new();
    private readonly TextBlock status = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly ComboBox gridChoice = new() { Width = 76, Margin = new Thickness(4) };
    private readonly ComboBox namedChoice = new() { Width = 140, Margin = new Thickness(4), IsEditable = true };
    private readonly ComboBox voiceMode = new() { Width = 150, Margin = new Thickness(4) };
    private readonly ComboBox rotationInterval = new() { Width = 62, Margin = new Thickness(4) };
    private readonly CheckBox rotationToggle = new() { Content = "Ротация", Margin = new Thickness(4), VerticalContentAlignment = VerticalAlignment.Center };
    private readonly Button attentionButton = new() { Margin = new Thickness(4), Padding = new Thickness(7, 3, 7, 3) };
    /// <summary>
    /// Debounce for layout writes: each QueueSave restarts it, so a burst of moves or resizes is
    /// written once, 500 ms after the last one.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Its interval is set in ConfigureRotation and restarted by UserAction.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer rotationTimer = new();
    /// <summary>
    /// Completed by the Closed event and awaited by ShutdownAsync. RunContinuationsAsynchronously
    /// keeps awaiting code from running inline inside the Closed handler.
    /// </summary>
    private readonly TaskCompletionSource closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly int microphoneDevice;
    private readonly string voicePreset;
    private readonly bool voiceImmediate;
    private bool voiceEnabled;
    private Button? voiceButton;
    private MonitorBoard board;
    private CoreWebView2Environment? environment;
    private readonly NewYearThemeResolver themeResolver;
    private readonly WindowsAnimationPreferences animationPreferences = new();
    private readonly WindowAnimationPreferenceMonitor animationPreferenceMonitor;
    private MicrophoneRecorder? voiceRecorder;
    private CancellationTokenSource? voiceCancel;
    /// <summary>
    /// The in-flight record-and-transcribe job. VoiceClick will not start a new recording until it
    /// has completed.
    /// </summary>
    private Task voiceWork = Task.CompletedTask;
    private string currentTheme = "dark";
    private TelmedexThemePackage? currentCustomTheme;
    /// <summary>
    /// Cache key for LoadCustomTheme: the custom theme id that currentCustomTheme was loaded for.
    /// </summary>
    private string? currentCustomThemeId;
    private readonly TelmedexThemeStore themeStore = new();
    private int currentFontSize = 13;
    /// <summary>
    /// Set once teardown begins. It blocks palette openings, layout saves queued afterwards, panel
    /// removal and animation updates.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Set after DisposeCoreAsync has finished. OnClosing then lets the next Close go through, and
    /// SaveLayout stops writing.
    /// </summary>
    private bool shutdownComplete;
    private bool fullscreen;
    /// <summary>
    /// Reentrancy guard: a FocusRequested callback that arrives while Activate is running is
    /// ignored.
    /// </summary>
    private bool activating;
    private bool currentDecorations = true;
    /// <summary>
    /// Effective animation flag pushed to panels, derived by ShouldAnimate from
    /// newYearAnimationEnabled, the window state and system preferences.
    /// </summary>
    private bool currentAnimation;
    private bool newYearAnimationEnabled;
    /// <summary>
    /// Time of the last user interaction, UTC. Rotate holds off for 2 s after it, and MinValue
    /// means no input yet.
    /// </summary>
    private DateTime lastUserInput = DateTime.MinValue;

    /// <summary>
    /// Fills the catalog, picks the initial layout, creates panels for sessions already in slots,
    /// builds the toolbar and the grid, and wires window events. Panels are not started here
    /// because environment stays null until StartAsync.
    /// </summary>
    public MonitorWindow(
        string profileId,
        IEnumerable<SessionInfo> sessions,
        ApiClient api,
        CancellationToken profileToken,
        NewYearThemeResolver themeResolver,
        string? layoutPath = null,
        MonitorLayout? saved = null,
        IEnumerable<SessionInfo>? availableSessions = null,
        int microphoneDevice = -1,
        string voicePreset = "default",
        bool voiceImmediate = false,
        bool restoreSavedSessions = false,
        bool voiceEnabled = true)
    {
        this.profileId = profileId;
        this.layoutPath = layoutPath;
        this.api = api;
        this.profileToken = profileToken;
        this.themeResolver = themeResolver;
        this.microphoneDevice = microphoneDevice;
        this.voicePreset = voicePreset;
        this.voiceImmediate = voiceImmediate;
        this.voiceEnabled = voiceEnabled;
        // Sessions from availableSessions come first, and DistinctBy keeps the first occurrence.
        // When both lists hold ("x","1"), the object from availableSessions is the one stored.
        // With availableSessions null, sessions is concatenated with itself and the duplicates
        // collapse.
        foreach (var session in (availableSessions ?? sessions).Concat(sessions).DistinctBy(s => (s.Cli, s.SessionId)))
            catalog[new MonitorSessionId(session.Cli, session.SessionId)] = session;
        // The saved layout is reused only when restoring is requested and it belongs to this
        // profile. Otherwise a fresh layout gets a new window id and the given sessions, while
        // cloned named layouts are still carried over from saved.
        var initial = restoreSavedSessions && saved is not null && saved.ProfileId == profileId
            ? saved
            : new MonitorLayout
            {
                ProfileId = profileId,
                WindowId = Guid.NewGuid().ToString("N"),
                Sessions = sessions.Select(s => new MonitorSessionId(s.Cli, s.SessionId)).ToList(),
                NamedLayouts = saved?.NamedLayouts.Select(n => n.Clone()).ToList() ?? []
            };
        // An empty or "default" window id is replaced with a 32-hex-digit GUID ("N" format), so
        // each window has its own id.
        if (String.IsNullOrWhiteSpace(initial.WindowId) || initial.WindowId == "default")
            initial.WindowId = Guid.NewGuid().ToString("N");
        board = new MonitorBoard(initial);
        Title = "TalveLia · Монитор"; Width = 1200; Height = 760; MinWidth = 800; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)FindResource("BgBrush"); Foreground = (Brush)FindResource("TextBrush");
        FontFamily = new FontFamily("Segoe UI"); FontSize = 13;
        // Only ids present in the catalog get a panel; other slots render as empty placeholders in
        // AddSlotHost.
        foreach (var id in board.Slots.Select(s => s.Session).OfType<MonitorSessionId>())
            if (catalog.TryGetValue(id, out var session)) CreatePanel(session);
        // BuildChrome puts the grid into the window content, and BuildVisual then fills that grid
        // with slot cells.
        BuildChrome(); BuildVisual();
        // One-shot timer: it stops itself before saving, so it fires once per burst of changes.
        saveTimer.Tick += (_, _) => { saveTimer.Stop(); SaveLayout(); };
        rotationTimer.Tick += (_, _) => Rotate();
        LocationChanged += (_, _) => QueueSave();
        SizeChanged += (_, _) => QueueSave();
        // A state change both persists the placement and may flip animation, because ShouldAnimate
        // reads WindowState.
        StateChanged += (_, _) => { QueueSave(); AnimationPreferencesChanged(); };
        Activated += (_, _) => AnimationPreferencesChanged();
        Deactivated += (_, _) => AnimationPreferencesChanged();
        PreviewKeyDown += MonitorKeyDown;
        Closing += OnClosing;
        Closed += (_, _) => closed.TrySetResult();
        // Created after every handler is attached; it calls AnimationPreferencesChanged when the
        // system animation settings change.
        animationPreferenceMonitor = new WindowAnimationPreferenceMonitor(this, AnimationPreferencesChanged);
    }

    public string? LayoutPath => layoutPath;
    public string WindowId => board.Layout.WindowId;
    /// <summary>
    /// Snapshot array of assigned session ids in slot order, with empty slots skipped.
    /// </summary>
    public IReadOnlyList<MonitorSessionId> Sessions => board.Slots.Select(s => s.Session).OfType<MonitorSessionId>().ToArray();

    public int ActiveSlot => board.ActiveSlot;

    /// <summary>
    /// Builds the toolbar, the status footer and the slot grid inside a DockPanel, then fills the
    /// attention counter.
    /// </summary>
    private void BuildChrome()
    {
        var dock = new DockPanel();
        var bar = new WrapPanel { Margin = new Thickness(5) };
        bar.Children.Add(Label("Сетка"));
        foreach (var preset in MonitorGridPreset.All) gridChoice.Items.Add(preset.Name);
        // The initial selection is set before SelectionChanged is subscribed, so it does not
        // trigger a rebuild or a save.
        gridChoice.SelectedItem = board.Layout.Grid;
        // Choosing a preset name goes through UserAction, which sets the grid on the board,
        // rebuilds and queues a save.
        gridChoice.SelectionChanged += (_, _) => UserAction(() => { if (gridChoice.SelectedItem is string text) board.SetGrid(text); });
        bar.Children.Add(gridChoice);
        // Split and pin act on the active slot and rebuild the grid afterwards.
        bar.Children.Add(Button("Разделить ↔", (_, _) => UserAction(() => board.Split(board.ActiveSlot, MonitorSplitOrientation.Horizontal), true)));
        bar.Children.Add(Button("Разделить ↕", (_, _) => UserAction(() => board.Split(board.ActiveSlot, MonitorSplitOrientation.Vertical), true)));
        bar.Children.Add(Button("Закрепить", (_, _) => UserAction(() => board.TogglePinned(board.ActiveSlot), true)));
        bar.Children.Add(Label("Раскладка"));
        RefreshNamedLayouts();
        // Picking a name applies that named layout immediately. The editable text is what save and
        // rename read.
        namedChoice.SelectionChanged += (_, _) => { if (namedChoice.SelectedItem is string name) ApplyNamedLayout(name); };
        bar.Children.Add(namedChoice);
        bar.Children.Add(Button("Запомнить", (_, _) => SaveNamedLayout()));
        bar.Children.Add(Button("Переименовать", (_, _) => RenameNamedLayout()));
        bar.Children.Add(Button("Удалить", (_, _) => DeleteNamedLayout()));
        // Index 0 means monitor commands and 1 means dictation; VoiceClick and FinishVoiceAsync
        // branch on SelectedIndex.
        voiceMode.ItemsSource = new[] { "Команды монитора", "Диктовка" };
        voiceMode.SelectedIndex = 0;
        bar.Children.Add(voiceMode);
        voiceButton = Button("Микрофон F9", VoiceClick);
        bar.Children.Add(voiceButton);
        ApplyVoiceVisibility();
        foreach (var seconds in new[] { 10, 20, 60, 300 }) rotationInterval.Items.Add(seconds);
        // When the board's interval is not one of the listed values, nothing is selected and
        // ConfigureRotation falls back to 20 s.
        rotationInterval.SelectedItem = (int)board.RotationInterval.TotalSeconds;
        rotationInterval.SelectionChanged += (_, _) => ConfigureRotation();
        rotationToggle.IsChecked = board.RotationEnabled;
        rotationToggle.ToolTip = "По умолчанию выключена. Меняет только неактивные и незакреплённые слоты.";
        rotationToggle.Checked += (_, _) => ConfigureRotation();
        rotationToggle.Unchecked += (_, _) => ConfigureRotation();
        bar.Children.Add(rotationToggle);
        bar.Children.Add(rotationInterval);
        attentionButton.Click += (_, _) => ShowAttention();
        bar.Children.Add(attentionButton);
        bar.Children.Add(Button("Ctrl+K Палитра", (_, _) => ShowPalette()));
        DockPanel.SetDock(bar, Dock.Top); dock.Children.Add(bar);
        grid.Background = (Brush)FindResource("TermBrush");
        var footer = new Border
        {
            Background = (Brush)FindResource("PanelBrush"),
            BorderBrush = (Brush)FindResource("LineBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(10, 5, 10, 5)
        };
        // SetResourceReference keeps the footer text following later resource changes.
        // FindResource elsewhere reads the brush only once.
        status.SetResourceReference(ForegroundProperty, "Text2Brush");
        status.FontSize = 11;
        status.Text = MonitorStatusHint();
        footer.Child = status;
        DockPanel.SetDock(footer, Dock.Bottom);
        dock.Children.Add(footer);
        // Added last, so the DockPanel's last-child fill gives the grid all the space between
        // toolbar and footer.
        dock.Children.Add(grid);
        Content = dock;
        UpdateAttention();
    }

    private static TextBlock Label(string text) => new() { Text = text, Margin = new Thickness(7, 4, 0, 4), VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Toolbar button whose tooltip repeats its caption, with the click handler attached.
    /// </summary>
    private Button Button(string text, RoutedEventHandler click)
    {
        var result = new Button { Content = text, Margin = new Thickness(4), Padding = new Thickness(7, 3, 7, 3), ToolTip = text };
        result.Click += click;
        return result;
    }

    /// <summary>
    /// Idempotent per session id: an existing panel is returned unchanged. A new panel gets its
    /// close, status, zoom, drag and focus callbacks wired, but it is neither placed nor started
    /// here.
    /// </summary>
    private MonitorTerminalPanel CreatePanel(SessionInfo session)
    {
        var id = new MonitorSessionId(session.Cli, session.SessionId);
        if (panels.TryGetValue(id, out var existing)) return existing;
        var panel = new MonitorTerminalPanel(session, api, profileToken) { Margin = new Thickness(2), CloseRequested = RemovePanelAsync, StatusChanged = text => status.Text = text, HeaderDoubleClicked = _ => ToggleZoom(), DragRequested = StartDrag, DragMoved = (_, point) => UpdateDragTarget(point), DragCompleted = CompleteDrag, DragCancelled = _ => CancelDrag(), FocusRequested = p => Activate(p.MonitorId) };
        panels[id] = panel;
        return panel;
    }

    /// <summary>
    /// Does nothing until the environment exists. The id is added before the await, so an
    /// overlapping rebuild cannot start the same panel twice. On failure the id is removed so a
    /// later rebuild retries, and the error is shown.
    /// </summary>
    private async Task StartPanelAsync(MonitorTerminalPanel panel)
    {
        if (environment is null || !startedPanels.Add(panel.MonitorId)) return;
        try { await panel.StartAsync(environment, currentTheme, currentFontSize, currentCustomTheme, currentDecorations, currentAnimation); }
        catch (Exception ex) { startedPanels.Remove(panel.MonitorId); status.Text = SafeError(ex); }
    }

    /// <summary>
    /// Starts only panels in visible slots, one after another; hidden ones wait for a rebuild that
    /// shows them. The bounds check guards slot numbers taken from the layout.
    /// </summary>
    private async Task StartVisiblePanelsAsync()
    {
        foreach (var index in VisibleIndices())
            if (index >= 0 && index < board.Slots.Count && board.Slots[index].Session is { } id && panels.TryGetValue(id, out var panel))
                await StartPanelAsync(panel);
    }

    /// <summary>
    /// Recreates the whole slot area from the board. Every panel is detached from its previous
    /// Border or Grid first, because a WPF element can have only one logical parent and reusing it
    /// in a new cell would otherwise throw.
    /// </summary>
    private void BuildVisual()
    {
        foreach (var panel in panels.Values)
        {
            if (LogicalTreeHelper.GetParent(panel) is Border oldCell) oldCell.Child = null;
            else if (LogicalTreeHelper.GetParent(panel) is Grid oldGrid) oldGrid.Children.Remove(panel);
        }
        grid.Children.Clear();
        slotCells.Clear();
        grid.RowDefinitions.Clear(); grid.ColumnDefinitions.Clear();
        // While zoomed, only the active slot is hosted, filling the grid.
        if (board.IsZoomed) AddSlotHost(grid, board.ActiveSlot, 0, 0);
        else if (board.Layout.Tree.Orientation == "grid")
        {
            for (var i = 0; i < board.Layout.Rows; i++) grid.RowDefinitions.Add(new RowDefinition());
            for (var i = 0; i < board.Layout.Columns; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Slots are placed row-major. With 3 columns, slot 4 goes to row 4/3 = 1 and column
            // 4%3 = 1. Slots beyond Rows*Columns are not shown: a 2x2 grid with 6 slots shows 0 to
            // 3.
            for (var i = 0; i < Math.Min(board.Slots.Count, board.Layout.Rows * board.Layout.Columns); i++) AddSlotHost(grid, i, i / board.Layout.Columns, i % board.Layout.Columns);
        }
        else AddTree(grid, board.Layout.Tree);
        UpdateAttention();
        // Fire-and-forget; StartPanelAsync reports its own failures in the status line.
        _ = StartVisiblePanelsAsync();
    }

    /// <summary>
    /// A leaf with a valid slot becomes a slot host, and a leaf without one adds nothing. An
    /// interior node becomes a Grid with 2n-1 tracks that alternate child, splitter, child.
    /// </summary>
    private void AddTree(Grid parent, MonitorLayoutTree node)
    {
        if (node.Slot is { } slot && slot >= 0 && slot < board.Slots.Count && node.Children.Count == 0) { AddSlotHost(parent, slot, 0, 0); return; }
        if (node.Children.Count == 0) return;
        var horizontal = node.Orientation == "horizontal";
        var container = new Grid();
        // Three children give five tracks: children at 0, 2 and 4 as star sizes, splitters at 1
        // and 3 as Auto. Ratio applies only with two children: 0.3 yields 0.3* and 0.7*. With
        // other counts every child gets 1*.
        for (var i = 0; i < node.Children.Count * 2 - 1; i++)
        {
            var isChild = i % 2 == 0;
            var size = 1.0;
            if (node.Children.Count == 2 && isChild) size = i == 0 ? node.Ratio : 1 - node.Ratio;
            var length = isChild ? new GridLength(size, GridUnitType.Star) : GridLength.Auto;
            if (horizontal) container.ColumnDefinitions.Add(new ColumnDefinition { Width = length });
            else container.RowDefinitions.Add(new RowDefinition { Height = length });
        }
        for (var i = 0; i < node.Children.Count; i++)
        {
            var child = new Grid();
            if (horizontal) Grid.SetColumn(child, i * 2); else Grid.SetRow(child, i * 2);
            container.Children.Add(child);
            AddTree(child, node.Children[i]);
            // No splitter follows the last child.
            if (i >= node.Children.Count - 1) break;
            var splitter = new GridSplitter { Width = horizontal ? 5 : double.NaN, Height = horizontal ? double.NaN : 5, HorizontalAlignment = horizontal ? HorizontalAlignment.Stretch : HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Background = (Brush)FindResource("LineBrush"), ShowsPreview = true };
            if (horizontal) Grid.SetColumn(splitter, i * 2 + 1); else Grid.SetRow(splitter, i * 2 + 1);
            // After a splitter drag, the ratio becomes first track size over container size,
            // clamped to 0.1–0.9. A first column of 300 in a 1000-wide container gives 0.3. No
            // rebuild follows because the grid already shows the new sizes.
            splitter.DragCompleted += (_, _) => UserAction(() =>
            {
                var first = horizontal ? container.ColumnDefinitions[0].ActualWidth : container.RowDefinitions[0].ActualHeight;
                var total = horizontal ? container.ActualWidth : container.ActualHeight;
                if (total > 0) node.Ratio = Math.Clamp(first / total, 0.1, 0.9);
            }, false);
            container.Children.Add(splitter);
        }
        parent.Children.Add(container);
    }

    /// <summary>
    /// Hosts one slot in a Border. The Tag holds the slot index for SlotAt and UpdateSlotBorders.
    /// The active slot gets a thicker border, and active or pinned slots get the accent brush.
    /// </summary>
    private void AddSlotHost(Grid parent, int index, int row, int column)
    {
        var slot = board.Slots[index];
        var cell = new Border
        {
            Margin = new Thickness(2),
            BorderThickness = new Thickness(board.ActiveSlot == index ? 2 : 1),
            BorderBrush = (Brush)FindResource(slot.Pinned || board.ActiveSlot == index ? "AccentBrush" : "LineBrush"),
            Background = (Brush)FindResource("PanelBrush"),
            AllowDrop = true,
            Tag = index
        };
        // A click selects the slot and records input time, which holds off rotation.
        cell.MouseLeftButtonDown += (_, _) => { board.Select(index); lastUserInput = DateTime.UtcNow; };
        cell.DragOver += (_, e) =>
        {
            // Pinned slots refuse drops. Otherwise three payload formats are accepted: a panel, a
            // monitor session id and a session payload.
            var accepted = !slot.Pinned && (e.Data.GetDataPresent(typeof(MonitorTerminalPanel)) || e.Data.GetDataPresent("monitor-session") || e.Data.GetDataPresent("TalveLia.Session"));
            e.Effects = accepted ? DragDropEffects.Move : DragDropEffects.None;
            if (accepted) cell.BorderBrush = (Brush)FindResource("AccentBrush");
            e.Handled = true;
        };
        // Restores the resting border after the pointer leaves, the same rule AddSlotHost uses.
        cell.DragLeave += (_, _) => cell.BorderBrush = (Brush)FindResource(slot.Pinned || board.ActiveSlot == index ? "AccentBrush" : "LineBrush");
        cell.Drop += async (_, e) => await DropOnAsync(index, cell, e);
        if (slot.Session is { } id && panels.TryGetValue(id, out var panel)) cell.Child = panel;
        else cell.Child = new TextBlock { Text = slot.Pinned ? $"Закреплённый пустой слот {index + 1}" : $"Пустой слот {index + 1}", Foreground = (Brush)FindResource("Text3Brush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        slotCells.Add(cell);
        Grid.SetRow(cell, row); Grid.SetColumn(cell, column); parent.Children.Add(cell);
    }

    /// <summary>
    /// Handles the three drop payloads. A dropped panel moves or swaps from its current slot. A
    /// session payload is accepted only when its client equals this window's ApiClient, and the
    /// session is added to the catalog. A bare id must already be in the catalog.
    /// </summary>
    private async Task DropOnAsync(int target, Border cell, DragEventArgs e)
    {
        lastUserInput = DateTime.UtcNow;
        var ok = false;
        var panel = e.Data.GetData(typeof(MonitorTerminalPanel)) as MonitorTerminalPanel;
        if (panel is not null)
        {
            var source = board.Slots.ToList().FindIndex(s => s.Session == panel.MonitorId);
            if (source >= 0) ok = board.MoveOrSwap(source, target);
        }
        else if (e.Data.GetData("TalveLia.Session") is SessionDragPayload sessionPayload && sessionPayload.Client == api)
        {
            var session = sessionPayload.Session;
            var id = new MonitorSessionId(session.Cli, session.SessionId);
            ok = board.Replace(target, id);
            if (ok) { catalog[id] = session; CreatePanel(session); }
        }
        else if (e.Data.GetData("monitor-session") is MonitorSessionId id && catalog.TryGetValue(id, out var session))
        {
            ok = board.Replace(target, id);
            if (ok) CreatePanel(session);
        }
        // On success the target becomes active and panels no longer in any slot are disposed. On
        // failure the grid is still rebuilt, which clears the highlight DragOver left on the cell.
        if (ok) { board.Select(target); BuildVisual(); QueueSave(); await RetireUnassignedAsync(); }
        else BuildVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Disposes panels whose session is no longer in any slot, for example one just replaced by a
    /// drop. ToArray snapshots the pairs so the dictionary can be changed during the loop.
    /// </summary>
    private async Task RetireUnassignedAsync()
    {
        var assigned = board.Slots.Select(s => s.Session).OfType<MonitorSessionId>().ToHashSet();
        foreach (var pair in panels.Where(p => !assigned.Contains(p.Key)).ToArray())
        {
            panels.Remove(pair.Key); startedPanels.Remove(pair.Key); await pair.Value.DisposeAsync();
        }
    }

    /// <summary>
    /// Begins a drag driven by panel callbacks that carry screen points, separate from WPF
    /// DragDrop. The target starts at -1.
    /// </summary>
    private void StartDrag(MonitorTerminalPanel panel)
    {
        lastUserInput = DateTime.UtcNow;
        draggingPanel = panel;
        dragTarget = -1;
    }

    private void UpdateDragTarget(Point screen)
    {
        if (draggingPanel is null) return;
        dragTarget = SlotAt(screen);
        UpdateSlotBorders();
    }

    /// <summary>
    /// Completion from a panel other than the one that started the drag is ignored. On a valid move
    /// or swap the target is selected, rebuilt, saved and focused; otherwise only the highlight is
    /// cleared.
    /// </summary>
    private void CompleteDrag(MonitorTerminalPanel panel, Point screen)
    {
        if (!ReferenceEquals(panel, draggingPanel)) return;
        var target = SlotAt(screen);
        var source = board.Slots.ToList().FindIndex(s => s.Session == panel.MonitorId);
        var ok = source >= 0 && target >= 0 && board.MoveOrSwap(source, target);
        draggingPanel = null;
        dragTarget = -1;
        if (ok)
        {
            board.Select(target);
            BuildVisual();
            QueueSave();
            FocusActive();
        }
        else UpdateSlotBorders();
    }

    private void CancelDrag() { draggingPanel = null; dragTarget = -1; UpdateSlotBorders(); }

    /// <summary>
    /// Hit-tests a screen point against each cell's top-left corner from PointToScreen. Cells not
    /// yet laid out (zero size) are skipped. The ranges are half-open, so a shared edge belongs to
    /// one cell only. Returns -1 when nothing is hit.
    /// </summary>
    private int SlotAt(Point screen)
    {
        foreach (var cell in slotCells)
            if (cell.Tag is int index && cell.ActualWidth > 0 && cell.ActualHeight > 0)
            {
                var location = cell.PointToScreen(new Point(0, 0));
                if (screen.X >= location.X && screen.X < location.X + cell.ActualWidth &&
                    screen.Y >= location.Y && screen.Y < location.Y + cell.ActualHeight)
                    return index;
            }
        return -1;
    }

    /// <summary>
    /// Selects the slot holding the session whose panel asked for focus, and recolours borders
    /// without rebuilding. Unknown sessions are ignored.
    /// </summary>
    private void Activate(MonitorSessionId id)
    {
        if (activating) return;
        var index = board.Slots.ToList().FindIndex(s => s.Session == id);
        if (index < 0) return;
        activating = true;
        try { board.Select(index); lastUserInput = DateTime.UtcNow; UpdateSlotBorders(); }
        finally { activating = false; }
    }

    /// <summary>
    /// Recolours every tagged cell by walking the logical tree, without rebuilding: pinned, active
    /// and current drag-target slots get the accent brush.
    /// </summary>
    private void UpdateSlotBorders()
    {
        void Visit(DependencyObject node)
        {
            if (node is Border b && b.Tag is int index && index >= 0 && index < board.Slots.Count)
                b.BorderBrush = (Brush)FindResource(board.Slots[index].Pinned || board.ActiveSlot == index || dragTarget == index ? "AccentBrush" : "LineBrush");
            foreach (var item in LogicalTreeHelper.GetChildren(node))
                if (item is DependencyObject child) Visit(child);
        }
        Visit(grid);
    }

    private void ToggleZoom() => UserAction(() => { if (board.IsZoomed) board.RestoreZoom(); else board.Zoom(); });

    /// <summary>
    /// With Alt held, WPF reports Key.System and puts the real key in SystemKey. The key goes
    /// through a virtual-key code so HandleAccelerator works on one form. Unmatched keys stay
    /// unhandled and reach the terminal.
    /// </summary>
    private void MonitorKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        e.Handled = HandleAccelerator((uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(key));
    }

    /// <summary>
    /// Escape leaves zoom and F9 toggles voice, both without Ctrl. Every other shortcut needs Ctrl:
    /// digits 1–9 select slots 0–8, Tab cycles (backwards with Shift), Enter zooms, K opens the
    /// palette and Shift+F toggles fullscreen.
    /// </summary>
    private bool HandleAccelerator(uint virtualKey)
    {
        lastUserInput = DateTime.UtcNow;
        var key = System.Windows.Input.KeyInterop.KeyFromVirtualKey((int)virtualKey);
        var ctrl = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0;
        var shift = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0;
        if (key == System.Windows.Input.Key.Escape && board.IsZoomed) { ToggleZoom(); return true; }
        if (key == System.Windows.Input.Key.F9)
        {
            if (!voiceEnabled) return false;
            VoiceClick(this, new RoutedEventArgs());
            return true;
        }
        if (!ctrl) return false;
        if (!shift && key >= System.Windows.Input.Key.D1 && key <= System.Windows.Input.Key.D9) { SelectSlot(key - System.Windows.Input.Key.D1); return true; }
        if (key == System.Windows.Input.Key.Tab) { Cycle(shift ? -1 : 1); return true; }
        if (key == System.Windows.Input.Key.Enter) { ToggleZoom(); return true; }
        if (key == System.Windows.Input.Key.K) { ShowPalette(); return true; }
        if (key == System.Windows.Input.Key.F && shift) { fullscreen = !fullscreen; WindowStyle = fullscreen ? WindowStyle.None : WindowStyle.SingleBorderWindow; WindowState = fullscreen ? WindowState.Maximized : WindowState.Normal; return true; }
        if (key is System.Windows.Input.Key.Left or System.Windows.Input.Key.Right or System.Windows.Input.Key.Up or System.Windows.Input.Key.Down)
        {
            // Left and right step by one, up and down by a row. With 3 columns and slot 4 active,
            // Up targets 1 and Down targets 7. With Shift the active slot is swapped into the
            // target. An out-of-range target changes nothing, but the grid is still rebuilt and
            // saved.
            var delta = key == System.Windows.Input.Key.Left ? -1 : key == System.Windows.Input.Key.Right ? 1 : key == System.Windows.Input.Key.Up ? -board.Layout.Columns : board.Layout.Columns;
            var target = board.ActiveSlot + delta;
            if (shift) { if (target >= 0 && target < board.Slots.Count && board.MoveOrSwap(board.ActiveSlot, target)) board.Select(target); }
            else if (target >= 0 && target < board.Slots.Count) SelectSlot(target);
            BuildVisual(); QueueSave(); return true;
        }
        return false;
    }

    /// <summary>
    /// Out-of-range or hidden slots are ignored. Otherwise the slot is selected, rebuilt and
    /// focused.
    /// </summary>
    private void SelectSlot(int index)
    {
        if (index < 0 || index >= board.Slots.Count || board.Slots[index].Hidden) return;
        board.Select(index); BuildVisual(); FocusActive();
    }
    /// <summary>
    /// Steps through visible slots in their display order, wrapping around; an active slot that is
    /// not visible counts as position 0. With visible [0,2,5], slot 5 active and +1: (2+1+3)%3 = 0,
    /// so slot 0. Adding Length keeps a -1 step non-negative.
    /// </summary>
    private void Cycle(int direction)
    {
        var visible = VisibleIndices();
        if (visible.Length == 0) return;
        var current = Array.IndexOf(visible, board.ActiveSlot);
        SelectSlot(visible[(Math.Max(current, 0) + direction + visible.Length) % visible.Length]);
    }
    /// <summary>
    /// For a grid, the non-hidden slot indices. For a tree, leaf slots in depth-first order, with
    /// duplicates and out-of-range indices removed.
    /// </summary>
    private int[] VisibleIndices()
    {
        if (board.Layout.Tree.Orientation == "grid") return board.Slots.Where(s => !s.Hidden).Select(s => s.Index).ToArray();
        var result = new List<int>();
        void Visit(MonitorLayoutTree node)
        {
            if (node.Slot is { } slot && node.Children.Count == 0) result.Add(slot);
            foreach (var child in node.Children) Visit(child);
        }
        Visit(board.Layout.Tree);
        return result.Distinct().Where(i => i >= 0 && i < board.Slots.Count).ToArray();
    }
    private void FocusActive()
    {
        // Moves keyboard focus into the active slot's terminal when that slot holds a panel.
        if (board.Slots[board.ActiveSlot].Session is { } id && panels.TryGetValue(id, out var panel)) panel.FocusTerminal();
    }

    private void ShowPalette()
    {
        lastUserInput = DateTime.UtcNow;
        // Opened through the dispatcher, and skipped if the window started closing in the
        // meantime. A chosen session replaces the active slot and the replaced panel is retired.
        Dispatcher.BeginInvoke(() =>
        {
            if (closing) return;
            var palette = new MonitorPaletteWindow(catalog.Values) { Owner = this };
            palette.SessionChosen += id =>
            {
                if (!board.Replace(board.ActiveSlot, id)) return;
                // The catalog indexer expects the palette to offer only catalog ids.
                CreatePanel(catalog[id]); BuildVisual(); QueueSave(); _ = RetireUnassignedAsync();
            };
            palette.Show();
        });
    }

    private void UpdateAttention()
    {
        // Feeds the current state of every catalog session to the queue, then shows the queue
        // length on the button.
        attention.Observe(catalog.Select(pair => (pair.Key, FleetText.State(pair.Value))));
        attentionButton.Content = $"Внимание ({attention.Items.Count})";
    }

    /// <summary>
    /// Takes the first session needing attention. If it is already on the board, its slot is
    /// selected; if not, it replaces the active slot. The status line names the session in either
    /// case.
    /// </summary>
    private void ShowAttention()
    {
        UpdateAttention();
        if (attention.Items.FirstOrDefault() is not { } next) { status.Text = "Очередь внимания пуста."; return; }
        var index = board.Slots.ToList().FindIndex(s => s.Session == next);
        if (index < 0 && board.Replace(board.ActiveSlot, next))
        {
            CreatePanel(catalog[next]); BuildVisual(); QueueSave();
        }
        else if (index >= 0) SelectSlot(index);
        status.Text = "Требует внимания: " + next.Cli + "/" + next.SessionId;
    }

    private void ConfigureRotation()
    {
        // Uses 20 s when no interval is selected. The board and the timer get the same interval,
        // and the timer runs only while rotation is enabled.
        var seconds = rotationInterval.SelectedItem is int value ? value : 20;
        board.ConfigureRotation(rotationToggle.IsChecked == true, TimeSpan.FromSeconds(seconds));
        rotationTimer.Interval = TimeSpan.FromSeconds(seconds);
        if (board.RotationEnabled) rotationTimer.Start();
        else rotationTimer.Stop();
        QueueSave();
    }

    private void Rotate()
    {
        // True when the user acted within the last 2 s; the board decides what to do with that
        // flag.
        var recentInput = DateTime.UtcNow - lastUserInput < TimeSpan.FromSeconds(2);
        if (board.Rotate(recentInput)) { BuildVisual(); QueueSave(); status.Text = "Ротация: в свободный слот выведена следующая сессия."; }
    }

    /// <summary>
    /// Shared path for toolbar actions: record the input time, mutate the board, optionally
    /// rebuild, queue a save. Stopping and restarting the rotation timer resets its countdown, so
    /// no rotation fires right after a user action.
    /// </summary>
    private void UserAction(Action action, bool rebuild = true)
    {
        lastUserInput = DateTime.UtcNow;
        action();
        if (rebuild) BuildVisual();
        QueueSave();
        if (board.RotationEnabled) { rotationTimer.Stop(); rotationTimer.Start(); }
    }

    private void RefreshNamedLayouts()
    {
        // Rebuilds the name list from the board's named layouts.
        namedChoice.ItemsSource = board.Layout.NamedLayouts.Select(n => n.Name).ToArray();
    }

    /// <summary>
    /// Applies a named layout. Panels are created for its catalog sessions before the rebuild, and
    /// panels left without a slot are disposed afterwards.
    /// </summary>
    private void ApplyNamedLayout(string name)
    {
        lastUserInput = DateTime.UtcNow;
        if (!board.ApplyNamed(name)) return;
        foreach (var id in board.Slots.Select(s => s.Session).OfType<MonitorSessionId>())
            if (catalog.TryGetValue(id, out var session)) CreatePanel(session);
        BuildVisual(); QueueSave();
        _ = RetireUnassignedAsync();
    }

    /// <summary>
    /// Saves the current arrangement under the trimmed typed name and writes the file at once
    /// instead of debouncing. Selecting the name afterwards raises SelectionChanged, which applies
    /// the layout just saved.
    /// </summary>
    private void SaveNamedLayout()
    {
        var name = namedChoice.Text.Trim();
        if (name.Length == 0) { status.Text = "Введите имя раскладки."; return; }
        board.SaveNamed(name);
        RefreshNamedLayouts(); namedChoice.SelectedItem = name; SaveLayout();
        status.Text = "Раскладка «" + name + "» сохранена.";
    }

    /// <summary>
    /// Uses the selected item as the old name and the typed text as the new one. The list is
    /// refreshed and saved only when the board accepts the rename.
    /// </summary>
    private void RenameNamedLayout()
    {
        if (namedChoice.SelectedItem is not string name || String.IsNullOrWhiteSpace(namedChoice.Text)) { status.Text = "Выберите раскладку и введите новое имя."; return; }
        if (board.RenameNamed(name, namedChoice.Text.Trim())) { RefreshNamedLayouts(); SaveLayout(); }
    }

    private void DeleteNamedLayout()
    {
        // Deletes the selected named layout, refreshes the list and saves; without a selection, or
        // if the board refuses, nothing happens.
        if (namedChoice.SelectedItem is not string name || !board.DeleteNamed(name)) return;
        RefreshNamedLayouts(); SaveLayout(); status.Text = "Раскладка «" + name + "» удалена.";
    }

    /// <summary>
    /// Disabling cancels a running transcription and stops a running recording; FinishVoiceAsync
    /// then cleans up in its finally block. The controls are hidden and the hint loses its F9 part.
    /// </summary>
    public void SetVoiceEnabled(bool enabled)
    {
        voiceEnabled = enabled;
        if (!enabled)
        {
            voiceCancel?.Cancel();
            voiceRecorder?.Stop();
        }
        ApplyVoiceVisibility();
        status.Text = MonitorStatusHint();
    }

    private void ApplyVoiceVisibility()
    {
        var visibility = voiceEnabled ? Visibility.Visible : Visibility.Collapsed;
        voiceMode.Visibility = visibility;
        if (voiceButton is not null) voiceButton.Visibility = visibility;
    }

    private string MonitorStatusHint() => voiceEnabled
        ? "Ctrl+1…9 слот · Ctrl+стрелки навигация · Ctrl+Shift+стрелки обмен · Ctrl+Enter разворот · F9 голос"
        : "Ctrl+1…9 слот · Ctrl+стрелки навигация · Ctrl+Shift+стрелки обмен · Ctrl+Enter разворот";

    /// <summary>
    /// F9 toggles recording. The first press starts the recorder and awaits FinishVoiceAsync; a
    /// second press stops the recorder, which lets that task continue. A new recording is refused
    /// while a previous job is still running or the window is closing. Being async void, it catches
    /// its own exceptions.
    /// </summary>
    private async void VoiceClick(object sender, RoutedEventArgs e)
    {
        if (!voiceEnabled) return;
        if (voiceRecorder is not null) { voiceRecorder.Stop(); return; }
        if (!voiceWork.IsCompleted || closing) return;
        try
        {
            // Linked to the profile token, so ending the profile also cancels the voice job.
            voiceCancel = CancellationTokenSource.CreateLinkedTokenSource(profileToken);
            var recorder = new MicrophoneRecorder(microphoneDevice);
            voiceRecorder = recorder;
            recorder.Start();
            status.Text = voiceMode.SelectedIndex == 0
                ? "Запись команды монитора… F9 — завершить"
                : "Диктовка в активную сессию… F9 — завершить";
            voiceWork = FinishVoiceAsync(recorder, voiceCancel.Token);
            await voiceWork;
        }
        catch (Exception ex) { status.Text = SafeError(ex); voiceRecorder?.Dispose(); voiceRecorder = null; }
    }

    /// <summary>
    /// Waits up to 65 s for the recorded audio, then transcribes it. Mode 0 parses a monitor
    /// command; otherwise the text is dictated. The finally block releases the recorder and the
    /// token source, and clears voiceRecorder only if it still points at this recorder.
    /// </summary>
    private async Task FinishVoiceAsync(MicrophoneRecorder recorder, CancellationToken ct)
    {
        byte[]? audio = null;
        try
        {
            audio = await recorder.Completion.WaitAsync(TimeSpan.FromSeconds(65), ct);
            var transcript = await api.TranscribeAsync(audio, voicePreset, ct);
            if (transcript.NoSpeech || String.IsNullOrWhiteSpace(transcript.Text))
            {
                status.Text = "Речь не обнаружена.";
                return;
            }
            if (voiceMode.SelectedIndex == 0) ExecuteVoice(MonitorVoiceCommandParser.Parse(transcript.Text));
            else await DeliverDictationAsync(transcript.Text);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ApiException or OperationCanceledException or TimeoutException)
        {
            status.Text = "Голосовой ввод: " + SafeError(ex);
        }
        finally
        {
            // Zeroes the recorded audio bytes once they are no longer needed.
            if (audio is not null) Array.Clear(audio);
            recorder.Dispose();
            if (ReferenceEquals(voiceRecorder, recorder)) voiceRecorder = null;
            voiceCancel?.Dispose();
            voiceCancel = null;
        }
    }

    /// <summary>
    /// Remembers the active slot and its panel. With voiceImmediate the text is sent at once.
    /// Otherwise a modal draft editor opens, and the edited text is sent only if the same slot is
    /// still active and still holds the same panel.
    /// </summary>
    private async Task DeliverDictationAsync(string transcript)
    {
        var slot = board.ActiveSlot;
        if (board.Slots[slot].Session is not { } id || !panels.TryGetValue(id, out var panel))
        { status.Text = "Активный слот пуст."; return; }
        if (voiceImmediate) { await panel.SendTextAsync(transcript); return; }
        var editor = new MonitorVoiceDraftWindow(transcript) { Owner = this };
        if (editor.ShowDialog() == true && board.ActiveSlot == slot &&
            panels.TryGetValue(id, out var current) && ReferenceEquals(panel, current))
            await panel.SendTextAsync(editor.Text);
        else status.Text = "Диктовка не отправлена: слот изменился или ввод отменён.";
    }

    private void ExecuteVoice(MonitorVoiceCommand? command)
    {
        if (command is null) { status.Text = "Команда монитора не распознана. В терминал ничего не отправлено."; return; }
        // Spoken slot numbers are 1-based and converted to 0-based. Pin and Unpin without a number
        // act on the active slot. Grid is spoken as rows then columns, but preset names are
        // columns x rows, e.g. 2 and 3 become "3x2".
        var ok = command.Kind switch
        {
            MonitorVoiceCommandKind.Select when command.First is { } number => TrySelectVoice(number),
            MonitorVoiceCommandKind.Zoom => board.Zoom(),
            MonitorVoiceCommandKind.Restore => board.RestoreZoom(),
            MonitorVoiceCommandKind.Swap when command.First is { } first && command.Second is { } second => board.MoveOrSwap(first - 1, second - 1),
            MonitorVoiceCommandKind.Grid when command.First is { } rows && command.Second is { } columns => board.SetGrid(columns + "x" + rows),
            MonitorVoiceCommandKind.Pin => board.SetPinned((command.First ?? board.ActiveSlot + 1) - 1, true),
            MonitorVoiceCommandKind.Unpin => board.SetPinned((command.First ?? board.ActiveSlot + 1) - 1, false),
            _ => false
        };
        // The grid is rebuilt and saved even when the command failed.
        BuildVisual(); QueueSave();
        status.Text = ok ? "Голосовая команда выполнена." : "Голосовую команду нельзя применить к этому слоту.";
    }

    /// <summary>
    /// Converts the spoken 1-based number to a 0-based slot index; out-of-range or hidden slots
    /// return false.
    /// </summary>
    private bool TrySelectVoice(int number)
    {
        if (number < 1 || number > board.Slots.Count || board.Slots[number - 1].Hidden) return false;
        board.Select(number - 1);
        return true;
    }

    /// <summary>
    /// Closes a panel without touching its server session. Pinned slots refuse, and during closing
    /// nothing happens. The slot is emptied, the panel removed and the layout written at once.
    /// </summary>
    private async Task RemovePanelAsync(MonitorTerminalPanel panel)
    {
        if (closing) return;
        var index = board.Slots.ToList().FindIndex(s => s.Session == panel.MonitorId);
        if (index < 0 || board.Slots[index].Pinned) return;
        board.Slots[index].Session = null;
        panels.Remove(panel.MonitorId); startedPanels.Remove(panel.MonitorId);
        await panel.RemoveAsync();
        BuildVisual(); SaveLayout();
        status.Text = "Панель убрана. Серверная сессия продолжает работать.";
    }
    /// <summary>
    /// Must run for any panel to start. It resolves the theme, falls back to "dark" when a custom
    /// theme cannot be loaded, and creates the WebView2 environment with a data folder under
    /// SecretStore.DataDirectory. Then it starts the visible panels.
    /// </summary>
    public async Task StartAsync(ViewSettings view, int fontSize)
    {
        currentTheme = themeResolver.Resolve(view);
        currentCustomTheme = LoadCustomTheme(currentTheme);
        if (ViewSettings.IsCustomTheme(currentTheme) && currentCustomTheme is null) currentTheme = "dark";
        currentDecorations = view.NewYearDecorations;
        newYearAnimationEnabled = view.NewYearAnimation;
        currentAnimation = ShouldAnimate();
        currentFontSize = fontSize;
        environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(SecretStore.DataDirectory, "WebView2"));
        await StartVisiblePanelsAsync();
    }
    /// <summary>
    /// Places the window using the saved placement matched against the current displays. When there
    /// is no layout or no match, the centred startup location stays.
    /// </summary>
    public void Restore(MonitorLayout? layout)
    {
        if (layout is null) return;
        var restored = MonitorPlacement.Restore(layout, MonitorDisplay.GetAll());
        if (restored is null) return;
        WindowStartupLocation = WindowStartupLocation.Manual;
        MonitorDisplay.Apply(this, restored);
    }
    /// <summary>
    /// Pushes a new theme, font size and decoration flags to every panel, started or not.
    /// </summary>
    public void ApplyAppearance(ViewSettings view, int fontSize)
    {
        var theme = themeResolver.Resolve(view);
        // The requested theme is passed before any fallback, so the cache key records the
        // requested custom id.
        currentCustomTheme = LoadCustomTheme(theme);
        if (ViewSettings.IsCustomTheme(theme) && currentCustomTheme is null) theme = "dark";
        currentTheme = theme;
        currentDecorations = view.NewYearDecorations;
        newYearAnimationEnabled = view.NewYearAnimation;
        currentAnimation = ShouldAnimate();
        currentFontSize = fontSize;
        foreach (var panel in panels.Values) panel.ApplyAppearance(theme, fontSize, currentCustomTheme, currentDecorations, currentAnimation);
    }
    /// <summary>
    /// Animation is requested only when the user setting is on, the window is active and not
    /// minimized; the system preferences then have the final say.
    /// </summary>
    private bool ShouldAnimate() => animationPreferences.ShouldAnimate(newYearAnimationEnabled && IsActive && WindowState != WindowState.Minimized);

    /// <summary>
    /// Panels are updated only when the effective value actually changes.
    /// </summary>
    private void AnimationPreferencesChanged()
    {
        if (closing) return;
        var animation = ShouldAnimate();
        if (animation == currentAnimation) return;
        currentAnimation = animation;
        foreach (var panel in panels.Values)
            panel.ApplyAppearance(currentTheme, currentFontSize, currentCustomTheme, currentDecorations, currentAnimation);
    }

    /// <summary>
    /// Strips the "custom:" prefix to get the theme id, so "custom:abc" becomes "abc". The same id
    /// as last time returns the cached package without reloading, and a non-custom theme returns
    /// null.
    /// </summary>
    private TelmedexThemePackage? LoadCustomTheme(string theme)
    {
        var id = ViewSettings.IsCustomTheme(theme) ? theme["custom:".Length..] : null;
        if (String.Equals(id, currentCustomThemeId, StringComparison.Ordinal)) return currentCustomTheme;
        currentCustomThemeId = id;
        return id is null ? null : themeStore.TryLoad(id);
    }
    /// <summary>
    /// Adds or refreshes catalog entries and the attention count; no panels are created here.
    /// </summary>
    public void UpdateSessions(IEnumerable<SessionInfo> sessions)
    {
        foreach (var session in sessions) catalog[new MonitorSessionId(session.Cli, session.SessionId)] = session;
        UpdateAttention();
    }

    /// <summary>
    /// Restarts the debounce. Nothing is queued before the window is loaded, while closing, or
    /// while minimized.
    /// </summary>
    private void QueueSave() { if (IsLoaded && !closing && WindowState != WindowState.Minimized) { saveTimer.Stop(); saveTimer.Start(); } }
    /// <summary>
    /// Saves the board snapshot together with the window placement and monitor DPI. Known IO and
    /// serialization failures only show a status message. After teardown has finished it writes
    /// nothing.
    /// </summary>
    private void SaveLayout()
    {
        if (closing && shutdownComplete) return;
        try
        {
            var layout = board.Snapshot();
            var placement = MonitorDisplay.Capture(this, profileId, layout.Sessions);
            layout.Left = placement.Left; layout.Top = placement.Top; layout.Width = placement.Width; layout.Height = placement.Height;
            layout.MonitorId = placement.MonitorId; layout.DpiX = placement.DpiX; layout.DpiY = placement.DpiY; layout.Maximized = placement.Maximized;
            MonitorLayoutStore.Save(layout, layoutPath);
        }
        catch (Exception ex) when (ex is IOException or JsonException or ArgumentException or UnauthorizedAccessException) { status.Text = "Раскладка применена, но не сохранена."; }
    }
    /// <summary>
    /// Cancels any pending debounced save, then writes the layout once. closing is already set, but
    /// shutdownComplete is still false, so SaveLayout still runs. All panels are then disposed from
    /// a snapshot.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        saveTimer.Stop();
        SaveLayout();
        foreach (var panel in panels.Values.ToArray())
            await panel.DisposeAsync();
        // Lets the Close posted after teardown through OnClosing instead of cancelling it again.
        shutdownComplete = true;
    }
    /// <summary>
    /// The first close is cancelled while teardown runs, and Close is then posted again. Close
    /// requests that arrive during teardown are cancelled and ignored. After teardown,
    /// shutdownComplete lets the posted Close through.
    /// </summary>
    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (shutdownComplete) return;
        e.Cancel = true;
        if (closing) return;
        closing = true;
        await DisposeCoreAsync();
        Dispatcher.BeginInvoke(Close);
    }
    /// <summary>
    /// External shutdown: runs the teardown unless OnClosing already started it, closes a visible
    /// window, then waits for the Closed event.
    /// </summary>
    public async Task ShutdownAsync()
    {
        if (!shutdownComplete && !closing)
        {
            closing = true;
            await DisposeCoreAsync();
            if (IsVisible) Close();
        }
        await closed.Task;
    }

    /// <summary>
    /// Shows the message only for these exception types; any other failure gets a generic retry
    /// text.
    /// </summary>
    private static string SafeError(Exception ex) => ex is ApiException or ArgumentException or IOException or InvalidOperationException
        ? ex.Message
        : "Операция не выполнена. Проверьте соединение и повторите.";
}
