using ControllerMapper.Mapping;
using ControllerMapper.Services.Logging;

namespace ControllerMapper.Profiles;

/// <summary>
/// Carries out the mapper's shortcut outputs: Next and Previous profile step through the profile
/// list, wrapping at its ends, and Toggle crosshair turns the crosshair on or off.
/// </summary>
public sealed class MapperShortcutHandler : IDisposable
{
    private readonly IInputMapper _mapper;
    private readonly IProfileManager _profileManager;
    private readonly IAppLogger _logger;

    public MapperShortcutHandler(IInputMapper mapper, IProfileManager profileManager, IAppLogger logger)
    {
        _mapper = mapper;
        _profileManager = profileManager;
        _logger = logger;
        _mapper.ShortcutTriggered += OnShortcutTriggered;
    }

    public void Dispose()
    {
        _mapper.ShortcutTriggered -= OnShortcutTriggered;
    }

    /// <summary>
    /// Raised on a thread-pool thread, so a failure is logged here: thrown on, it would end the
    /// app.
    /// </summary>
    private void OnShortcutTriggered(object? sender, MapperShortcut shortcut)
    {
        try
        {
            switch (shortcut)
            {
                case MapperShortcut.NextProfile:
                    Step(1);
                    break;
                case MapperShortcut.PreviousProfile:
                    Step(-1);
                    break;
                case MapperShortcut.ToggleCrosshair:
                    var crosshair = _mapper.GetCrosshair();
                    _mapper.SetCrosshair(crosshair with { IsEnabled = !crosshair.IsEnabled });
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"The shortcut {shortcut} failed.", ex);
        }
    }

    private void Step(int offset)
    {
        var profiles = _profileManager.GetProfiles();
        if (profiles.Count < 2)
        {
            return;
        }

        var index = profiles.ToList().FindIndex(profile => profile.IsActive);
        _profileManager.ActivateProfile(profiles[(index + offset + profiles.Count) % profiles.Count].Name);
    }
}
