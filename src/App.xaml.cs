using System.Windows;

using ControllerMapper.Input;
using ControllerMapper.Services;
using ControllerMapper.Input.Desktop;
using ControllerMapper.Keyboard;
using ControllerMapper.Mapping;
using ControllerMapper.Mouse;
using ControllerMapper.Input.Sdl3;
using ControllerMapper.Input.XInput;
using ControllerMapper.Profiles;
using ControllerMapper.Services.Logging;
using ControllerMapper.VirtualController;

namespace ControllerMapper;

/// <summary>
/// The start: creates the app's services and main window, and disposes them on exit.
/// </summary>
public partial class App
{
    private FileAppLogger? _logger;
    private CompositeControllerProvider? _controllerProvider;
    private HidHideService? _hidHide;
    private LowLevelDesktopInputHook? _desktopHook;
    private RawMouseInput? _rawMouse;
    private ControllerInputMapper? _mapper;
    private ViGEmVirtualController? _virtualController;
    private VirtualPadReadbackFilter? _readbackFilter;
    private ProfileManager? _profileManager;
    private MapperShortcutHandler? _shortcuts;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _logger = new FileAppLogger();
        _logger.Information("Nebula Controller Mapper is starting.");
        XInputControllerProvider xInput = new(_logger);
        Sdl3ControllerProvider sdl = new(_logger);
        _controllerProvider = new CompositeControllerProvider(xInput, sdl);
        _virtualController = new ViGEmVirtualController(_logger);
        // While the virtual pad is plugged in, the readers skip it, so the app never reads its own pad.
        _readbackFilter = new VirtualPadReadbackFilter(_virtualController, xInput.SetIgnoredSlot, sdl.SetVirtualDeviceFilter);
        _controllerProvider.Start();
        _hidHide = new HidHideService();
        _hidHide.Reconcile();
        _desktopHook = new LowLevelDesktopInputHook(_logger);
        _rawMouse = new RawMouseInput(_logger);
        _mapper = new ControllerInputMapper(
            _controllerProvider,
            new SendInputKeyboardOutput(_logger),
            new SendInputMouseOutput(_logger),
            _logger,
            desktopHook: _desktopHook,
            rawMouse: _rawMouse);
        // The mapper starts with Pro features unlocked; they stay locked until the licence says
        // otherwise.
        _mapper.SetProUnlocked(false);
        _profileManager = new ProfileManager(_mapper, _logger);
        _shortcuts = new MapperShortcutHandler(_mapper, _profileManager, _logger);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The mapper goes first: it stops its loop, unhooks and releases what it holds.
        _mapper?.Dispose();
        _shortcuts?.Dispose();
        _profileManager?.Dispose();
        _desktopHook?.Dispose();
        _rawMouse?.Dispose();
        _readbackFilter?.Dispose();
        _virtualController?.Dispose();
        _controllerProvider?.Dispose();
        _logger?.Information("Nebula Controller Mapper is exiting.");
        // The chosen pads must not stay hidden once the app is gone.
        _hidHide?.Dispose();
        base.OnExit(e);
    }
}
