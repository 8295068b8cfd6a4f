using ControllerMapper.Input.Desktop;

namespace ControllerMapper.Mapping;

/// <summary>
/// A desktop key or mouse input rebound to an output. With <paramref name="KeepOriginal"/> the
/// original input still reaches the application; without it the input is swallowed.
/// </summary>
public sealed record KeyboardMouseMapping(
    Guid Id,
    DesktopInput Input,
    MappingOutput Output,
    bool KeepOriginal);
