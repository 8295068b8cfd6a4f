using ControllerMapper.Input;
using ControllerMapper.VirtualController;

namespace ControllerMapper.Mapping;

/// <summary>
/// The mapping engine as the rest of the app sees it: it reads the chosen pad and drives keys,
/// mouse and the virtual pad from the configuration set here. Every setter normalises its value,
/// does nothing when the result is unchanged, and otherwise releases every held output and raises
/// <see cref="MappingsChanged"/> on the caller's thread.
/// </summary>
public interface IInputMapper
{
    /// <summary>Raised on the caller's thread after any setter changed the configuration.</summary>
    event EventHandler? MappingsChanged;

    /// <summary>Raised on the caller's thread when <see cref="IsEnabled"/> changes.</summary>
    event EventHandler? EnabledChanged;

    /// <summary>Raised on a thread-pool thread when <see cref="ActiveLayerId"/> changes.</summary>
    event EventHandler? ActiveLayerChanged;

    /// <summary>Raised on a thread-pool thread when a profile or crosshair shortcut output fires.</summary>
    event EventHandler<MapperShortcut>? ShortcutTriggered;

    /// <summary>Raised on a thread-pool thread when a radial menu opens, closes or changes slice.</summary>
    event EventHandler? RadialMenuChanged;

    /// <summary>Raised on the caller's thread when <see cref="ProUnlocked"/> changes.</summary>
    event EventHandler? ProUnlockedChanged;

    bool IsEnabled { get; }

    /// <summary>The shift layer in force, or null for the base mapping.</summary>
    Guid? ActiveLayerId { get; }

    bool ProUnlocked { get; }

    void SetEnabled(bool enabled);

    /// <summary>Chooses the physical pad to read; null reads none.</summary>
    void SetController(Guid? controllerId);

    void SetProUnlocked(bool unlocked);

    VirtualControllerType GetVirtualControllerType();

    void SetVirtualControllerType(VirtualControllerType type);

    /// <summary>Every catalogue button with its output, in catalogue order.</summary>
    IReadOnlyList<ControllerMapping> GetMappings();

    /// <summary>Throws ArgumentOutOfRangeException for a button outside the catalogue.</summary>
    void SetMapping(ControllerButtons input, MappingOutput output);

    StickKeyboardMapping GetLeftStickKeyboardMapping();

    void SetLeftStickKeyboardMapping(StickKeyboardMapping mapping);

    StickKeyboardMapping GetRightStickKeyboardMapping();

    void SetRightStickKeyboardMapping(StickKeyboardMapping mapping);

    StickMouseMapping GetRightStickMouseMapping();

    void SetRightStickMouseMapping(StickMouseMapping mapping);

    TriggerMapping GetLeftTriggerMapping();

    TriggerMapping GetRightTriggerMapping();

    void SetTriggerMappings(TriggerMapping leftTriggerMapping, TriggerMapping rightTriggerMapping);

    IReadOnlyList<ComboMapping> GetComboMappings();

    IReadOnlyList<KeySequenceMapping> GetKeySequenceMappings();

    IReadOnlyList<ButtonGestureMapping> GetButtonGestureMappings();

    /// <summary>A button ends up in at most one combo, key sequence or gesture, in that order of precedence.</summary>
    void SetAdvancedMappings(
        IEnumerable<ComboMapping> comboMappings,
        IEnumerable<KeySequenceMapping> keySequenceMappings,
        IEnumerable<ButtonGestureMapping>? buttonGestureMappings = null);

    GyroMapping GetGyroMapping();

    void SetGyroMapping(GyroMapping mapping);

    IReadOnlyList<Macro> GetMacros();

    void SetMacros(IEnumerable<Macro> macros);

    IReadOnlyList<ShiftLayer> GetShiftLayers();

    void SetShiftLayers(IEnumerable<ShiftLayer> layers);

    IReadOnlyList<RadialMenu> GetRadialMenus();

    void SetRadialMenus(IEnumerable<RadialMenu> menus);

    /// <summary>The open radial menu and its selected slice, or null when none is open.</summary>
    RadialMenuState? GetRadialMenuState();

    CrosshairSettings GetCrosshair();

    void SetCrosshair(CrosshairSettings settings);

    MouseStickMapping GetMouseStickMapping();

    void SetMouseStickMapping(MouseStickMapping mapping);

    /// <summary>The virtual stick position the mouse drives, −1..1 per axis.</summary>
    (float X, float Y) GetMouseStickPosition();

    IReadOnlyList<KeyboardMouseMapping> GetKeyboardMouseMappings();

    void SetKeyboardMouseMappings(IEnumerable<KeyboardMouseMapping> mappings);
}
