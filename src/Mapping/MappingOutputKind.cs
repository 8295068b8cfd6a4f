namespace ControllerMapper.Mapping;

/// <summary>
/// What kind of output an input drives. Disabled is the zero value, so a default
/// <see cref="MappingOutput"/> sends nothing. The order of pickers comes from
/// <see cref="MappingOutputKinds.ForButtons"/>, not from these values.
/// </summary>
public enum MappingOutputKind
{
    /// <summary>Sends nothing; this is what "unassigned" means everywhere.</summary>
    Disabled,
    /// <summary>In a shift layer: use the base mapping of the button.</summary>
    Inherit,
    Keyboard,
    LeftMouseButton,
    RightMouseButton,
    MiddleMouseButton,
    XButton1,
    XButton2,
    WheelUp,
    WheelDown,
    Macro,
    RadialMenu,
    ControllerButton,
    ControllerAxis,
    NextProfile,
    PreviousProfile,
    ToggleCrosshair,
}
