namespace ControllerMapper.Mapping;

/// <summary>
/// Mouse motion driving a virtual controller stick. Target.Off disables the behaviour.
/// </summary>
public record struct MouseStickMapping(
    MouseStickTarget Target, // Off = disabled
    float FullSpeed,         // edge pixels/real second, default 1200 px/s, clamped to 100..10000
    float AntiDeadzone,      // fraction of full magnitude reachable by a tiny stick deflection; 0..0.5, default 0.15
    float SmoothingMilliseconds, // tau in ms; 0 disables, default 25, clamped to 0..200
    bool InvertY,
    bool LockCursor)
{
    public bool IsEnabled => Target != MouseStickTarget.Off;

    /// <summary>
    /// The default target is Off, so a side does nothing until a target is chosen.
    /// </summary>
    public static MouseStickMapping Default { get; } =
        new(MouseStickTarget.Off, 1200f, 0.15f, 25f, false, false);

    /// <summary>
    /// Brings stored values into range, while InvertY and LockCursor pass through unchanged.
    /// Non-finite values take the default, because clamping would pass NaN straight through. A
    /// FullSpeed of 50 becomes 100 and 20000 becomes 10000.
    /// </summary>
    public MouseStickMapping Normalized()
    {
        var normalized = this;
        // An undefined target turns the mapping off instead of driving an unknown output.
        normalized = normalized with { Target = Enum.IsDefined(Target) ? Target : MouseStickTarget.Off };
        normalized = normalized with
        {
            FullSpeed = float.IsFinite(FullSpeed) ? Math.Clamp(FullSpeed, 100f, 10000f) : Default.FullSpeed,
        };
        normalized = normalized with
        {
            AntiDeadzone = float.IsFinite(AntiDeadzone) ? Math.Clamp(AntiDeadzone, 0f, 0.5f) : Default.AntiDeadzone,
        };
        normalized = normalized with
        {
            SmoothingMilliseconds = float.IsFinite(SmoothingMilliseconds)
                ? Math.Clamp(SmoothingMilliseconds, 0f, 200f)
                : Default.SmoothingMilliseconds,
        };
        return normalized;
    }
}
