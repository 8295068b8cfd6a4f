using System.Windows.Input;
using ControllerMapper.Input;

namespace ControllerMapper.Mapping;

/// <summary>
/// Pressing the button holds the key for a fixed time (20 to 2000 ms once normalised), whatever
/// the button does meanwhile.
/// </summary>
public readonly record struct KeySequenceMapping(
    Guid Id,
    ControllerButtons Input,
    Key Key,
    int HoldDurationMilliseconds);
