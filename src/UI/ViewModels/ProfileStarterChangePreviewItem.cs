/*
 * Holds one preview row: an area with its current and proposed values.
 */
using ControllerMapper.Localization;

namespace ControllerMapper.UI.ViewModels;

public sealed record ProfileStarterChangePreviewItem(string Area, string CurrentValue, string NewValue, bool IsProtected)
{
    /// <summary>
    /// Looked up on every read; protected rows show the kept badge.
    /// </summary>
    public string Badge => Localizer.T(IsProtected ? "Preview.Badge.Kept" : "Preview.Badge.Change");
}
