using System.Windows;

using ControllerMapper.FiveM;
using ControllerMapper.Hotkeys;
using ControllerMapper.Input;
using ControllerMapper.Services;
using ControllerMapper.Input.Desktop;
using ControllerMapper.Keyboard;
using ControllerMapper.Licensing;
using ControllerMapper.Mapping;
using ControllerMapper.Mouse;
using ControllerMapper.Input.Sdl3;
using ControllerMapper.Input.XInput;
using ControllerMapper.Profiles;
using ControllerMapper.Services.Logging;
using ControllerMapper.Tray;
using ControllerMapper.UI;
using ControllerMapper.UI.Overlay;
using ControllerMapper.UI.ViewModels;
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
    private LicenseService? _license;
    private LicenseGate? _licenseGate;
    private AutoActivationService? _autoActivation;
    private GlobalHotkeyService? _hotkey;
    private TrayService? _tray;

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
        _desktopHook = new LowLevelDesktopInputHook(_logger);
        _rawMouse = new RawMouseInput(_logger);
        _license = new LicenseService(LicenseConfig.Default);
        _mapper = new ControllerInputMapper(
            _controllerProvider,
            new SendInputKeyboardOutput(_logger),
            new SendInputMouseOutput(_logger),
            _logger,
            _virtualController,
            desktopHook: _desktopHook,
            rawMouse: _rawMouse);
        // The mapper starts with Pro features unlocked: the gate sets the lock from the stored licence
        // before anything enables the mapper, then follows the licence and rechecks it.
        _licenseGate = new LicenseGate(_license, _mapper);
        _profileManager = new ProfileManager(_mapper, _logger);
        _shortcuts = new MapperShortcutHandler(_mapper, _profileManager, _logger);
        _autoActivation = new AutoActivationService(_profileManager, _mapper, _logger);
        _hotkey = new GlobalHotkeyService(_logger);
        _tray = new TrayService(_logger);

        MainWindowViewModel viewModel = new(
            _controllerProvider,
            _mapper,
            _profileManager,
            _autoActivation,
            _hotkey,
            _tray,
            _virtualController,
            _hidHide,
            _license);
        MainWindow window = new(viewModel);
        // The overlay is a window too: the app ends with the main window (ShutdownMode in App.xaml).
        MainWindow = window;
        _hotkey.Attach(window);
        _tray.Attach(window);
        window.Show();
        new OverlayWindow(_mapper).Show();
        _autoActivation.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The watchers stop first, so nothing switches profiles or the mapper while it all closes;
        // the licence gate before the mapper, so no recheck reaches a disposed mapper.
        _licenseGate?.Dispose();
        _autoActivation?.Dispose();
        _hotkey?.Dispose();
        _tray?.Dispose();
        // Then the shortcuts and the profiles, so nothing switches a disposed mapper; then the mapper:
        // it stops its loop, unhooks, releases what it holds and unplugs the virtual pad.
        _shortcuts?.Dispose();
        _profileManager?.Dispose();
        _mapper?.Dispose();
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
