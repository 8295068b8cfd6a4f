namespace ControllerMapper.Input.HidHide;

/// <summary>
/// The HidHide driver's device blacklist, application whitelist and active flag, as
/// HidHideCoordinator changes them.
/// </summary>
public interface IHidHideControl
{
    /// <summary>
    /// Whether the control device can be opened right now.
    /// </summary>
    HidHideAvailability Availability { get; }

    IReadOnlyList<string> GetBlacklist();

    void SetBlacklist(IEnumerable<string> deviceInstancePaths);

    IReadOnlyList<string> GetWhitelist();

    void SetWhitelist(IEnumerable<string> applicationPaths);

    bool GetActive();

    void SetActive(bool active);
}
