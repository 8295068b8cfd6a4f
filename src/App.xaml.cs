using System.Windows;

using ControllerMapper.Input;
using ControllerMapper.Input.Sdl3;
using ControllerMapper.Input.XInput;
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
    private ViGEmVirtualController? _virtualController;
    private VirtualPadReadbackFilter? _readbackFilter;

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
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _readbackFilter?.Dispose();
        _virtualController?.Dispose();
        _controllerProvider?.Dispose();
        _logger?.Information("Nebula Controller Mapper is exiting.");
        base.OnExit(e);
    }
}
