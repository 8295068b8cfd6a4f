/*
 * Bundles preview rows with a summary and separately supplied change and protected counts.
 */
using System.Collections.Generic;

namespace ControllerMapper.UI.ViewModels;

public sealed record ProfileStarterChangePreviewResult(
    IReadOnlyList<ProfileStarterChangePreviewItem> Items,
    string Summary,
    int ChangeCount,
    int ProtectedCount);
