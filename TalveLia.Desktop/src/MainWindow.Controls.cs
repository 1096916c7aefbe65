/*
 * Builds the main window's controls in code and wires them to their handlers. Each control is a
 * field created by its initializer, so InitializeComponent can subscribe events and fill grids and
 * panels without null checks. The window's own events feed handlers for sizing, loading, closing,
 * focus, keys and file drops. InitializeComponent also fills ViewPanel with unnamed options in a
 * fixed order, so their handlers can only tell them apart by position or by whatever tags are
 * later assigned.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Wpf;
using Path = System.IO.Path;

namespace TalveLia.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each field is created by its initializer before the constructor body runs, so the handlers
    /// wired below always attach to existing objects.
    /// </summary>
    private Border RootBorder = new();
    private Border PresetBar = new();
    private RadioButton PresetFocus = new();
    private RadioButton PresetWork = new();
    private RadioButton PresetOperator = new();
    private StackPanel LoadPanel = new();
    private Button QuotaSummaryButton = new();
    private TextBlock QuotaSummaryText = new();
    private Button FleetButton = new();
    private Button PaneLayoutButton = new();
    private Button SessionPanelButton = new();
    private Button BellButton = new();
    private TextBlock BellCountText = new();
    private Button ServerButton = new();
    private Ellipse ServerDot = new();
    private TextBlock ServerName = new();
    private Button SearchButton = new();
    private Button SettingsButton = new();
    private Button MaximizeButton = new();
    private Button CodeButton = new();
    private Button GoButton = new();
    private StackPanel CodeBreadcrumb = new();
    private Button SessionCrumbButton = new();
    private ContentPresenter CrumbBadge = new();
    private TextBlock TerminalTitle = new();
    private Button GitButton = new();
    private Canvas GarlandCanvas = new();
    private Grid BodyGrid = new();
    private ColumnDefinition SideColumn = new();
    private ColumnDefinition SplitterColumn = new();
    private ColumnDefinition FleetSplitterColumn = new();
    private ColumnDefinition FleetColumn = new();
    private Border SidePanel = new();
    private Grid SidebarContent = new();
    private StackPanel ProjectsArea = new();
    private TextBlock WorkspaceGroupTitle = new();
    private Canvas FirOrnamentCanvas = new();
    private ToggleButton SidebarDensityToggle = new();
    private Button PinnedFoldersButton = new();
    private Border NewSessionSplit = new();
    private Button NewSessionAgentButton = new();
    private Border NewSessionAgentBadge = new();
    private TextBlock NewSessionAgentText = new();
    private Button NewSessionButton = new();
    private TextBlock NewSessionTarget = new();
    private Expander AttentionPanel = new();
    private Border AttentionWaitingPill = new();
    private TextBlock AttentionWaitingText = new();
    private Border AttentionErrorPill = new();
    private TextBlock AttentionErrorText = new();
    private Border AttentionDonePill = new();
    private TextBlock AttentionDoneText = new();
    private Button AttentionNext = new();
    private StackPanel AttentionItems = new();
    private DockPanel SearchArea = new();
    private ToggleButton ShowArchived = new();
    private TextBox SearchBox = new();
    private TextBlock SearchHint = new();
    private Border SearchKey = new();
    private Button RailSearchButton = new();
    private DockPanel SidebarModeBar = new();
    private RadioButton SidebarViewProjects = new();
    private RadioButton SidebarViewStatus = new();
    private RadioButton SidebarViewTime = new();
    private ListBox SessionList = new();
    private TextBlock EmptyList = new();
    private GridSplitter SidebarSplitter = new();
    private Grid CodeSurface = new();
    private ProgressBar UploadProgress = new();
    private Grid TerminalSurfaceGrid = new();
    private ColumnDefinition PrimaryTerminalColumn = new();
    private ColumnDefinition TerminalPaneSplitterColumn = new();
    private ColumnDefinition SecondaryTerminalColumn = new();
    private ColumnDefinition SessionPanelColumn = new();
    private Border PrimaryTerminalPane = new();
    private WebView2 Terminal = new();
    private GridSplitter TerminalPaneSplitter = new();
    private Border SecondaryTerminalPane = new();
    private Button SecondaryPromoteButton = new();
    private Button SecondaryCloseButton = new();
    private Ellipse SecondaryStateDot = new();
    private TextBlock SecondaryPaneTitle = new();
    private TextBlock SecondaryPaneState = new();
    private WebView2 SecondaryTerminal = new();
    private Border VoicePreviewPanel = new();
    private TextBlock VoiceTarget = new();
    private Button InsertVoiceButton = new();
    private Button SendVoiceButton = new();
    private TextBox VoicePreview = new();
    private Border SavedPathPanel = new();
    private Button ForgetRecoveryButton = new();
    private Button RecoverButton = new();
    private Button HidePathButton = new();
    private TextBox SavedPath = new();
    private TextBlock SavedSession = new();
    private Border ComposerBorder = new();
    private StackPanel RecordingSignalPanel = new();
    private TextBlock RecordingTime = new();
    private TextBlock RecordingQuietWarning = new();
    private Canvas RecordingWaveformCanvas = new();
    /// <summary>
    /// Written in full because Path alone means System.IO.Path in this file.
    /// </summary>
    private System.Windows.Shapes.Path RecordingWaveformPath = new();
    private Button MicButton = new();
    private StackPanel RecordingPanel = new();
    private Button CancelVoiceButton = new();
    private Button StopVoiceButton = new();
    private Border AttachNoticeBox = new();
    private Button AttachNoticeClose = new();
    private TextBlock AttachNoticeText = new();
    private TextBlock Notice = new();
    private WrapPanel QuickCommandsPanel = new();
    private Border ComposerDivider = new();
    private Button AttachButton = new();
    private TextBlock AttachLabel = new();
    private Button CaptureButton = new();
    private TextBlock CaptureLabel = new();
    private Button TerminalFindButton = new();
    private TextBlock VoiceStatus = new();
    private Border UpdateBanner = new();
    private Button UpdateBannerPrimary = new();
    private Button UpdateBannerLater = new();
    private TextBlock UpdateBannerText = new();
    private ContentControl GoSurface = new();
    private GridSplitter FleetSplitter = new();
    private Border FleetSidebar = new();
    private ToggleButton FleetDensityToggle = new();
    private RadioButton DockTabFleet = new();
    private RadioButton DockTabSession = new();
    private WebView2 FleetView = new();
    private ScrollViewer SessionPanel = new();
    private TextBlock SessionDetails = new();
    private TextBox SessionTranscript = new();
    private ContentControl FirstRunOnboardingHost = new();
    private Border StatusBarPanel = new();
    private Ellipse StateDot = new();
    private TextBlock ConnectionState = new();
    private StackPanel StatusLoadPanel = new();
    private TextBlock StatusQuotaText = new();
    private TextBlock ReleaseVersionText = new();
    private TextBlock SessionIdText = new();
    private TextBlock Status = new();
    private Popup QuotaPopup = new();
    private StackPanel QuotaPanel = new();
    private Popup NotificationPopup = new();
    private StackPanel NotificationsPanel = new();
    private Popup ServerPopup = new();
    private StackPanel ServerProfilesPanel = new();
    private Button ReconnectButton = new();
    private Button DisconnectButton = new();
    private Button RefreshButton = new();
    private Popup SidebarSaveCleanPopup = new();
    private Border SidebarSaveCleanTarget = new();
    private Popup ViewPopup = new();
    private StackPanel ViewPanel = new();
    private StackPanel CustomThemesPanel = new();
    private TextBlock NewYearHint = new();
    private Button MinimizeButton = new();
    private Button CloseButton = new();
    private Button NewProjectButton = new();
    private Button DiscardVoiceButton = new();
    private Button CopyVoiceButton = new();
    private Button CopyPathButton = new();
    private Button CloseRightDockButton = new();
    private Button OpenSessionResultsButton = new();
    private Button CopySessionIdButton = new();
    private Button ReadNotificationsButton = new();
    private Button ServerSettingsButton = new();
    private Button AgentConnectionsButton = new();
    private Button OwnServerButton = new();

    /// <summary>
    /// Subscribes window and control events to their handlers, adds column definitions to BodyGrid
    /// and TerminalSurfaceGrid, and appends the ViewPanel options. Several handlers are shared:
    /// DragEnter and DragOver both use WindowDragOver, SearchButton and RailSearchButton both open
    /// search, and ServerSettingsButton and the last ViewPanel button both use SettingsClick. The
    /// Add order for each grid sets its column indices. For BodyGrid these are SideColumn 0,
    /// SplitterColumn 1, FleetSplitterColumn 2 and FleetColumn 3. Moving a call renumbers every
    /// column after it.
    /// </summary>
    private void InitializeComponent()
    {
        SizeChanged += WindowSizeChanged;
        Loaded += OnLoaded;
        Closing += OnClosing;
        StateChanged += OnStateChanged;
        LocationChanged += ClosePopups;
        Activated += WindowActivated;
        Deactivated += WindowDeactivated;
        PreviewKeyDown += OnPreviewKeyDown;
        DragEnter += WindowDragOver;
        DragOver += WindowDragOver;
        Drop += WindowDrop;

        PresetFocus.Checked += PresetChoice;
        PresetWork.Checked += PresetChoice;
        PresetOperator.Checked += PresetChoice;
        QuotaSummaryButton.Click += QuotaSummaryClick;
        FleetButton.Click += FleetClick;
        PaneLayoutButton.Click += TogglePaneLayoutClick;
        SessionPanelButton.Click += SessionPanelClick;
        BellButton.Click += BellClick;
        ServerButton.Click += ServerMenuClick;
        SearchButton.Click += SearchClick;
        SettingsButton.Click += ViewMenuClick;

        MinimizeButton.Click += MinimizeClick;
        MaximizeButton.Click += MaximizeClick;
        CloseButton.Click += CloseClick;

        CodeButton.Click += CodeClick;
        GoButton.Click += GoClick;
        SessionCrumbButton.Click += SessionCrumbClick;
        GitButton.Click += GitClick;

        BodyGrid.ColumnDefinitions.Add(SideColumn);
        BodyGrid.ColumnDefinitions.Add(SplitterColumn);
        BodyGrid.ColumnDefinitions.Add(FleetSplitterColumn);
        BodyGrid.ColumnDefinitions.Add(FleetColumn);

        SidebarDensityToggle.Click += SidebarDensityClick;
        NewProjectButton.Click += NewProjectClick;
        PinnedFoldersButton.Click += PinnedFoldersClick;
        NewSessionAgentButton.Click += NewSessionAgentClick;
        NewSessionButton.Click += NewSessionClick;

        AttentionPanel.Collapsed += AttentionCollapsed;
        AttentionNext.Click += AttentionNextClick;

        ShowArchived.Checked += ArchiveFilterChanged;
        ShowArchived.Unchecked += ArchiveFilterChanged;
        SearchBox.TextChanged += SearchChanged;
        SearchBox.SizeChanged += SearchBoxSizeChanged;
        SearchBox.PreviewKeyDown += SearchKeyDown;
        RailSearchButton.Click += SearchClick;

        SidebarViewProjects.Checked += ViewChoice;
        SidebarViewStatus.Checked += ViewChoice;
        SidebarViewTime.Checked += ViewChoice;

        SessionList.PreviewMouseLeftButtonUp += SessionListMouseUp;
        SessionList.PreviewMouseLeftButtonDown += SessionDragStart;
        SessionList.PreviewMouseMove += SessionDragMove;
        SessionList.PreviewMouseRightButtonUp += SessionContextMenu;
        SessionList.PreviewKeyDown += SessionListKeyDown;
        SidebarSplitter.DragCompleted += SidebarResized;

        TerminalSurfaceGrid.ColumnDefinitions.Add(PrimaryTerminalColumn);
        TerminalSurfaceGrid.ColumnDefinitions.Add(TerminalPaneSplitterColumn);
        TerminalSurfaceGrid.ColumnDefinitions.Add(SecondaryTerminalColumn);
        TerminalSurfaceGrid.ColumnDefinitions.Add(SessionPanelColumn);

        Terminal.GotFocus += PrimaryTerminalGotFocus;
        TerminalPaneSplitter.DragCompleted += TerminalPaneResized;
        SecondaryPromoteButton.Click += PromoteSecondaryClick;
        SecondaryCloseButton.Click += CloseSecondaryViewClick;
        SecondaryTerminal.GotFocus += SecondaryTerminalGotFocus;

        DiscardVoiceButton.Click += DiscardVoiceClick;
        CopyVoiceButton.Click += CopyVoiceClick;
        InsertVoiceButton.Click += InsertVoiceClick;
        SendVoiceButton.Click += SendVoiceClick;

        ForgetRecoveryButton.Click += ForgetRecoveryClick;
        RecoverButton.Click += RecoverClick;
        CopyPathButton.Click += CopyPathClick;
        HidePathButton.Click += HidePathClick;

        MicButton.PreviewMouseLeftButtonDown += MicMouseDown;
        MicButton.PreviewMouseLeftButtonUp += MicMouseUp;
        MicButton.LostMouseCapture += MicLostMouseCapture;
        CancelVoiceButton.Click += CancelVoiceClick;
        StopVoiceButton.Click += MicClick;

        AttachNoticeClose.Click += AttachNoticeCloseClick;
        AttachButton.Click += AttachClick;
        CaptureButton.Click += CaptureClick;
        TerminalFindButton.Click += TerminalFindClick;

        UpdateBannerPrimary.Click += UpdateBannerPrimaryClick;
        UpdateBannerLater.Click += UpdateBannerLaterClick;

        FleetSplitter.DragCompleted += FleetResized;
        FleetDensityToggle.Click += FleetDensityClick;
        CloseRightDockButton.Click += CloseRightDockClick;
        DockTabFleet.Checked += DockTabChoice;
        DockTabSession.Checked += DockTabChoice;

        OpenSessionResultsButton.Click += OpenSessionResultsClick;
        CopySessionIdButton.Click += CopySessionIdClick;

        ReleaseVersionText.MouseLeftButtonUp += VersionClick;
        SessionIdText.MouseLeftButtonUp += SessionIdClick;

        ReadNotificationsButton.Click += ReadNotificationsClick;

        ReconnectButton.Click += ReconnectClick;
        DisconnectButton.Click += DisconnectClick;
        RefreshButton.Click += RefreshClick;
        ServerSettingsButton.Click += SettingsClick;
        AgentConnectionsButton.Click += AgentConnectionsClick;
        OwnServerButton.Click += OwnServerClick;

        SidebarSaveCleanTarget.DragOver += SidebarCleanDragOver;
        SidebarSaveCleanTarget.DragLeave += SidebarCleanDragLeave;
        SidebarSaveCleanTarget.Drop += SidebarCleanDrop;

        AddViewChoices(7);
        ViewPanel.Children.Add(CustomThemesPanel);
        var installThemeButton = new Button();
        installThemeButton.Click += InstallThemeClick;
        ViewPanel.Children.Add(installThemeButton);
        var themeAuthoringLink = new Hyperlink();
        themeAuthoringLink.Click += ThemeAuthoringClick;
        ViewPanel.Children.Add(new TextBlock(themeAuthoringLink));
        AddViewToggle();
        AddViewChoices(2);
        AddViewToggle();
        AddViewToggle();
        ViewPanel.Children.Add(NewYearHint);
        AddViewChoices(23);

        var interfaceSettingsButton = new Button();
        interfaceSettingsButton.Click += InterfaceSettingsClick;
        ViewPanel.Children.Add(interfaceSettingsButton);
        for (var i = 0; i < 2; i++)
        {
            var channelOption = new RadioButton();
            channelOption.Checked += UpdateChannelChoice;
            ViewPanel.Children.Add(channelOption);
        }
        var checkUpdatesButton = new Button();
        checkUpdatesButton.Click += CheckUpdatesClick;
        ViewPanel.Children.Add(checkUpdatesButton);
        var updateFolderButton = new Button();
        updateFolderButton.Click += UpdateFolderClick;
        ViewPanel.Children.Add(updateFolderButton);
        var viewSettingsButton = new Button();
        viewSettingsButton.Click += SettingsClick;
        ViewPanel.Children.Add(viewSettingsButton);
    }

    /// <summary>
    /// Appends count RadioButtons to ViewPanel, all handled by ViewChoice. A count of zero adds
    /// nothing.
    /// </summary>
    private void AddViewChoices(int count)
    {
        for (var i = 0; i < count; i++)
        {
            // TagViewPanel gives each setting's choices their own GroupName; until then they would
            // all form one group in ViewPanel.
            var option = new RadioButton();
            option.Checked += ViewChoice;
            ViewPanel.Children.Add(option);
        }
    }

    /// <summary>
    /// Appends one CheckBox whose Checked and Unchecked events both go to ViewToggle, so the
    /// handler sees the option being turned on and off.
    /// </summary>
    private void AddViewToggle()
    {
        var option = new CheckBox();
        option.Checked += ViewToggle;
        option.Unchecked += ViewToggle;
        ViewPanel.Children.Add(option);
    }
}
