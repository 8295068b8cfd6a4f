namespace ControllerMapper.Mapping;

/// <summary>
/// What the gesture interpreter saw a button do.
/// </summary>
public enum ButtonGestureEventKind
{
    /// <summary>A short press that was not followed by a second one in time.</summary>
    Tap,
    /// <summary>The press has lasted the hold threshold.</summary>
    HoldStarted,
    /// <summary>A press that had started a hold ended.</summary>
    HoldReleased,
    /// <summary>A second short press inside the double-tap window.</summary>
    DoubleTap,
}
