namespace ControllerMapper.Mapping;

/// <summary>
/// The right stick moving the cursor.
/// </summary>
/// <param name="IsEnabled">Whether the stick moves the cursor.</param>
/// <param name="SensitivityX">Pixels per second at full deflection, horizontally.</param>
/// <param name="SensitivityY">Pixels per second at full deflection, vertically.</param>
/// <param name="Deadzone">Round dead zone as a share of the stick's length, below 1.</param>
/// <param name="Smoothing">Share of the gap to the target speed left after each 8 ms; 0 is instant, below 1.</param>
/// <param name="ResponseCurve">Exponent applied to the deflection: 1 is linear, 2 quadratic.</param>
public readonly record struct StickMouseMapping(
    bool IsEnabled,
    float SensitivityX,
    float SensitivityY,
    float Deadzone,
    float Smoothing,
    float ResponseCurve)
{
    /// <summary>The right stick's start: on, linear.</summary>
    public static StickMouseMapping Default { get; } = new(true, 1200f, 900f, 0.15f, 0.25f, 1f);

    /// <summary>
    /// Clamps each value to the range the cursor maths needs: sensitivity 0..20000, dead zone and
    /// smoothing 0..0.95, curve 0.25..3. A non-finite value takes the default.
    /// </summary>
    public StickMouseMapping Normalized() => this with
    {
        SensitivityX = Clamp(SensitivityX, 0f, 20000f, Default.SensitivityX),
        SensitivityY = Clamp(SensitivityY, 0f, 20000f, Default.SensitivityY),
        Deadzone = Clamp(Deadzone, 0f, 0.95f, Default.Deadzone),
        Smoothing = Clamp(Smoothing, 0f, 0.95f, Default.Smoothing),
        ResponseCurve = Clamp(ResponseCurve, 0.25f, 3f, Default.ResponseCurve),
    };

    private static float Clamp(float value, float min, float max, float fallback) =>
        float.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
}
