namespace ControllerMapper.Input.Desktop;

/// <summary>
/// Watches the desktop's keyboard and mouse buttons system-wide, and can pin the cursor.
/// </summary>
public interface IDesktopInputHook
{
    /// <summary>
    /// Called on the hook thread for each key or mouse button going down or up (a wheel notch comes
    /// as a press). It must not block; returning true swallows the event.
    /// </summary>
    Func<DesktopInput, bool, bool>? Handler { get; set; }

    /// <summary>Pins the cursor where it is while true.</summary>
    bool LockCursor { get; set; }

    /// <summary>Installs or removes the keyboard and mouse hooks; (false, false) removes both.</summary>
    void Configure(bool keyboard, bool mouse);
}
