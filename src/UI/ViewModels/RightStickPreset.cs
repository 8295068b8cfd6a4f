using ControllerMapper.Localization;
using ControllerMapper.Mapping;

namespace ControllerMapper.UI.ViewModels;

/// <summary>
/// One named right-stick feel preset.
///
///   - <see cref="Name"/> is the canonical identifier. It is the basis for
///     the localized display name.
///   - <see cref="Description"/> is the description text.
///   - <see cref="DisplayName"/> is the localized display string, looked up
///     under the key <c>Preset.&lt;NoSpacesInName&gt;</c>
///     (e.g. <c>Preset.SlowTrickshot</c>).
///
/// The logic that matches a configured StickMouseMapping back to a preset
/// reads (SensitivityX, SensitivityY, Deadzone, Smoothing, ResponseCurve)
/// only — never the display name — so the result does not depend on the
/// UI language.
/// </summary>
public sealed record RightStickPreset(
    string Name,
    string Description,
    float SensitivityX,
    float SensitivityY,
    float Deadzone,
    float Smoothing,
    float ResponseCurve) : ILocalizedItem   // preset names display through Localizer ("Preset.<NoSpaces>" key)
{
    /// <summary>
    /// Localized display string. Resolves "Preset.&lt;NameNoSpaces&gt;" against
    /// the active Localizer translation. The matching
    /// (<see cref="Matches(StickMouseMapping)"/>) relies on the
    /// (Sens*, Deadzone, Smoothing, ResponseCurve) tuple, not on this
    /// string, so the display getter can vary by language without breaking
    /// preset detection.
    /// </summary>
    string ILocalizedItem.DisplayText => DisplayName;
    /// <summary>
    /// Only spaces are stripped. Names that differ only by spacing share one key, and the key is
    /// rebuilt on every read.
    /// </summary>
    public string DisplayName => Localizer.T("Preset." + Name.Replace(" ", string.Empty));

    /// <summary>
    /// Every one of the five fields must be exactly equal, with no tolerance. A value that has been
    /// rounded or nudged even slightly, for example by a slider or a save round-trip, stops
    /// matching. Name and Description are ignored, so two presets with identical tuning both match
    /// the same mapping.
    /// </summary>
    public bool Matches(StickMouseMapping mapping)
        => mapping.SensitivityX == SensitivityX
        && mapping.SensitivityY == SensitivityY
        && mapping.Deadzone == Deadzone
        && mapping.Smoothing == Smoothing
        && mapping.ResponseCurve == ResponseCurve;
}
