namespace ControllerMapper.Mapping;

/// <summary>
/// How a shift button activates its layer. Hold is the zero value and the fallback.
/// </summary>
public enum ShiftLayerMode
{
    /// <summary>The layer is active while the shift button is held.</summary>
    Hold,
    /// <summary>Each press of the shift button switches the layer on or off.</summary>
    Toggle,
}
