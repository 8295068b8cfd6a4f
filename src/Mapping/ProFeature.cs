namespace ControllerMapper.Mapping;

/// <summary>
/// A Pro-gated feature. The names form the localisation keys <c>Pro.Feature.{name}</c>.
/// </summary>
public enum ProFeature
{
    GyroAiming,
    ShiftLayers,
    Macros,
    TurboToggle,
    KeyboardMouseInput,
    MouseToJoystick,
    RadialMenus,
    Crosshair,
}
