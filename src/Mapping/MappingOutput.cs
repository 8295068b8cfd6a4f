using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Windows.Input;
using ControllerMapper.Input;
using ControllerMapper.Localization;

namespace ControllerMapper.Mapping;

/// <summary>
/// What a single input drives: a key, a combo of keys, a mouse action, another
/// controller button or stick, a macro, a radial menu or a profile action.
/// </summary>
/// <param name="Kind">Selects the kind of output this represents.</param>
/// <param name="Key">The key to send for a <see cref="MappingOutputKind.Keyboard"/> output.</param>
/// <param name="PadButton">The button to send for a <see cref="MappingOutputKind.ControllerButton"/> output.</param>
/// <param name="Modifiers">The modifiers held while sending for a <see cref="MappingOutputKind.Keyboard"/> output.</param>
/// <param name="Behavior">How holding the input drives the output; see <see cref="OutputBehavior"/>.</param>
/// <param name="Rate">Repeat speed for <see cref="OutputBehavior.Turbo"/>, presses per second; zero uses the default.</param>
/// <param name="MacroId">The macro a <see cref="MappingOutputKind.Macro"/> output runs.</param>
/// <param name="Axis">The stick a <see cref="MappingOutputKind.ControllerAxis"/> output deflects.</param>
/// <param name="MenuId">The menu a <see cref="MappingOutputKind.RadialMenu"/> output opens.</param>
public readonly record struct MappingOutput(MappingOutputKind Kind, Key Key = Key.None,
    ControllerButtons PadButton = ControllerButtons.None, ModifierKeys Modifiers = ModifierKeys.None,
    OutputBehavior Behavior = OutputBehavior.Press, int Rate = 0,
    Guid MacroId = default, PadAxis Axis = PadAxis.None, Guid MenuId = default)
{
    /// <summary>Modifiers that may be recorded: Ctrl, Alt, Shift and Win.</summary>
    private const ModifierKeys AllModifiers = ModifierKeys.Control | ModifierKeys.Alt
        | ModifierKeys.Shift | ModifierKeys.Windows;

    /// <summary>The mapping output that sends nothing.</summary>
    public static MappingOutput Disabled { get; } = new(MappingOutputKind.Disabled, Key.None);

    /// <summary>Output that presses a controller button.</summary>
    public static MappingOutput ForPadButton(ControllerButtons button)
        => new(MappingOutputKind.ControllerButton, Key.None, button);

    /// <summary>Output that deflects the given stick.</summary>
    public static MappingOutput ForPadAxis(PadAxis axis)
        => new(MappingOutputKind.ControllerAxis, Key.None, Axis: axis);

    /// <summary>
    /// The repeat rate for turbo, clamped to 2 to 30, falling back to 10 per second
    /// when unset.
    /// </summary>
    [JsonIgnore]
    public int EffectiveRate => Rate > 0 ? Math.Clamp(Rate, 2, 30) : 10;

    /// <summary>Whether the output is a usable assignment of its kind.</summary>
    [JsonIgnore]
    public bool IsValid => Kind switch
    {
        // Inherit is never a concrete mapping.
        MappingOutputKind.Inherit => false,
        MappingOutputKind.Disabled => true,
        MappingOutputKind.Keyboard => Key is not Key.None && Enum.IsDefined(Key) && (Modifiers & ~AllModifiers) == 0,
        MappingOutputKind.ControllerButton => ControllerInputCatalog.IsMappableButton(PadButton),
        MappingOutputKind.ControllerAxis => PadAxes.IsSingle(Axis),
        MappingOutputKind.Macro => MacroId != Guid.Empty,
        MappingOutputKind.RadialMenu => MenuId != Guid.Empty,
        _ => Enum.IsDefined(Kind),
    } && Enum.IsDefined(Behavior);

    /// <summary>The output's modifier keys and key joined with <c>+</c>.</summary>
    [JsonIgnore]
    public string KeyLabel
    {
        get
        {
            // The capacity covers all four modifiers plus the key.
            var parts = new List<string>(5);
            // Modifiers always appear in the fixed order Ctrl, Shift, Alt, Win, whatever order the
            // flags were set in. Control|Shift with Key.A gives the localized form of
            // Ctrl+Shift+A.
            if ((Modifiers & ModifierKeys.Control) != 0) parts.Add(Localizer.T("Key.Mod.Ctrl"));
            if ((Modifiers & ModifierKeys.Shift) != 0) parts.Add(Localizer.T("Key.Mod.Shift"));
            if ((Modifiers & ModifierKeys.Alt) != 0) parts.Add(Localizer.T("Key.Mod.Alt"));
            if ((Modifiers & ModifierKeys.Windows) != 0) parts.Add(Localizer.T("Key.Mod.Win"));
            // The key always comes last. It is added even when it is Key.None, so the label always
            // has at least one part.
            parts.Add(KeyDisplayName(Key));
            return string.Join("+", parts);
        }
    }

    /// <summary>
    /// Resolves a recorded macro id to its name, or null when it no longer exists. The
    /// app wires this to the macro library; unset, every macro shows as missing.
    /// </summary>
    public static Func<Guid, string?> MacroNameResolver { get; set; } = _ => null;

    /// <summary>
    /// Resolves a recorded radial menu id to its name, or null when it no longer
    /// exists. The app wires this to the menu library; unset, every menu shows as
    /// missing.
    /// </summary>
    public static Func<Guid, string?> RadialNameResolver { get; set; } = _ => null;

    /// <summary>
    /// Human-readable summary of the output, with the turbo, repeat, toggle or loop
    /// behaviour added where it applies.
    /// </summary>
    public string DisplayName
    {
        get
        {
            // A keyboard output without a key asks for one instead of naming Key.None. Inherit,
            // Disabled and any kind not listed here all read as not assigned.
            string what = Kind switch
            {
                MappingOutputKind.Keyboard => Key == Key.None ? Localizer.T("Output.ChooseKey")
                    : Localizer.F("Output.Key", KeyLabel),
                MappingOutputKind.LeftMouseButton => Localizer.T("Output.Mouse.Left"),
                MappingOutputKind.RightMouseButton => Localizer.T("Output.Mouse.Right"),
                MappingOutputKind.MiddleMouseButton => Localizer.T("Output.Mouse.Middle"),
                MappingOutputKind.XButton1 => Localizer.T("Output.Mouse.X1"),
                MappingOutputKind.XButton2 => Localizer.T("Output.Mouse.X2"),
                MappingOutputKind.WheelUp => Localizer.T("Output.WheelUp"),
                MappingOutputKind.WheelDown => Localizer.T("Output.WheelDown"),
                MappingOutputKind.Macro => MacroNameResolver(MacroId) is { } name
                    ? Localizer.F("Output.Macro", name) : Localizer.T("Output.MacroMissing"),
                MappingOutputKind.ControllerButton => Localizer.F("Output.PadButton", ControllerInputCatalog.DisplayName(PadButton)),
                MappingOutputKind.ControllerAxis => Localizer.F("Output.PadAxis", PadAxes.DisplayName(Axis)),
                MappingOutputKind.NextProfile => Localizer.T("Output.NextProfile"),
                MappingOutputKind.PreviousProfile => Localizer.T("Output.PreviousProfile"),
                MappingOutputKind.ToggleCrosshair => Localizer.T("Output.ToggleCrosshair"),
                MappingOutputKind.RadialMenu => RadialNameResolver(MenuId) is { } menu
                    ? Localizer.F("Output.RadialMenu", menu) : Localizer.T("Output.RadialMissing"),
                _ => Localizer.T("Output.NotAssigned"),
            };
            // The macro arms must stay ahead of the general ones. That way a macro gets repeat or
            // loop wording, with no rate, instead of the turbo or toggle text. Other kinds show
            // their behaviour only when SupportsBehavior allows it, and Press adds nothing.
            return Behavior switch
            {
                OutputBehavior.Turbo when Kind == MappingOutputKind.Macro => Localizer.F("Output.MacroRepeat", what),
                OutputBehavior.Turbo when MappingOutputKinds.SupportsBehavior(Kind) => Localizer.F("Output.Turbo", what, EffectiveRate),
                OutputBehavior.Toggle when Kind == MappingOutputKind.Macro => Localizer.F("Output.MacroLoop", what),
                OutputBehavior.Toggle when MappingOutputKinds.SupportsBehavior(Kind) => Localizer.F("Output.Toggle", what),
                _ => what,
            };
        }
    }

    /// <summary>
    /// Readable name of a key; keys whose enum name is unclear are given names
    /// explicitly.
    /// </summary>
    public static string KeyDisplayName(Key key)
    {
        // The first matching arm wins. The number pad and digit arms rely on NumPad0 to NumPad9
        // and D0 to D9 being consecutive in the enum. NumPad5 gives "Num 5" and D7 gives "7".
        // Every other key tries the active layout first and then falls back to the enum name.
        return key switch
        {
            >= Key.NumPad0 and <= Key.NumPad9 => "Num " + (key - Key.NumPad0),
            Key.Multiply => "Num *",
            Key.Add => "Num +",
            Key.Subtract => "Num -",
            Key.Divide => "Num /",
            Key.Decimal => "Num .",
            Key.D0 or Key.D1 or Key.D2 or Key.D3 or Key.D4 or Key.D5 or Key.D6 or Key.D7 or Key.D8 or Key.D9
                => ((char)('0' + (key - Key.D0))).ToString(),
            Key.Scroll => "Scroll Lock",
            Key.NumLock => "Num Lock",
            Key.Apps => "Menu",
            Key.LWin => "Left Win",
            Key.RWin => "Right Win",
            Key.RightCtrl => "Right Ctrl",
            Key.RightShift => "Right Shift",
            Key.LeftAlt => "Left Alt",
            Key.RightAlt => "Right Alt",
            Key.Escape => "Esc",
            Key.Space => Localizer.T("Key.Space"),
            Key.Return => "Enter",
            Key.Back => "Backspace",
            Key.CapsLock => "Caps Lock",
            Key.PageUp => "Page Up",
            Key.Next => "Page Down",
            Key.Snapshot => "Print Screen",
            Key.LeftCtrl => Localizer.T("Key.LeftCtrl"),
            Key.LeftShift => Localizer.T("Key.LeftShift"),
            Key.CrSel => "CrSel",
            Key.ExSel => "ExSel",
            Key.Attn => "Attn",
            _ => LayoutCharacter(key) ?? key.ToString(),
        };
    }

    /// <summary>
    /// The symbols on OEM keys depend on the keyboard layout, so these are resolved
    /// from the active layout instead.
    /// </summary>
    private static string? LayoutCharacter(Key key)
    {
        // Only the listed OEM virtual keys are looked up. Every other key returns null so the
        // caller falls back to the enum name.
        int virtualKey = KeyInterop.VirtualKeyFromKey(key);
        short oemType = virtualKey is >= 0xBA and <= 0xC0 or >= 0xDB and <= 0xDF or 0xE2 ? (short)2 : (short)-1;
        if (oemType < 0) return null;

        // Map type 2 translates a virtual key to its unshifted character, or to zero when the
        // layout has none.
        uint result = MapVirtualKey((uint)virtualKey, 2);
        // The high bit marks the result as a dead key, combining only with a following one.
        uint chr = result & ~0x80000000u;
        // Zero, control characters and space are rejected, so those keys fall back to the enum
        // name.
        return chr is > 0x20 and < 0xFFFF ? ((char)chr).ToString() : null;
    }

    /// <summary>
    /// The wide entry point is named explicitly, so the Unicode variant is always bound.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")]
    private static extern uint MapVirtualKey(uint code, uint mapType);
}
