namespace ControllerMapper.Input;

/// <summary>
/// One backend's state as shown on the devices page. Message stays in English for the log; the
/// state text is looked up again on every read, so it follows a language change.
/// </summary>
public sealed record ControllerBackendStatus(
    string Name,
    ControllerBackendState State,
    string? Message,
    int ConnectedCount)
{
    public string StateDisplayName => Localization.Localizer.T($"Backend.State.{State}");
}
