/*
 * Declares the state behind the program's main window: controls held in readonly fields, panels,
 * dialogs and timers held in nullable fields that start as null, arrays for dashboards, engines
 * and statuses, and a set of bool flags. Readonly members can be assigned only at their
 * declaration or in a constructor. Nullable members must be checked before use. Three
 * window-message constants let the form react to the start and end of a move or resize loop and to
 * one application-defined message.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Media;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.Versioning;
using System.Web;
using WinFormsTimer = System.Windows.Forms.Timer;
#nullable enable

namespace ItemManiaAutoRelist
{
    internal sealed partial class MainForm : Form
    {
        private const string ProgramDisplayTitle = "obrimex 자동재등록 v1.40";
        private const int PremiumInquiryProfileCount = 3;
        /// <summary>
        /// These fields are readonly, so each button is created during construction and the field
        /// reference never changes afterwards. The same holds for every readonly control field
        /// below.
        /// </summary>
        private readonly Button _openBrowserButton, _openAllBrowsersButton, _startButton, _stopButton,
            _selectedAccountStartButton, _selectedAccountStopButton;
        private readonly Panel _appHeaderPanel;
        private readonly Label _appHeaderTitle;
        private readonly Label _overallStatusLabel;
        private readonly Button _premiumStatisticsButton;
        private readonly Button _administratorPageButton;
        private readonly Button _allLogButton;
        private readonly ComboBox _accountSelector;
        private readonly CheckBox _backgroundModeCheckBox;
        private readonly StableComboBox _themeSelector;
        private bool _darkTheme;
        private Button[]? _sideAccountButtons;
        private TableLayoutPanel? _sideAccountListLayout;
        private Button? _addAccountButton;
        private Label? _accountUsageLabel;
        private int _configuredRegularAccountCount;
        private bool _accountAdditionInProgress;
        private int _visibleAccountDashboardIndex;
        private TableLayoutPanel? _workspaceLayout;
        private Panel? _premiumInspectionHostPanel;
        private ProductAdministratorDialog? _administratorPageDialog;
        private Panel? _workspaceNavigationPanel;
        private bool _premiumInspectionViewActive;
        private Panel? _logWorkspacePanel;
        private TableLayoutPanel? _logWorkspaceStatisticsPanel;
        private TextBox? _logWorkspaceTextBox;
        private Button? _logWorkspaceClearButton;
        private AccountNotificationHistoryControl[]? _logWorkspaceNotificationControls;
        private WinFormsTimer? _workspaceTransitionTimer;
        private FadeSnapshotOverlay? _workspaceTransitionOverlay;
        private WinFormsTimer? _settingsDrawerAnimationTimer;
        private Panel? _settingsDrawer;
        private Button? _optionsButton;
        private readonly Button _premiumInspectionNavigationButton, _administratorNavigationButton,
            _accountSettingsNavigationButton, _recordNavigationButton, _dashboardNavigationButton;
        private readonly FlowLayoutPanel _topNavigationFlowLayout;
        private readonly FlowLayoutPanel _topUtilityFlowLayout;
        private readonly TextBox _logBox;
        private TextBox[]? _accountLogBoxes;
        private readonly TableLayoutPanel _contentLayout;
        private readonly FlowLayoutPanel _topActionFlowLayout;
        private readonly TableLayoutPanel _accountDashboardLayout;
        private RoundedPanel? _accountSettingsHostPanel;
        private RecoveryProductSettingsDialog? _embeddedAccountSettingsDialog;
        private bool _accountSettingsViewActive;
        private int _accountSettingsViewGeneration;
        private readonly TableLayoutPanel _accountLogLayout;
        private FlowLayoutPanel? _settingsDrawerContent;
        private Control[]? _accountLogColumns;
        private RoundedTableLayoutPanel? _activityTimelinePanel;
        private Label? _activityTimelinePreviewLabel;
        private Button? _activityTimelineToggleButton;
        private ToggleSwitchControl? _activityAutoScrollToggle;
        private bool _activityTimelineExpanded;
        /// <summary>
        /// Unlike the control fields, these arrays are not readonly, so each one can be replaced
        /// with a whole new array at runtime rather than only having its elements changed.
        /// </summary>
        private AccountDashboard[] _dashboards;
        private RelistEngine[] _engines;
        private RelistEngine? _premiumInquiryEngine;
        private int _activePremiumInquiryProfileSlot;
        private bool _premiumInspectionActivatedByLogin;
        private int _premiumInquiryProfileRotationQueued;
        private int _premiumInquiryLifecycleGeneration;
        private PremiumListingStatisticsDialog? _premiumListingStatisticsDialog;
        private AutoPremiumRegistrationHistoryDialog[]? _autoPremiumHistoryDialogs;
        private PurchaseApplicationAlertDialog?[]? _purchaseApplicationAlertDialogs;
        private EngineStatus[] _statuses;
        private EngineStatus[]? _deferredStatuses;
        /// <summary>
        /// System.Windows.Forms timers raise Tick on the UI thread through the message loop. Their
        /// handlers can therefore touch controls directly, but a slow handler stalls the whole
        /// window while it runs.
        /// </summary>
        private readonly System.Windows.Forms.Timer _countdownTimer, _productLicenseTimer, _cloudSettingsTimer;
        private readonly ProductCloudSettingsCoordinator _cloudSettingsCoordinator;
        private readonly ProductRuntimeLogCoordinator _runtimeLogCoordinator;
        private readonly ProductCloudNotificationCoordinator _cloudNotificationCoordinator;
        private readonly NotifyIcon _trayIcon;
        private readonly ToolTip _contentToolTip;
        private long[]? _browserMemoryBytes;
        private long[]? _browserNetworkReceivedBytes;
        private long _premiumInquiryBrowserMemoryBytes;
        /// <summary>
        /// Because the field is readonly, it can be assigned only in the constructor. It is a
        /// single snapshot taken when the form is created and stays fixed for the form's lifetime.
        /// </summary>
        private readonly ulong _totalPhysicalMemoryBytes;
        private readonly FirebaseProductAuthClient _productAuthClient;
        private ProductAuthSession? _productAuthSession;
        private readonly Label _productLicenseLabel;
        private readonly Button _productLogoutButton, _productRenewButton, _productAccountUpgradeButton;
        private bool _productLicenseValidationInProgress;
        private bool _productUpdateCheckInProgress;
        private bool _allAccountsLoginInProgress;
        private bool _selectedAccountLoginInProgress;
        private bool _administratorPageOpen;
        private bool _licenseRenewalInProgress;
        private bool _closeApproved;
        private bool _closeInProgress;
        private bool _isWindowMoving;
        private bool _compactLayout;
        private bool _trayNoticeShown;
        private bool _browserMemoryRefreshInProgress;
        private int _uiUpdatesSuspended;
        private bool[]? _lastReadyForRelist;
        private bool[]? _accountStartPreparationInProgress;
        private CancellationTokenSource[]? _accountStartPreparationCancellation;
        private int[]? _accountStartPreparationGeneration;
        /// <summary>
        /// volatile makes each read see the latest write from any thread without a lock. It gives
        /// no atomicity for a read followed by a write.
        /// </summary>
        private volatile bool _allAccountsStartInProgress;
        private DateTime[]? _lastProactiveMemoryRestartUtc;
        private int _premiumInquiryMemoryRestartQueued;
        /// <summary>
        /// This flag is volatile for the same reason as the start flag above, since it can be read
        /// and written from different threads.
        /// </summary>
        private volatile bool _allAccountsStopInProgress;
        private string[]? _lastCloudStatusAlerts;
        /// <summary>
        /// Win32 WM_ENTERSIZEMOVE is sent once when the window enters its modal move or resize
        /// loop. Together with the exit message below, it brackets the time the user is dragging or
        /// sizing the window.
        /// </summary>
        private const int WmEnterSizeMove = 0x0231;
        /// <summary>
        /// Win32 WM_EXITSIZEMOVE is sent once when that modal loop ends, whether the window was
        /// moved, resized or left unchanged.
        /// </summary>
        private const int WmExitSizeMove = 0x0232;
        /// <summary>
        /// This value falls in the WM_APP range (0x8000 to 0xBFFF), which is reserved for private
        /// application messages, so it cannot collide with system message numbers. It is internal
        /// so other types in the assembly can refer to the same value.
        /// </summary>
        internal const int WmShowTestNotifications = 0x8351;
    }
}
