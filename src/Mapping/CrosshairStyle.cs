namespace ControllerMapper.Mapping;

/// <summary>
/// The shape the crosshair overlay draws.
/// </summary>
public enum CrosshairStyle
{
    Cross,
    Dot,
    CrossDot,
    Circle,
}
