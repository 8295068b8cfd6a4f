namespace ControllerMapper.FiveM;

/// <summary>The name a game is shown under: its process name, without the .exe extension.</summary>
public static class AutoActivationTarget
{
    public static string DisplayName(string processName) => processName;
}
