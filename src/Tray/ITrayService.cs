namespace ControllerMapper.Tray;

/// <summary>
/// Minimise to the notification area: when on, minimising hides the window behind a tray icon
/// that brings it back. A failed switch throws an exception whose message can be shown.
/// </summary>
public interface ITrayService
{
    event EventHandler? StateChanged;

    bool IsEnabled { get; }

    string StatusMessage { get; }

    void SetEnabled(bool enabled);
}
