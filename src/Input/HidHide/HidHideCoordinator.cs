/*
 * Hides chosen game devices from other processes through the HidHide driver, keeps this
 * application on its whitelist so it still sees them, and can later reverse only its own changes.
 * Apply saves to a JSON state file which blacklist entries and whitelist path it added, plus the
 * driver's earlier active flag, and then pushes them to the driver. Undo reads that file, removes
 * only those entries, restores the flag and deletes the file. The file's existence is the applied
 * flag and the only state the two methods share.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace ControllerMapper.Input.HidHide;

public sealed class HidHideCoordinator
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint QueryDosDevice(string deviceName, StringBuilder targetPath, int max);

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly IHidHideControl _driver;
    private readonly string _statePath;
    private readonly string _applicationPath;

    public HidHideCoordinator(IHidHideControl driver, string statePath, string applicationPath)
    {
        _driver = driver;
        _statePath = statePath;
        _applicationPath = applicationPath;
    }

    public bool IsApplied => File.Exists(_statePath);

    public void Apply(IReadOnlyCollection<string> deviceInstancePaths)
    {
        // Undo runs first so that a previous session's additions are removed and the lists and
        // active flag read next show the state before this app changed them.
        Undo();
        var blacklist = _driver.GetBlacklist().ToList();
        var whitelist = _driver.GetWhitelist().ToList();
        // Only devices not already blacklisted (deduplicated case-insensitively) are recorded, and
        // the app path only if not already whitelisted, so Undo never removes entries that were
        // there before.
        var state = new AppliedState(
            deviceInstancePaths.Where(device => !blacklist.Contains(device, StringComparer.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            whitelist.Contains(_applicationPath, StringComparer.OrdinalIgnoreCase) ? [] : [_applicationPath],
            _driver.GetActive());
        Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
        // The state is saved before any driver change, so a failure partway still leaves a file
        // that Undo can use.
        File.WriteAllText(_statePath, JsonSerializer.Serialize(state, JsonOptions));
        _driver.SetWhitelist(whitelist.Concat(state.AddedWhitelist));
        _driver.SetBlacklist(blacklist.Concat(state.AddedBlacklist));
        _driver.SetActive(true);
    }

    public void Undo()
    {
        if (!File.Exists(_statePath)) return;
        // A file that deserializes to null counts as no additions with PreviousActive false, which
        // turns hiding off.
        var state = JsonSerializer.Deserialize<AppliedState>(File.ReadAllText(_statePath)) ?? new([], [], false);
        _driver.SetBlacklist(_driver.GetBlacklist().Where(device => !state.AddedBlacklist.Contains(device, StringComparer.OrdinalIgnoreCase)));
        _driver.SetWhitelist(_driver.GetWhitelist().Where(path => !state.AddedWhitelist.Contains(path, StringComparer.OrdinalIgnoreCase)));
        _driver.SetActive(state.PreviousActive);
        File.Delete(_statePath);
    }

    /// <summary>
    /// Example: for C:\Tools\app.exe, the drive C: is looked up with QueryDosDevice, and the device
    /// name it returns, such as \Device\HarddiskVolume3, is joined to \Tools\app.exe. If the lookup
    /// fails, the full DOS path is returned unchanged.
    /// </summary>
    public static string ToNtPath(string dosPath)
    {
        var fullPath = Path.GetFullPath(dosPath);
        var drive = fullPath[..2];
        var builder = new StringBuilder(260);
        if (QueryDosDevice(drive, builder, builder.Capacity) == 0) return fullPath;
        return builder + fullPath[2..];
    }

    private sealed record AppliedState(string[] AddedBlacklist, string[] AddedWhitelist, bool PreviousActive);
}
