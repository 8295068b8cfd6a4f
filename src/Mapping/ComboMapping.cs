using System.Text.Json.Serialization;
using ControllerMapper.Input;
using ControllerMapper.Input.Desktop;

namespace ControllerMapper.Mapping;

/// <summary>
/// Two parts held together drive one output. Each part is a controller button or, when its
/// desktop input is set, a keyboard key or mouse button; a side with a desktop input ignores its
/// button.
/// </summary>
public readonly record struct ComboMapping(
    Guid Id,
    ControllerButtons FirstInput,
    ControllerButtons SecondInput,
    MappingOutput Output,
    DesktopInput? FirstDesktop = null,
    DesktopInput? SecondDesktop = null)
{
    /// <summary>The desktop inputs of the sides that have one.</summary>
    [JsonIgnore]
    public IEnumerable<DesktopInput> DesktopInputs => new[] { FirstDesktop, SecondDesktop }.OfType<DesktopInput>();

    /// <summary>
    /// A desktop part must be held and released: the wheel has no release, and left click stays
    /// the user's own.
    /// </summary>
    public static bool IsValidDesktopPart(DesktopInput input) =>
        input.IsValid
        && !input.IsWheel
        && !(input.Kind == DesktopInputKind.MouseButton && input.Button == Mouse.MouseButton.Left);
}
