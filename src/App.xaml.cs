using System.Windows;

using ControllerMapper.Input;
using ControllerMapper.Services.Logging;

namespace ControllerMapper;

/// <summary>
/// The start: creates the app's services and main window, and disposes them on exit.
/// </summary>
public partial class App
{
    private FileAppLogger? _logger;
    private CompositeControllerProvider? _controllerProvider;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _logger = new FileAppLogger();
        _logger.Information("Nebula Controller Mapper is starting.");
        _controllerProvider = new CompositeControllerProvider(_logger);
        _controllerProvider.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _controllerProvider?.Dispose();
        _logger?.Information("Nebula Controller Mapper is exiting.");
        base.OnExit(e);
    }
}
