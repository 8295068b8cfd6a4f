/*
 * Records each named recipe's favorite flag and optional last-used time, collected in a versioned
 * preferences document.
 */
namespace ControllerMapper.UI.ViewModels;

public sealed record ProfileStarterLibraryState(
    string Name,
    bool IsFavorite,
    DateTime? LastUsedAt);

public sealed record ProfileStarterLibraryPreferencesDocument(
    int FormatVersion,
    IReadOnlyList<ProfileStarterLibraryState> Recipes);
