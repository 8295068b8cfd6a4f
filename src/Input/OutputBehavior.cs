namespace ControllerMapper.Input;

/// <summary>
/// How holding an input drives its output. Press is the plain behaviour and the default.
/// </summary>
public enum OutputBehavior
{
    /// <summary>The output is down exactly while the input is held.</summary>
    Press,
    /// <summary>The output repeats at the output's rate while the input is held.</summary>
    Turbo,
    /// <summary>Each press flips the output on or off; releases are ignored.</summary>
    Toggle,
}
