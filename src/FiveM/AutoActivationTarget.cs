namespace ControllerMapper.FiveM;

/// <summary>
/// The name a game is shown under. FiveM runs the game in a process named after the game build
/// (for example "FiveM_b3095_GTAProcess"), so every FiveM process is shown, and matched, as
/// "FiveM"; any other process keeps its own name.
/// </summary>
public static class AutoActivationTarget
{
    private const string FiveM = "FiveM";

    public static string DisplayName(string processName)
    {
        var name = processName.Trim();
        // "FiveM_GTAProcess" (the default build) has both the prefix and the suffix.
        return string.Equals(name, FiveM, StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(FiveM + "_", StringComparison.OrdinalIgnoreCase) && name.EndsWith("_GTAProcess", StringComparison.OrdinalIgnoreCase)
                ? FiveM
                : name;
    }
}
