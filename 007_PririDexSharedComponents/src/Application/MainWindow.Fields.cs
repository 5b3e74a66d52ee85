using PririDex.Common.Requests;
using PririDex.SharedComponents.Controls;

namespace PririDex.SharedComponents.Application;

/// <summary>
/// The fields MainWindow's other slices use and no slice declares: the component references its
/// markup captures (@ref) and the state the command and header handling keep between renders.
/// </summary>
public partial class MainWindow
{
    private PririDex.SharedComponents.Views.ViewSelectionWindow? _defineViewWindow;
    private FileSelection? _fileSelection;
    private AboutDialog? _aboutDialog;
    private SpeedtestResultWindow? _speedtestWindow;
    private PhotoSelection? _photoSelection;
    private ObjectLockWindow? _lockDialog;
    private GotoObjectWindow? _gotoObjectWindow;
    private PririDex.SharedComponents.Views.OpenViewByNameWindow? _openViewByNameWindow;
    private TrashBinWindow? _trashBinWindow;
    private PririDex.SharedComponents.Search.SearchWindow? _searchWindow;
    private NewObjectMenu? _newObjectWindow;
    private PririDex.SharedComponents.Cart.ObjectCartWindow? _objectCartWindow;
    private PririDex.SharedComponents.Tools.CurrentSelection? _currentSelection;
    private PririDex.SharedComponents.Admin.UpdatePassword? _updatePassword;
    private PririDex.SharedComponents.QrLogin.QrLoginWindow? _qrLoginWindow;
    private MandantSelection? _mandantDialog;
    private SmAiChatWindow? _aiChatWindow;
    private KopfleisteInfoPopover? _infoPopover;
    private StatusBar? _statusBar;

    /// <summary>Cached header text; null until first built, reset to null to rebuild it.</summary>
    private string? _headerText;
    /// <summary>Tab whose view is activated once its SeltavanView reference exists.</summary>
    private string? _pendingCurrentViewActivationTabId;
    private int _activeTabIndex;
    /// <summary>Set by the debug command that makes the next render throw on purpose.</summary>
    private bool _throwException;
    private ExecuteCommandRequest? _commandRequest;
    /// <summary>A command that has to wait for the next render before it runs.</summary>
    private string? _executeCommandAfterRender;
    private Func<string, string, Task<string>>? _executeCommandCallback;
    private Func<string, string, Task<string>>? _databaseParameterChangedCallback;
    private SpeedtestExecutionService? _speedtestService;
}
