namespace ControllerMapper.Mapping;

using ControllerMapper.Localization;

/// <summary>
/// One entry in a pad axis picker: which axis, and the localisation key
/// for its display name.
/// </summary>
public sealed record PadAxisChoice(PadAxis Axis, string Key)
    : ILocalizedItem
{
    /// <summary>
    /// Resolved through Localizer on every read rather than stored in the record.
    /// </summary>
    string ILocalizedItem.DisplayText => Localizer.T(Key);
}
