namespace ControllerMapper.Input;

/// <summary>
/// Which reader a pad comes from.
/// </summary>
public enum ControllerKind
{
    Unknown,
    XInput,
    SdlGamepad,
}
