using System.IO;

using ControllerMapper.Services.Logging;
using ControllerMapper.Tray;

namespace ControllerMapper.Tests.Tray;

public sealed class TrayServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "cm-tray-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The folder may never have been created.
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Every service shares the folder, so a new one reads what an earlier one saved.
    /// </summary>
    private TrayService NewService() => new(new FileAppLogger(Path.Combine(_folder, "test.log")), _folder);

    [Fact]
    public void TheSwitchSurvivesARestartAndAnUnreadableFileLeavesItOff()
    {
        TrayService service = NewService();
        string offText = service.StatusMessage;

        service.SetEnabled(true);

        TrayService restarted = NewService();
        Assert.True(restarted.IsEnabled);
        Assert.NotEqual(offText, restarted.StatusMessage);

        // An unreadable tray.json leaves the switch off rather than throwing.
        File.WriteAllText(Path.Combine(_folder, "tray.json"), "{ not json");
        Assert.False(NewService().IsEnabled);
    }
}
