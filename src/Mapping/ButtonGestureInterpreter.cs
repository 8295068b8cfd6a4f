namespace ControllerMapper.Mapping;

/// <summary>
/// Reads tap, hold and double-tap from one button's state, fed every poll. A press lasting the hold
/// threshold starts a hold, which ends with the release. A short press is a tap once the double-tap
/// window after its release runs out, or at once when the mapping has no double-tap output; a second
/// short press inside the window is a double tap instead.
/// </summary>
public sealed class ButtonGestureInterpreter
{
    private static readonly ButtonGestureEventKind[] NoEvents = Array.Empty<ButtonGestureEventKind>();

    private readonly double _holdThresholdMilliseconds;
    private readonly double _doubleTapWindowMilliseconds;
    private readonly bool _waitsForDoubleTap;
    private GestureState _state;
    private double _pressedAt;
    private double _releasedAt;
    private bool _isSecondPress;

    public ButtonGestureInterpreter(ButtonGestureMapping mapping)
    {
        // The same limits the mapper normalizes to, kept here for mappings built elsewhere.
        _holdThresholdMilliseconds = Math.Clamp(mapping.HoldThresholdMilliseconds, 150, 2000);
        _doubleTapWindowMilliseconds = Math.Clamp(mapping.DoubleTapWindowMilliseconds, 120, 800);
        _waitsForDoubleTap = mapping.DoubleTapOutput.Kind != MappingOutputKind.Disabled;
    }

    /// <summary>
    /// Called every poll, also while the button does not change, so a tap is reported when its
    /// window runs out.
    /// </summary>
    public IEnumerable<ButtonGestureEventKind> Update(bool isPressed, double nowMilliseconds)
    {
        switch (_state)
        {
            case GestureState.Idle when isPressed:
                StartPress(nowMilliseconds, isSecondPress: false);
                return NoEvents;
            case GestureState.Pressed when isPressed:
                if (nowMilliseconds - _pressedAt < _holdThresholdMilliseconds)
                {
                    return NoEvents;
                }

                _state = GestureState.Holding;
                // A second press held long still counts its first press as a tap.
                return _isSecondPress
                    ? new[] { ButtonGestureEventKind.Tap, ButtonGestureEventKind.HoldStarted }
                    : new[] { ButtonGestureEventKind.HoldStarted };
            case GestureState.Pressed:
                if (_isSecondPress)
                {
                    _state = GestureState.Idle;
                    return new[] { ButtonGestureEventKind.DoubleTap };
                }

                if (!_waitsForDoubleTap)
                {
                    _state = GestureState.Idle;
                    return new[] { ButtonGestureEventKind.Tap };
                }

                _state = GestureState.WaitingForSecondTap;
                _releasedAt = nowMilliseconds;
                return NoEvents;
            case GestureState.Holding when !isPressed:
                _state = GestureState.Idle;
                return new[] { ButtonGestureEventKind.HoldReleased };
            case GestureState.WaitingForSecondTap:
                if (nowMilliseconds - _releasedAt > _doubleTapWindowMilliseconds)
                {
                    // The window ran out: the first press was a tap, and a press arriving in this
                    // same poll starts afresh.
                    _state = GestureState.Idle;
                    if (isPressed)
                    {
                        StartPress(nowMilliseconds, isSecondPress: false);
                    }

                    return new[] { ButtonGestureEventKind.Tap };
                }

                if (isPressed)
                {
                    StartPress(nowMilliseconds, isSecondPress: true);
                }

                return NoEvents;
            default:
                return NoEvents;
        }
    }

    /// <summary>Returns to idle and forgets any press, hold or pending tap.</summary>
    public void Reset()
    {
        _state = GestureState.Idle;
        _isSecondPress = false;
    }

    private void StartPress(double nowMilliseconds, bool isSecondPress)
    {
        _state = GestureState.Pressed;
        _pressedAt = nowMilliseconds;
        _isSecondPress = isSecondPress;
    }

    private enum GestureState
    {
        Idle,
        Pressed,
        Holding,
        WaitingForSecondTap
    }
}
