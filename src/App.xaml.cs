using System.Windows;

using ControllerMapper.Services.Logging;

namespace ControllerMapper;

/// <summary>
/// The start: creates the app's services and main window, and disposes them on exit.
/// </summary>
public partial class App
{
    private FileAppLogger? _logger;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _logger = new FileAppLogger();
        _logger.Information("Nebula Controller Mapper is starting.");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _logger?.Information("Nebula Controller Mapper is exiting.");
        base.OnExit(e);
    }
}
