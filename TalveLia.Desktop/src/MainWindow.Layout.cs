/*
 * Builds the whole window in code: custom window chrome, then the header, sidebar, terminal
 * surface, composer bar, right dock, body columns, status bar and root grid, and finally the popup
 * menus and the View panel's labels. The small static helpers (Btn, Choice, Ref, Place, Across,
 * Docked, InColumn, Strip, Splitter, MenuPopup) keep every control on the same styles and attach
 * brushes by resource reference, so a theme swap repaints everything. Order matters throughout.
 * Place appends grid rows in call order, so row numbers such as the onboarding host's row 3 depend
 * on the calls that come before. TagViewPanel pairs its entry array with ViewPanel's children by
 * position.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace TalveLia.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Places the controls that InitializeComponent creates and wires, since this window has no
    /// XAML. Runs once, right after InitializeComponent. The shape follows what the code reads:
    /// ApplyModules and FitServerLoad expect FleetButton's parent to be a StackPanel inside a
    /// DockPanel whose other StackPanel holds TerminalTitle; ApplyFleetLayout sizes BodyGrid around
    /// a star column for the terminal; the onboarding host shares BodyGrid's cell. WebView2 has to
    /// be in the tree or EnsureCoreWebView2Async never completes, and as a native window it hides
    /// any WPF drawn over it, so banners take rows of their own and menus are popups.
    /// </summary>
    private void BuildVisualTree()
    {
        // The window draws its own caption and buttons; OnStateChanged pads RootBorder when maximised.
        WindowStyle = WindowStyle.None;
        // CaptionHeight 40 matches the header's Height of 40, so the header strip is the caption
        // (drag) area. With no glass frame and no Aero caption buttons, minimize, maximize and
        // close are the three buttons built below.
        WindowChrome.SetWindowChrome(this, new WindowChrome { CaptionHeight = 40, GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false });
        // The window opens at 1280×800 and can't be shrunk below 760×480. AllowDrop makes the
        // window accept drag-and-drop.
        Width = 1280; Height = 800; MinWidth = 760; MinHeight = 480; AllowDrop = true;
        // Ref uses SetResourceReference rather than a one-time lookup, so the background and text
        // colours follow later changes to the "BgBrush" and "TextBrush" resources.
        Ref(this, BackgroundProperty, "BgBrush"); Ref(this, ForegroundProperty, "TextBrush");

        // Header: Code/Go, crumbs, the module toolbar, search, server and view menus, window buttons.
        Choice(PresetFocus, "preset", "focus", "Фокус"); Choice(PresetWork, "preset", "work", "Работа"); Choice(PresetOperator, "preset", "operator", "Оператор");
        // All three preset radios go through Choice with GroupName "preset", so checking one
        // unchecks the other two. Their tags are "focus", "work" and "operator".
        PresetBar.Child = Across(PresetFocus, PresetWork, PresetOperator); PresetBar.ToolTip = "Раскладка рабочего места";
        LoadPanel.Orientation = Orientation.Horizontal;
        // Btn with no style argument applies "IconButton". QuotaSummaryButton shows the
        // QuotaSummaryText element as its content, not a string.
        Btn(QuotaSummaryButton, QuotaSummaryText, "Лимиты агентов"); Btn(FleetButton, "Флот"); Btn(SessionPanelButton, "Сессия", "Панель сессии");
        // The bell's content is one horizontal row: the glyph, then BellCountText with a 4-pixel
        // gap.
        BellCountText.Margin = new Thickness(4, 0, 0, 0); Btn(BellButton, Across(Glyph("\uE7ED"), BellCountText), "Уведомления");
        var toolbar = Across(PresetBar, LoadPanel, QuotaSummaryButton, FleetButton, BellButton, SessionPanelButton);
        // The badge draws its content with the template found under "SessionBadge", and picks up
        // any replacement of that resource.
        CrumbBadge.SetResourceReference(ContentPresenter.ContentTemplateProperty, "SessionBadge");
        Btn(SessionCrumbButton, CrumbBadge, "Панель сессии");
        TerminalTitle.VerticalAlignment = VerticalAlignment.Center; TerminalTitle.Margin = new Thickness(4, 0, 8, 0);
        // Btn returns its button, so Visibility can be set in the same statement. GitButton starts
        // collapsed.
        Btn(GitButton, "Git…").Visibility = Visibility.Collapsed; Btn(PaneLayoutButton, "2 панели");
        CodeBreadcrumb.Orientation = Orientation.Horizontal;
        foreach (var crumb in new UIElement[] { SessionCrumbButton, TerminalTitle, GitButton, PaneLayoutButton }) CodeBreadcrumb.Children.Add(crumb);
        // Code starts as the highlighted mode (semibold, accent background) and Go starts plain.
        // This matches GoSurface starting collapsed further down.
        Btn(CodeButton, "Code", "Терминалы").FontWeight = FontWeights.SemiBold; Ref(CodeButton, BackgroundProperty, "AccentSoftBrush");
        Btn(GoButton, "Go", "Чаты");
        ServerDot.Width = ServerDot.Height = 8; ServerDot.Margin = new Thickness(0, 0, 6, 0); Btn(ServerButton, Across(ServerDot, ServerName));
        Btn(SearchButton, Glyph("\uE721")); Btn(SettingsButton, Glyph("\uE713"), "Вид и настройки");
        // FindResource looks "IconMax" up once and throws if the key is missing; it doesn't track
        // later changes the way Ref does.
        Btn(MinimizeButton, Glyph("\uE921"), "Свернуть"); Btn(MaximizeButton, FindResource("IconMax"), "Развернуть"); Btn(CloseButton, Glyph("\uE8BB"), "Закрыть");
        // Children docked Right stack inward from the right edge in the order added: window
        // buttons outermost, then search/server/settings. The last, undocked child fills what is
        // left. Inside it, the toolbar docks right and the breadcrumb fills the rest.
        var header = new DockPanel
        {
            Height = 40, Margin = new Thickness(8, 0, 4, 0),
            Children =
            {
                Docked(Across(CodeButton, GoButton), Dock.Left), Docked(Across(MinimizeButton, MaximizeButton, CloseButton), Dock.Right),
                Docked(Across(SearchButton, ServerButton, SettingsButton), Dock.Right),
                new DockPanel { Children = { Docked(toolbar, Dock.Right), CodeBreadcrumb } },
            },
        };
        // Controls take clicks inside the caption strip; the empty header still drags the window.
        WindowChrome.SetIsHitTestVisibleInChrome(header, true);
        // The garland canvas takes no mouse input.
        GarlandCanvas.IsHitTestVisible = false;
        // Passing null content and tooltip leaves whatever the button already has; only the
        // "AccentButton" style is applied.
        Btn(UpdateBannerPrimary, null, null, "AccentButton"); UpdateBannerLater.Margin = new Thickness(6, 0, 0, 0);
        UpdateBannerText.TextWrapping = TextWrapping.Wrap; UpdateBannerText.VerticalAlignment = VerticalAlignment.Center;
        // "Later" is docked first, so it sits at the far right with the primary button just left
        // of it. The wrapping text fills the remaining width.
        UpdateBanner.Child = new DockPanel { Children = { Docked(UpdateBannerLater, Dock.Right), Docked(UpdateBannerPrimary, Dock.Right), UpdateBannerText } };
        // Strip also collapses the banner, so it stays hidden until other code shows it.
        Strip(UpdateBanner);

        // Sidebar: workspace title and new session, attention, search, grouping, session list.
        WorkspaceGroupTitle.FontWeight = FontWeights.SemiBold; WorkspaceGroupTitle.VerticalAlignment = VerticalAlignment.Center;
        Btn(NewProjectButton, Glyph("\uE710"), "Новый проект");
        // PinnedFoldersButton starts collapsed through the button that Btn returns.
        Btn(PinnedFoldersButton, Glyph("\uE718"), "Закреплённые рабочие папки").Visibility = Visibility.Collapsed;
        // The density toggle doesn't go through Btn, so it keeps its own style and only gets a
        // glyph and a tooltip.
        SidebarDensityToggle.Content = Glyph("\uE8FD"); SidebarDensityToggle.ToolTip = "Компактный список";
        NewSessionAgentBadge.Padding = new Thickness(5, 1, 5, 1); NewSessionAgentBadge.Child = NewSessionAgentText;
        NewSessionAgentButton.Content = NewSessionAgentBadge;
        NewSessionTarget.FontSize = 11; NewSessionTarget.TextTrimming = TextTrimming.CharacterEllipsis;
        // The main new-session button shows a fixed caption above NewSessionTarget, which trims
        // with an ellipsis at 11 pt. Its content is left-aligned through the button that Btn
        // returns.
        Btn(NewSessionButton, new StackPanel { Children = { new TextBlock { Text = "Новая сессия" }, NewSessionTarget } }, null, "AccentButton").HorizontalContentAlignment = HorizontalAlignment.Left;
        NewSessionSplit.Margin = new Thickness(0, 6, 0, 6);
        // This is a split button: the agent picker is docked right and the main button fills the
        // rest of the width.
        NewSessionSplit.Child = new DockPanel { Children = { Docked(NewSessionAgentButton, Dock.Right), NewSessionButton } };
        // Each tuple pairs a pill with its count text and a soft-brush key. The loop gives each
        // pill its text as its child, the same padding and margin, and a background by resource
        // reference.
        foreach (var (pill, text, brush) in new[] { (AttentionWaitingPill, AttentionWaitingText, "WaitSoftBrush"), (AttentionErrorPill, AttentionErrorText, "DangerSoftBrush"), (AttentionDonePill, AttentionDoneText, "OkSoftBrush") })
        { pill.Child = text; pill.Padding = new Thickness(6, 0, 6, 0); pill.Margin = new Thickness(4, 0, 0, 0); Ref(pill, Border.BackgroundProperty, brush); }
        // The pills sit at the right of the attention header and the heading text takes the
        // remaining width.
        AttentionPanel.Header = new DockPanel { Children = { Docked(Across(AttentionWaitingPill, AttentionErrorPill, AttentionDonePill), Dock.Right), new TextBlock { Text = "Внимание" } } };
        AttentionNext.Content = "Следующая ожидающая";
        AttentionPanel.Content = new StackPanel { Children = { AttentionNext, AttentionItems } };
        Ref(AttentionPanel, ForegroundProperty, "TextBrush");
        // ProjectsArea gets three children in this order: the title row with its three buttons,
        // the new-session split button, then the attention panel.
        ProjectsArea.Children.Add(new DockPanel { Children = { Docked(Across(NewProjectButton, PinnedFoldersButton, SidebarDensityToggle), Dock.Right), WorkspaceGroupTitle } });
        ProjectsArea.Children.Add(NewSessionSplit); ProjectsArea.Children.Add(AttentionPanel);
        ShowArchived.Content = "Архив"; ShowArchived.ToolTip = "Скрытые и архивные сессии";
        // The hint is drawn over SearchBox in one grid cell (see the Grid added to SearchArea).
        // With hit-testing off, clicks go through it to the box.
        SearchHint.Text = "Поиск сессий"; SearchHint.IsHitTestVisible = false; SearchHint.Margin = new Thickness(5, 0, 0, 0); SearchHint.VerticalAlignment = VerticalAlignment.Center;
        Ref(SearchHint, TextElement.ForegroundProperty, "Text3Brush");
        // SearchKey gets an empty 10-pt TextBlock child and starts collapsed. It ignores clicks
        // and sits right-aligned over the search box.
        SearchKey.Child = new TextBlock { FontSize = 10 }; Ref(SearchKey, TextElement.ForegroundProperty, "Text3Brush"); SearchKey.IsHitTestVisible = false; SearchKey.Visibility = Visibility.Collapsed;
        SearchKey.HorizontalAlignment = HorizontalAlignment.Right; SearchKey.VerticalAlignment = VerticalAlignment.Center; SearchKey.Margin = new Thickness(0, 0, 4, 0);
        // SearchBox, SearchHint and SearchKey share the single cell of a new Grid, with later
        // children drawn on top. ShowArchived is docked to the right of that grid.
        SearchArea.Children.Add(Docked(ShowArchived, Dock.Right)); SearchArea.Children.Add(new Grid { Children = { SearchBox, SearchHint, SearchKey } });
        Btn(RailSearchButton, Glyph("\uE721")).HorizontalAlignment = HorizontalAlignment.Center;
        // The tags use the same "sidebarView:value" form as the View panel's grouping radios that
        // TagViewPanel tags, so both sets carry identical values.
        Choice(SidebarViewProjects, "sidebarView", "sidebarView:projects", "Проекты"); Choice(SidebarViewStatus, "sidebarView", "sidebarView:status", "Статус"); Choice(SidebarViewTime, "sidebarView", "sidebarView:time", "Время");
        SidebarModeBar.Children.Add(Across(SidebarViewProjects, SidebarViewStatus, SidebarViewTime));
        // Dropping a dragged session on a project row moves it there.
        var itemStyle = new Style(typeof(ListBoxItem));
        // Each ListBoxItem container becomes a drop target. The three EventSetters attach the
        // drag-over, drag-leave and drop handlers to every generated row.
        itemStyle.Setters.Add(new Setter(AllowDropProperty, true));
        itemStyle.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        itemStyle.Setters.Add(new EventSetter(DragOverEvent, new DragEventHandler(SidebarItemDragOver)));
        itemStyle.Setters.Add(new EventSetter(DragLeaveEvent, new DragEventHandler(ProjectDragLeave)));
        itemStyle.Setters.Add(new EventSetter(DropEvent, new DragEventHandler(SidebarItemDrop)));
        // ItemContainerStyle is applied to every row container that SessionList generates.
        SessionList.ItemContainerStyle = itemStyle; SessionList.Background = Brushes.Transparent; SessionList.BorderThickness = new Thickness(0);
        // With horizontal scrolling disabled and content stretched, rows are held to the list's
        // width instead of widening it.
        Ref(SessionList, ForegroundProperty, "TextBrush"); ScrollViewer.SetHorizontalScrollBarVisibility(SessionList, ScrollBarVisibility.Disabled);
        // EmptyList ignores hit-testing because it overlays the list.
        EmptyList.Margin = new Thickness(8); EmptyList.TextWrapping = TextWrapping.Wrap; EmptyList.IsHitTestVisible = false; Ref(EmptyList, TextElement.ForegroundProperty, "Text3Brush");
        FirOrnamentCanvas.Width = 64; FirOrnamentCanvas.Height = 22; FirOrnamentCanvas.HorizontalAlignment = HorizontalAlignment.Right; FirOrnamentCanvas.IsHitTestVisible = false;
        // Each part gets its own row in this order. Only SessionList's row is star-sized, so the
        // list takes whatever height the auto rows leave.
        foreach (var part in new UIElement[] { FirOrnamentCanvas, ProjectsArea, SearchArea, RailSearchButton, SidebarModeBar, SessionList }) Place(SidebarContent, part, part == SessionList);
        // The last row is SessionList's star row, because it was the last one added. EmptyList
        // therefore lies over the list instead of adding a row.
        Place(SidebarContent, EmptyList, false, SidebarContent.RowDefinitions.Count - 1);
        SidePanel.Child = SidebarContent; Ref(SidePanel, Border.BackgroundProperty, "PanelBrush");

        // Terminal surface: both panes and their splitter, then the strips below the terminal.
        PrimaryTerminalPane.Child = Terminal;
        // The chained assignments give the dot and the state text the same right margin.
        SecondaryStateDot.Width = SecondaryStateDot.Height = 8; SecondaryStateDot.Margin = SecondaryPaneState.Margin = new Thickness(0, 0, 6, 0);
        SecondaryPaneTitle.FontWeight = FontWeights.SemiBold; SecondaryPaneTitle.VerticalAlignment = SecondaryPaneState.VerticalAlignment = VerticalAlignment.Center;
        Btn(SecondaryPromoteButton, Glyph("\uE8AB"), "Поменять панели местами"); Btn(SecondaryCloseButton, Glyph("\uE8BB"), "Скрыть вторую панель");
        // Close is the rightmost button, then promote, then the state text. The dot docks left and
        // the title fills the middle.
        var paneHeader = new DockPanel { Margin = new Thickness(8, 2, 2, 2), Children = { Docked(SecondaryCloseButton, Dock.Right), Docked(SecondaryPromoteButton, Dock.Right), Docked(SecondaryPaneState, Dock.Right), Docked(SecondaryStateDot, Dock.Left), SecondaryPaneTitle } };
        // The pane's header sits on top and SecondaryTerminal fills the rest of the pane.
        SecondaryTerminalPane.Child = new DockPanel { Children = { Docked(paneHeader, Dock.Top), SecondaryTerminal } };
        // Only the primary pane shows at first: the secondary pane and its splitter are collapsed.
        SecondaryTerminalPane.Visibility = TerminalPaneSplitter.Visibility = Visibility.Collapsed;
        // The splitter, secondary and session-panel columns all start at zero width, so the
        // primary pane's column gets the full width.
        TerminalPaneSplitterColumn.Width = SecondaryTerminalColumn.Width = SessionPanelColumn.Width = new GridLength(0);
        Splitter(TerminalPaneSplitter);
        // The primary pane stays in column 0 (the default). The splitter goes in column 1 and the
        // secondary pane in column 2.
        TerminalSurfaceGrid.Children.Add(PrimaryTerminalPane); TerminalSurfaceGrid.Children.Add(InColumn(TerminalPaneSplitter, 1)); TerminalSurfaceGrid.Children.Add(InColumn(SecondaryTerminalPane, 2));
        // The upload progress bar is a 3-pixel strip at the top of the code surface and starts
        // hidden.
        UploadProgress.Height = 3; UploadProgress.Visibility = Visibility.Collapsed;
        // Capped at 120 pixels with an automatic scrollbar, a long transcription scrolls instead
        // of growing the strip.
        VoicePreview.TextWrapping = TextWrapping.Wrap; VoicePreview.AcceptsReturn = true; VoicePreview.MaxHeight = 120; VoicePreview.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Btn(DiscardVoiceButton, "Удалить", null, "MenuRow"); Btn(CopyVoiceButton, "Скопировать", null, "MenuRow");
        Btn(InsertVoiceButton, "Вставить", "Вставить в терминал без Enter", "MenuRow"); Btn(SendVoiceButton, "Отправить", "Вставить в терминал и нажать Enter", "AccentButton");
        // The four voice actions are right-aligned in one row, with Send last.
        var voiceButtons = Across(DiscardVoiceButton, CopyVoiceButton, InsertVoiceButton, SendVoiceButton); voiceButtons.HorizontalAlignment = HorizontalAlignment.Right;
        VoicePreviewPanel.Child = new StackPanel { Children = { VoiceTarget, VoicePreview, voiceButtons } };
        SavedSession.TextWrapping = TextWrapping.Wrap; SavedPath.IsReadOnly = true; SavedPath.VerticalContentAlignment = VerticalAlignment.Center;
        Btn(CopyPathButton, "Скопировать путь", null, "MenuRow"); Btn(HidePathButton, Glyph("\uE8BB"), "Скрыть");
        // Both Btn calls return their buttons, so a single chained assignment collapses the
        // recover and forget buttons.
        Btn(RecoverButton, "Восстановить загрузку", null, "MenuRow").Visibility = Btn(ForgetRecoveryButton, "Забыть", null, "MenuRow").Visibility = Visibility.Collapsed;
        SavedPathPanel.Child = new StackPanel { Children = { SavedSession, new DockPanel { Children = { Docked(Across(CopyPathButton, RecoverButton, ForgetRecoveryButton, HidePathButton), Dock.Right), SavedPath } } } };
        AttachNoticeText.TextWrapping = TextWrapping.Wrap; AttachNoticeText.VerticalAlignment = VerticalAlignment.Center; Btn(AttachNoticeClose, Glyph("\uE8BB"), "Закрыть");
        AttachNoticeBox.Child = new DockPanel { Children = { Docked(AttachNoticeClose, Dock.Right), AttachNoticeText } };
        // Strip collapses all three strips. The close button on the attach notice also starts
        // hidden.
        Strip(VoicePreviewPanel); Strip(SavedPathPanel); Strip(AttachNoticeBox); AttachNoticeClose.Visibility = Visibility.Collapsed;

        // Composer bar: attach, capture, find, quick commands and the notice left, voice right.
        AttachLabel.Text = " Файл"; CaptureLabel.Text = " Снимок";
        // Each composer button pairs a glyph with a label TextBlock whose text begins with a
        // space, to separate it from the icon.
        Btn(AttachButton, Across(Glyph("\uE723"), AttachLabel), "Прикрепить файлы к сессии"); Btn(CaptureButton, Across(Glyph("\uE722"), CaptureLabel));
        Btn(TerminalFindButton, Glyph("\uE721"), "Найти в терминале");
        ComposerDivider.Width = 1; ComposerDivider.Margin = new Thickness(6, 4, 6, 4); Ref(ComposerDivider, Border.BackgroundProperty, "LineBrush");
        Notice.TextTrimming = TextTrimming.CharacterEllipsis; Notice.Margin = new Thickness(8, 0, 8, 0); Notice.Visibility = Visibility.Collapsed;
        // One chained assignment centres five composer elements vertically.
        Notice.VerticalAlignment = VoiceStatus.VerticalAlignment = RecordingTime.VerticalAlignment = RecordingQuietWarning.VerticalAlignment = QuickCommandsPanel.VerticalAlignment = VerticalAlignment.Center;
        // MicButton is given no content here, only its style and a 16-pt font.
        Btn(MicButton, null).FontSize = 16; VoiceStatus.Margin = new Thickness(8, 0, 8, 0);
        // DrawVoiceWaveform reads the canvas Width and Height, so both are fixed.
        RecordingWaveformCanvas.Width = 160; RecordingWaveformCanvas.Height = 24; RecordingWaveformCanvas.Margin = new Thickness(8, 0, 8, 0);
        // The waveform path lives in the fixed-size canvas and is filled by reference to
        // "AccentBrush".
        RecordingWaveformCanvas.Children.Add(RecordingWaveformPath); Ref(RecordingWaveformPath, System.Windows.Shapes.Shape.FillProperty, "AccentBrush");
        // The quiet-microphone warning starts collapsed and is coloured with "WaitBrush".
        RecordingQuietWarning.Text = "Не слышно голоса — проверьте микрофон"; RecordingQuietWarning.Visibility = Visibility.Collapsed; Ref(RecordingQuietWarning, TextElement.ForegroundProperty, "WaitBrush");
        RecordingSignalPanel.Orientation = RecordingPanel.Orientation = Orientation.Horizontal;
        foreach (var part in new UIElement[] { RecordingTime, RecordingWaveformCanvas, RecordingQuietWarning }) RecordingSignalPanel.Children.Add(part);
        // StopVoiceButton gets only the accent style and no content.
        Btn(CancelVoiceButton, "Отмена", "Отменить запись", "MenuRow"); Btn(StopVoiceButton, null, null, "AccentButton");
        foreach (var part in new UIElement[] { RecordingSignalPanel, CancelVoiceButton, StopVoiceButton }) RecordingPanel.Children.Add(part);
        // On the right are the mic (outermost), the recording panel and the voice status. On the
        // left are the attach/capture/find group and then the quick commands. Notice fills the
        // space between them.
        ComposerBorder.Child = new DockPanel
        {
            Children =
            {
                Docked(MicButton, Dock.Right), Docked(RecordingPanel, Dock.Right), Docked(VoiceStatus, Dock.Right),
                Docked(Across(AttachButton, CaptureButton, TerminalFindButton, ComposerDivider), Dock.Left), Docked(QuickCommandsPanel, Dock.Left), Notice,
            },
        };
        // A 1-pixel top rule separates the composer from the terminal above it.
        Ref(ComposerBorder, Border.BackgroundProperty, "PanelBrush"); Ref(ComposerBorder, Border.BorderBrushProperty, "LineBrush"); ComposerBorder.BorderThickness = new Thickness(0, 1, 0, 0);
        // CodeSurface rows, top to bottom: progress, terminal grid (the star row), voice preview,
        // saved path, attach notice, composer.
        foreach (var part in new UIElement[] { UploadProgress, TerminalSurfaceGrid, VoicePreviewPanel, SavedPathPanel, AttachNoticeBox, ComposerBorder }) Place(CodeSurface, part, part == TerminalSurfaceGrid);
        // GoSurface shares column 2 with CodeSurface and starts hidden, so the code surface is
        // what shows first.
        GoSurface.Visibility = Visibility.Collapsed;

        // Right dock: the fleet page and the session panel share a cell behind two tabs.
        Choice(DockTabFleet, "dock", "fleet", "Флот"); Choice(DockTabSession, "dock", "session", "Сессия");
        // The fleet density toggle gets a text label and tooltip only; it isn't restyled through
        // Btn.
        FleetDensityToggle.Content = "Компактно"; FleetDensityToggle.ToolTip = "Компактные карточки флота";
        Btn(CloseRightDockButton, Glyph("\uE8BB"), "Закрыть правый док");
        SessionDetails.TextWrapping = TextWrapping.Wrap; SessionDetails.Margin = new Thickness(10, 6, 10, 6);
        SessionTranscript.IsReadOnly = true; SessionTranscript.TextWrapping = TextWrapping.Wrap; SessionTranscript.Margin = new Thickness(10, 6, 10, 10);
        Btn(OpenSessionResultsButton, "Результаты сессии…", null, "MenuRow"); Btn(CopySessionIdButton, "Скопировать ID", null, "MenuRow");
        // The two action buttons sit in one row between the details text and the transcript.
        SessionPanel.Content = new StackPanel { Children = { SessionDetails, Across(OpenSessionResultsButton, CopySessionIdButton), SessionTranscript } };
        SessionPanel.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; SessionPanel.Visibility = Visibility.Collapsed;
        var dockBar = new DockPanel { Margin = new Thickness(8, 4, 4, 4), Children = { Docked(CloseRightDockButton, Dock.Right), Docked(FleetDensityToggle, Dock.Right), Across(DockTabFleet, DockTabSession) } };
        // The dock bar is on top. FleetView and SessionPanel share one Grid cell, and SessionPanel
        // starts collapsed, so the fleet page shows first.
        FleetSidebar.Child = new DockPanel { Children = { Docked(dockBar, Dock.Top), new Grid { Children = { FleetView, SessionPanel } } } };
        // Both the fleet sidebar and its splitter start collapsed.
        Ref(FleetSidebar, Border.BackgroundProperty, "PanelBrush"); FleetSidebar.Visibility = FleetSplitter.Visibility = Visibility.Collapsed;

        // Body columns: side, splitter, the terminal's star column (index 2), fleet splitter, fleet.
        BodyGrid.ColumnDefinitions.Insert(2, new ColumnDefinition());
        // The sidebar starts 240 pixels wide with a 5-pixel splitter. The fleet columns start at
        // zero, so the terminal column takes all the width to the right of the sidebar splitter.
        SideColumn.Width = new GridLength(240); SplitterColumn.Width = new GridLength(5); FleetSplitterColumn.Width = FleetColumn.Width = new GridLength(0);
        // Splitter makes each splitter resize the columns on both sides of it.
        Splitter(SidebarSplitter); Splitter(FleetSplitter);
        // CodeSurface and GoSurface both sit in column 2, which is the star column inserted above.
        // Visibility decides which one shows.
        foreach (var (part, column) in new (UIElement, int)[] { (SidePanel, 0), (SidebarSplitter, 1), (CodeSurface, 2), (GoSurface, 2), (FleetSplitter, 3), (FleetSidebar, 4) })
            BodyGrid.Children.Add(InColumn(part, column));
        FirstRunOnboardingHost.Visibility = Visibility.Collapsed;

        // Status bar: connection state and session id left, status text, then load, limits, version.
        StateDot.Width = StateDot.Height = 7; StateDot.Margin = ConnectionState.Margin = new Thickness(0, 0, 6, 0);
        // The hand cursor marks the session id and version texts as clickable.
        SessionIdText.Cursor = ReleaseVersionText.Cursor = Cursors.Hand; ReleaseVersionText.ToolTip = "Проверить обновления";
        StatusLoadPanel.Orientation = Orientation.Horizontal;
        // One chained assignment gives four status-bar items a 10-pixel left gap. Status trims
        // with an ellipsis when space runs out.
        ReleaseVersionText.Margin = StatusQuotaText.Margin = StatusLoadPanel.Margin = Status.Margin = new Thickness(10, 0, 0, 0); Status.TextTrimming = TextTrimming.CharacterEllipsis;
        // Version docks rightmost, then quota, then load. The connection group docks left and
        // Status fills the middle.
        StatusBarPanel.Child = new DockPanel
        {
            Children =
            {
                Docked(ReleaseVersionText, Dock.Right), Docked(StatusQuotaText, Dock.Right), Docked(StatusLoadPanel, Dock.Right),
                Docked(Across(StateDot, ConnectionState, SessionIdText), Dock.Left), Status,
            },
        };
        // Strip collapses the bar and sets its padding. This line then makes the bar visible and
        // tightens the padding. Calling Strip after these settings would hide the status bar.
        Strip(StatusBarPanel); StatusBarPanel.Visibility = Visibility.Visible; StatusBarPanel.Padding = new Thickness(8, 2, 8, 2);
        // The foreground and the 11-pt size are set as inherited text properties on the border, so
        // every text inside uses them unless it sets its own.
        Ref(StatusBarPanel, TextElement.ForegroundProperty, "Text2Brush"); TextElement.SetFontSize(StatusBarPanel, 11);

        var root = new Grid();
        // Root rows in order: header 0, garland 1, update banner 2, BodyGrid 3 (the only star
        // row), status bar 4.
        foreach (var part in new UIElement[] { header, GarlandCanvas, UpdateBanner, BodyGrid, StatusBarPanel }) Place(root, part, part == BodyGrid);
        // Row 3 is BodyGrid's row. The onboarding host is added later, so it is drawn over the
        // body in the same cell.
        Place(root, FirstRunOnboardingHost, false, 3);
        // The window has no system frame, so RootBorder draws a 1-pixel outline around the whole
        // content.
        RootBorder.Child = root; RootBorder.BorderThickness = new Thickness(1);
        Ref(RootBorder, Border.BackgroundProperty, "BgBrush"); Ref(RootBorder, Border.BorderBrushProperty, "LineBrush");
        // Everything built above becomes visible only once RootBorder is the window's content.
        Content = RootBorder;

        // Menus open under their buttons. The notification and server menus keep fixed buttons
        // beside the panels that BellClick and RefreshProfiles clear and refill.
        MenuPopup(QuotaPopup, QuotaSummaryButton, QuotaPanel);
        // The "read all" button is right-aligned at the top of the notification card.
        Btn(ReadNotificationsButton, "Прочитать все", null, "MenuRow").HorizontalAlignment = HorizontalAlignment.Right;
        // The notification card is 320 pixels wide. Its list scrolls once it passes 420 pixels,
        // while the "read all" button stays above it.
        MenuPopup(NotificationPopup, BellButton, new StackPanel { Width = 320, Children = { ReadNotificationsButton, new ScrollViewer { MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = NotificationsPanel } } });
        // Reconnect and refresh get Hotkeyed content, so there is a slot where their key gesture
        // can be written.
        Btn(ReconnectButton, Hotkeyed("Переподключить"), null, "MenuRow"); Btn(RefreshButton, Hotkeyed("Обновить список"), null, "MenuRow");
        Btn(DisconnectButton, "Отключить терминал", null, "MenuRow"); Btn(ServerSettingsButton, "Серверы и доступы…", null, "MenuRow");
        Btn(AgentConnectionsButton, "Подключение агентов…", null, "MenuRow"); Btn(OwnServerButton, "Свой сервер…", null, "MenuRow");
        // In the server card, the profiles panel comes first, then the connection actions, then
        // the settings entries, with separators between the groups.
        MenuPopup(ServerPopup, ServerButton, new StackPanel
        {
            Width = 300,
            Children = { ServerProfilesPanel, new Separator(), ReconnectButton, RefreshButton, DisconnectButton, new Separator(), ServerSettingsButton, AgentConnectionsButton, OwnServerButton },
        });
        // The view card scrolls once ViewPanel grows past 640 pixels.
        MenuPopup(ViewPopup, SettingsButton, new ScrollViewer { Width = 300, MaxHeight = 640, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = ViewPanel });
        // TagViewPanel works on ViewPanel's children as InitializeComponent left them, and it
        // inserts its headings among them.
        TagViewPanel();
        // Save & Clean target: SessionDragMove places it near the bottom of BodyGrid during a drag.
        SidebarSaveCleanTarget.Width = 240; SidebarSaveCleanTarget.Padding = new Thickness(12); SidebarSaveCleanTarget.AllowDrop = true;
        SidebarSaveCleanTarget.Child = new TextBlock { Text = "Save & Clean — отпустите сессию здесь", TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        // The Save & Clean drop target lives in its own popup anchored to BodyGrid, with the same
        // card styling as the menus.
        MenuPopup(SidebarSaveCleanPopup, BodyGrid, SidebarSaveCleanTarget);
        // MenuPopup set Bottom placement; this overrides it with Relative, so the popup's offsets
        // are measured from BodyGrid's top-left corner.
        SidebarSaveCleanPopup.Placement = PlacementMode.Relative;
        Ref(SidebarSaveCleanTarget, Border.BackgroundProperty, "PanelBrush");

        // The mic icon and voice tooltips are otherwise set only at the first voice state change.
        SetVoiceUi(VoiceUi.Idle);
    }

    /// <summary>
    /// Labels and tags the ViewPanel entries in the order InitializeComponent adds them; SyncViewPanel
    /// and ViewChoice parse the "group:value" tags (values from Core ViewSettings, the seventh theme
    /// is the bundled snowfall). Each radio group gets a GroupName, since radios in one panel
    /// otherwise form a single group, and a heading before its first entry.
    /// </summary>
    private void TagViewPanel()
    {
        // Each entry has the form "tag|label". Entry i describes ViewPanel's i-th original child.
        // If ViewPanel had more children than entries, entries[i] would throw; any extra entries
        // go unused. Entries without a tag only label a button, a link or a hint.
        string[] entries =
        [
            "theme:dark|Тёмная", "theme:light|Светлая", "theme:contrast|Контрастная", "theme:red|Красная", "theme:fir|Ёлка", "theme:tangerine|Мандарин", "theme:custom:snowfall|Снегопад",
            "", "|Установить тему…", "|Как сделать свою тему",
            "newYearAuto|Новогодняя тема в сезон", "newYearTheme:fir|Ёлка", "newYearTheme:tangerine|Мандарин", "newYearDecorations|Украшения", "newYearAnimation|Анимация украшений",
            "|С 20 декабря по 14 января можно включить новогоднюю тему.",
            "font:12|12", "font:14|14", "font:16|16", "compact:true|Компактно", "compact:false|Обычно",
            "side:full|Полная", "side:rail|Узкая", "side:off|Скрыта", "sidebarView:projects|По проектам", "sidebarView:status|По статусу", "sidebarView:time|По времени",
            "status:true|Показывать", "status:false|Скрыть", "loadPlace:status|В строке состояния", "loadPlace:header|В заголовке", "loadPlace:off|Не показывать",
            "limitsPlace:header|В заголовке", "limitsPlace:fleet|Во флоте", "limitsPlace:status|В строке состояния", "limitsPlace:off|Не показывать",
            "composer:full|Полная", "composer:compact|Компактная", "composer:off|Скрыта",
            "|Интерфейс и горячие клавиши…", "update:stable|" + Core.UpdateChannels.Label("stable"), "update:beta|" + Core.UpdateChannels.Label("beta"),
            "|Проверить обновления", "|Папка для обновлений…", "|Все настройки…",
        ];
        // Headings are keyed by the part of a tag before its first colon. "newYearAuto" heads the
        // New Year block. The entries after it have heads such as "newYearTheme", which have no
        // heading of their own and so add none.
        var headings = new Dictionary<string, string>
        {
            ["theme"] = "Тема", ["newYearAuto"] = "Новый год", ["font"] = "Шрифт терминала", ["compact"] = "Плотность списка", ["side"] = "Боковая панель",
            ["sidebarView"] = "Группировка сессий", ["status"] = "Строка состояния", ["loadPlace"] = "Нагрузка сервера", ["limitsPlace"] = "Лимиты агентов",
            ["composer"] = "Панель ввода", ["update"] = "Канал обновлений",
        };
        // This snapshot keeps index i aligned with entries while headings are inserted into the
        // live Children collection. IndexOf then finds each child's current position.
        var children = ViewPanel.Children.Cast<UIElement>().ToArray();
        string? group = null;
        for (var i = 0; i < children.Length; i++)
        {
            // For "theme:custom:snowfall": the tag is the whole string, the label is "Снегопад"
            // and the head is "theme". An entry without a bar gets an empty label from
            // ElementAtOrDefault.
            var tag = entries[i].Split('|')[0]; var label = entries[i].Split('|').ElementAtOrDefault(1) ?? ""; var head = tag.Split(':')[0];
            // A heading is inserted only where the head changes and has a heading. The seven theme
            // entries therefore get one heading, placed before the first of them.
            if (head != group && headings.TryGetValue(head, out var heading))
                ViewPanel.Children.Insert(ViewPanel.Children.IndexOf(children[i]), new TextBlock { Text = heading, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 2) });
            // The group is updated even when no heading was added, so "font:14" following
            // "font:12" gets no second heading.
            group = head;
            switch (children[i])
            {
                // Using the head as GroupName makes each block its own radio group. The tag keeps
                // the full "group:value" form.
                case RadioButton radio: Choice(radio, head, tag, label); break;
                case CheckBox check: check.Tag = tag; check.Content = label; Ref(check, ForegroundProperty, "TextBrush"); break;
                case Button button: Btn(button, label, null, "MenuRow"); break;
                // A TextBlock whose first inline is a Hyperlink gets its label as a Run inside the
                // link. This case is checked before the general TextBlock case below.
                case TextBlock { Inlines.FirstInline: Hyperlink link }: link.Inlines.Add(new Run(label)); break;
                // Any other TextBlock becomes a wrapped hint. Controls of other types are left
                // untouched.
                case TextBlock hint: hint.Text = label; hint.TextWrapping = TextWrapping.Wrap; break;
            }
        }
    }

    /// <summary>
    /// Choice sets the tag, label and GroupName and applies the "Segment" style, which is looked up
    /// once with FindResource.
    /// </summary>
    private void Choice(RadioButton radio, string group, string tag, string label)
    {
        radio.Tag = tag; radio.Content = label; radio.GroupName = group;
        radio.Style = (Style)FindResource("Segment");
    }

    /// <summary>
    /// A null content or tooltip keeps what the button already has. The style is always replaced,
    /// "IconButton" by default, and the button is returned so calls can be chained.
    /// </summary>
    private Button Btn(Button button, object? content, string? tip = null, string style = "IconButton")
    {
        if (content is not null) button.Content = content;
        if (tip is not null) button.ToolTip = tip;
        button.Style = (Style)FindResource(style);
        return button;
    }

    /// <summary>
    /// MenuPopup wraps the child in a padded, bordered card with themed brushes and anchors it
    /// below the target. It doesn't open the popup or set StaysOpen.
    /// </summary>
    private static void MenuPopup(Popup popup, UIElement target, UIElement child)
    {
        var card = new Border { Child = child, Padding = new Thickness(6), BorderThickness = new Thickness(1) };
        Ref(card, Border.BackgroundProperty, "PanelBrush"); Ref(card, Border.BorderBrushProperty, "LineBrush"); Ref(card, TextElement.ForegroundProperty, "TextBrush");
        popup.Child = card; popup.PlacementTarget = target; popup.Placement = PlacementMode.Bottom;
    }

    /// <summary>PostHotkeys writes the gesture into the first TextBlock of a DockPanel content.</summary>
    private static DockPanel Hotkeyed(string label) => new()
    {
        Children = { Docked(Ref(new TextBlock { Margin = new Thickness(12, 0, 0, 0) }, TextElement.ForegroundProperty, "Text3Brush"), Dock.Right), new TextBlock { Text = label } },
    };

    /// <summary>A full-width strip: panel background, top rule, hidden until the code shows it.</summary>
    private static void Strip(Border strip)
    {
        // Only a 1-pixel top rule is drawn. Because Strip collapses the element, a caller that
        // wants the strip visible has to set Visibility after calling Strip.
        strip.Padding = new Thickness(10, 6, 10, 6); strip.BorderThickness = new Thickness(0, 1, 0, 0); strip.Visibility = Visibility.Collapsed;
        Ref(strip, Border.BackgroundProperty, "Panel2Brush"); Ref(strip, Border.BorderBrushProperty, "LineBrush");
    }

    /// <summary>
    /// The splitter stretches across its own column, whose width sets its thickness.
    /// PreviousAndNext resizes the columns on both sides of it.
    /// </summary>
    private static void Splitter(GridSplitter splitter)
    {
        splitter.HorizontalAlignment = HorizontalAlignment.Stretch; splitter.ResizeDirection = GridResizeDirection.Columns;
        splitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext; Ref(splitter, BackgroundProperty, "LineBrush");
    }

    /// <summary>Puts the element in a new star or auto row of the grid, or in the given row.</summary>
    private static void Place(Grid grid, UIElement element, bool star, int row = -1)
    {
        // A new star row shares the leftover height with any other star rows. An explicit row adds
        // no definition, so that row must already exist.
        if (row < 0) { grid.RowDefinitions.Add(new RowDefinition { Height = star ? new GridLength(1, GridUnitType.Star) : GridLength.Auto }); row = grid.RowDefinitions.Count - 1; }
        Grid.SetRow(element, row); grid.Children.Add(element);
    }

    /// <summary>
    /// These helpers return the element they were given, so they can be nested inside object
    /// initializers, as Hotkeyed does. Docked and InColumn only take effect inside a DockPanel or a
    /// Grid parent.
    /// </summary>
    private static T Ref<T>(T element, DependencyProperty property, string key) where T : FrameworkElement { element.SetResourceReference(property, key); return element; }
    private static T InColumn<T>(T element, int column) where T : UIElement { Grid.SetColumn(element, column); return element; }
    private static T Docked<T>(T element, Dock dock) where T : UIElement { DockPanel.SetDock(element, dock); return element; }
    /// <summary>
    /// Glyph creates a new TextBlock on every call, so each button gets its own instance.
    /// </summary>
    private static TextBlock Glyph(string glyph) => new() { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Across puts the children in a horizontal row centred vertically. An element that already has
    /// a parent can't be added here.
    /// </summary>
    private static StackPanel Across(params UIElement[] children)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in children) line.Children.Add(child);
        return line;
    }
}
