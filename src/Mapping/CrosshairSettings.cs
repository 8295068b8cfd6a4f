using System.Text.RegularExpressions;

namespace ControllerMapper.Mapping;

/// <summary>
/// The crosshair overlay's look. A plain (mutable) record struct: the settings page copies it,
/// changes one property and hands the copy back. Lengths are whole pixels.
/// </summary>
/// <param name="IsEnabled">Whether the overlay draws the crosshair.</param>
/// <param name="Style">The shape drawn.</param>
/// <param name="Color">Colour as <c>#RRGGBB</c> or <c>#AARRGGBB</c>.</param>
/// <param name="Size">Length of the whole cross, end to end.</param>
/// <param name="Thickness">Line width.</param>
/// <param name="Gap">Empty distance from the centre to each arm.</param>
/// <param name="Opacity">0..1.</param>
/// <param name="Outline">Draws a dark rim around the shapes.</param>
/// <param name="OffsetX">Shift right of the screen centre.</param>
/// <param name="OffsetY">Shift down of the screen centre.</param>
public record struct CrosshairSettings(
    bool IsEnabled,
    CrosshairStyle Style,
    string Color,
    float Size,
    float Thickness,
    float Gap,
    float Opacity,
    bool Outline,
    float OffsetX,
    float OffsetY)
{
    /// <summary>Off; a lime outlined cross once it is switched on.</summary>
    public static CrosshairSettings Default { get; } =
        new(false, CrosshairStyle.Cross, "#00FF00", 20f, 2f, 4f, 1f, true, 0f, 0f);

    /// <summary>True for <c>#RRGGBB</c> and <c>#AARRGGBB</c> hex colours.</summary>
    public static bool IsColor(string? value) =>
        value is not null && Regex.IsMatch(value, "^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$");

    /// <summary>
    /// Rounds lengths to whole pixels and opacity to hundredths and clamps them (size 2..200,
    /// thickness 1..20, gap 0..50, opacity 0.1..1, offsets ±500), so equal results compare equal.
    /// An unknown style or colour, or a non-finite value, takes the default's.
    /// </summary>
    public readonly CrosshairSettings Normalized() => this with
    {
        Style = Enum.IsDefined(Style) ? Style : Default.Style,
        Color = IsColor(Color) ? Color.ToUpperInvariant() : Default.Color,
        Size = Pixels(Size, 2f, 200f, Default.Size),
        Thickness = Pixels(Thickness, 1f, 20f, Default.Thickness),
        Gap = Pixels(Gap, 0f, 50f, Default.Gap),
        Opacity = float.IsFinite(Opacity) ? Math.Clamp(MathF.Round(Opacity, 2), 0.1f, 1f) : Default.Opacity,
        OffsetX = Pixels(OffsetX, -500f, 500f, Default.OffsetX),
        OffsetY = Pixels(OffsetY, -500f, 500f, Default.OffsetY),
    };

    private static float Pixels(float value, float min, float max, float fallback) =>
        float.IsFinite(value) ? Math.Clamp(MathF.Round(value), min, max) : fallback;
}
