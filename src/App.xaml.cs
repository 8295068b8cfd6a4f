using System.Windows;

using ControllerMapper.Input;
using ControllerMapper.Input.Desktop;
using ControllerMapper.Keyboard;
using ControllerMapper.Licensing;
using ControllerMapper.Mapping;
using ControllerMapper.Mouse;
using ControllerMapper.Services.Logging;

namespace ControllerMapper;

/// <summary>
/// The start: creates the app's services and main window, and disposes them on exit.
/// </summary>
public partial class App
{
    private FileAppLogger? _logger;
    private CompositeControllerProvider? _controllerProvider;
    private LowLevelDesktopInputHook? _desktopHook;
    private RawMouseInput? _rawMouse;
    private ControllerInputMapper? _mapper;
    private LicenseService? _license;
    private LicenseGate? _licenseGate;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _logger = new FileAppLogger();
        _logger.Information("Nebula Controller Mapper is starting.");
        _controllerProvider = new CompositeControllerProvider(_logger);
        _controllerProvider.Start();
        _desktopHook = new LowLevelDesktopInputHook(_logger);
        _rawMouse = new RawMouseInput(_logger);
        _mapper = new ControllerInputMapper(
            _controllerProvider,
            new SendInputKeyboardOutput(_logger),
            new SendInputMouseOutput(_logger),
            _logger,
            desktopHook: _desktopHook,
            rawMouse: _rawMouse);
        // The mapper starts with Pro features unlocked: the gate sets the lock from the stored licence
        // before anything enables the mapper, then follows the licence and rechecks it.
        _license = new LicenseService(LicenseConfig.Default);
        _licenseGate = new LicenseGate(_license, _mapper);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The licence gate stops before the mapper, so no recheck reaches a disposed mapper.
        _licenseGate?.Dispose();
        // The mapper goes first: it stops its loop, unhooks and releases what it holds.
        _mapper?.Dispose();
        _desktopHook?.Dispose();
        _rawMouse?.Dispose();
        _controllerProvider?.Dispose();
        _logger?.Information("Nebula Controller Mapper is exiting.");
        base.OnExit(e);
    }
}
