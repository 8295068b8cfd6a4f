using System.IO;
using System.Windows.Input;

using ControllerMapper.Hotkeys;
using ControllerMapper.Services.Logging;

namespace ControllerMapper.Tests.Hotkeys;

public sealed class GlobalHotkeyServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "cm-hotkey-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, recursive: true);
    }

    private GlobalHotkeyService NewService() => new(new FileAppLogger(Path.Combine(_folder, "test.log")), _folder);

    [Fact]
    public void TheSwitchAndTheKeySurviveARestart()
    {
        GlobalHotkeyService service = NewService();
        int changes = 0;
        service.StateChanged += (_, _) => changes++;

        service.SetEnabled(true);
        service.SetHotkey(Key.F9);

        GlobalHotkeyService restarted = NewService();
        // One StateChanged per setter: the switch and the key.
        Assert.Equal(2, changes);
        Assert.True(restarted.IsEnabled);
        Assert.Equal(Key.F9, restarted.Hotkey);
        Assert.Contains("F9", restarted.StatusMessage);
    }

    [Fact]
    public void AModifierAloneIsRefusedAndTheKeyStays()
    {
        GlobalHotkeyService service = NewService();
        Key before = service.Hotkey;

        ArgumentException refused = Assert.Throws<ArgumentException>(() => service.SetHotkey(Key.LeftCtrl));

        // The message names the key in readable form, "Left Ctrl" rather than the enum name.
        Assert.Contains("Left Ctrl", refused.Message);
        Assert.Equal(before, service.Hotkey);
        // The refused key is not saved either, so a new service still loads the earlier one.
        Assert.Equal(before, NewService().Hotkey);
    }
}
