namespace ControllerMapper.Input.HidHide;

/// <summary>
/// The result of opening the HidHide control device.
/// </summary>
public enum HidHideAvailability
{
    Ready,
    AccessDenied,
    NotInstalled
}
