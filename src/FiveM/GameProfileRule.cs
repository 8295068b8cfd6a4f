namespace ControllerMapper.FiveM;

/// <summary>
/// Links a process, named without its extension, to the profile that is activated while one of
/// its windows has the focus. Two rules are equal when all three values match.
/// </summary>
public sealed record GameProfileRule(
    Guid Id,
    string ProcessName,
    string ProfileName);
