using System.Windows.Input;

namespace ControllerMapper.Hotkeys;

/// <summary>
/// One system-wide key that opens the app's window or puts it away. Failed calls throw
/// exceptions whose messages can be shown.
/// </summary>
public interface IGlobalHotkeyService
{
    event EventHandler? StateChanged;

    bool IsEnabled { get; }

    /// <summary>The key, also while the hotkey is off, so that it is never mapped away.</summary>
    Key Hotkey { get; }

    string HotkeyDisplayName { get; }

    string StatusMessage { get; }

    void SetEnabled(bool enabled);

    void SetHotkey(Key key);
}
