namespace ControllerMapper.Mapping;

/// <summary>
/// A trigger pulled to at least <paramref name="Threshold"/> (0.05 to 1 of its travel) acts like a
/// button driving <paramref name="Output"/>.
/// </summary>
public readonly record struct TriggerMapping(MappingOutput Output, float Threshold)
{
    /// <summary>Drives nothing; the threshold is ready for when an output is chosen.</summary>
    public static TriggerMapping Default { get; } = new(MappingOutput.Disabled, 0.2f);

    /// <summary>
    /// Clamps the threshold to 0.05..1, a non-finite one taking the default, and turns an output
    /// that is not a usable assignment into Disabled.
    /// </summary>
    public TriggerMapping Normalized() => new(
        Output.IsValid ? Output : MappingOutput.Disabled,
        float.IsFinite(Threshold) ? Math.Clamp(Threshold, 0.05f, 1f) : Default.Threshold);
}
