using ControllerMapper.Input;

namespace ControllerMapper.VirtualController;

/// <summary>
/// Immutable snapshot of what the emulated pad should show right now.
/// No raw button indices — everything's mapped to <see cref="ControllerButtons"/> upstream.
/// </summary>
public readonly record struct VirtualPadState(
    ControllerButtons Buttons,
    float LeftStickX,
    float LeftStickY,
    float RightStickX,
    float RightStickY,
    float LeftTrigger,
    float RightTrigger)
{
    /// <summary>
    /// All buttons released, sticks centred and triggers at zero; one shared instance, since the
    /// struct is immutable.
    /// </summary>
    public static VirtualPadState Neutral { get; } = new(ControllerButtons.None, 0f, 0f, 0f, 0f, 0f, 0f);
}
