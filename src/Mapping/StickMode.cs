namespace ControllerMapper.Mapping;

/// <summary>
/// What a stick drives: nothing, four keys or the mouse cursor.
/// </summary>
public enum StickMode
{
    Off,
    Keys,
    Mouse,
}
