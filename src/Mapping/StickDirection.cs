namespace ControllerMapper.Mapping;

/// <summary>
/// One direction of a stick mapped to keys. The names are parsed from the view's tags.
/// </summary>
public enum StickDirection
{
    Up,
    Down,
    Left,
    Right,
}
