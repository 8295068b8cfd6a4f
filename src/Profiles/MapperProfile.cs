/*
 * Describes one mapping profile as an immutable record: the version, name, button mappings,
 * left-stick keyboard and right-stick mouse mappings are required, and all other features are
 * optional.
 */
namespace ControllerMapper.Profiles;

using Mapping;
using VirtualController;

/// <summary>
/// Omitted features stay null and the virtual controller stays Off; the generated equality compares
/// array members by reference, not by content.
/// </summary>
public sealed record MapperProfile(
    int Version,
    string Name,
    ControllerMapping[] Mappings,
    StickKeyboardMapping LeftStickKeyboard,
    StickMouseMapping RightStickMouse,
    ComboMapping[]? ComboMappings = null,
    KeySequenceMapping[]? KeySequenceMappings = null,
    TriggerMapping? LeftTriggerMapping = null,
    TriggerMapping? RightTriggerMapping = null,
    ButtonGestureMapping[]? ButtonGestureMappings = null,
    StickKeyboardMapping? RightStickKeyboard = null,
    VirtualControllerType VirtualController = VirtualControllerType.Off,
    ShiftLayer[]? ShiftLayers = null,
    Macro[]? Macros = null,
    GyroMapping? Gyro = null,
    KeyboardMouseMapping[]? KeyboardMouseMappings = null,
    MouseStickMapping? MouseStick = null,
    CrosshairSettings? Crosshair = null,
    RadialMenu[]? RadialMenus = null);
