/*
 * Supplies the category list and the filtered, sorted starter list for the library view.
 * GetCategories puts the "*" entry first, then the distinct categories. Apply reads the same "*"
 * as "no category filter", then applies the favorites and search filters and the chosen sort
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ControllerMapper.UI.ViewModels;

public static class ProfileStarterLibraryFilter
{
    /// <summary>
    /// Apply treats this value, and any blank category, as matching every recipe.
    /// </summary>
    public const string AllCategories = "*";

    public static IReadOnlyList<string> GetCategories(IEnumerable<ProfileStarterPreset> recipes)
    {
        var categories = new List<string> { AllCategories };
        // Blank categories are dropped and duplicates are merged ignoring case, so "Racing" and
        // "racing" keep only the first spelling seen; the rest are sorted by culture.
        categories.AddRange(recipes
            .Select(recipe => recipe.Category)
            .Where(category => !string.IsNullOrWhiteSpace(category))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(category => category, StringComparer.CurrentCultureIgnoreCase));
        return categories.AsReadOnly();
    }

    public static IReadOnlyList<ProfileStarterPreset> Apply(
        IEnumerable<ProfileStarterPreset> recipes,
        string? searchText,
        string? category,
        bool favoritesOnly = false,
        ProfileStarterSortMode sortMode = ProfileStarterSortMode.FavoritesFirst)
    {
        // The search text is trimmed, so a search of only spaces filters nothing out.
        var normalizedSearch = searchText?.Trim();
        var normalizedCategory = string.IsNullOrWhiteSpace(category) ? AllCategories : category.Trim();
        // The category filter compares the raw Category, while the search looks at the three
        // display texts; all three conditions must hold.
        var filtered = recipes.Where(recipe =>
            (normalizedCategory == AllCategories || string.Equals(recipe.Category, normalizedCategory, StringComparison.OrdinalIgnoreCase)) &&
            (!favoritesOnly || recipe.IsFavorite) &&
            (string.IsNullOrWhiteSpace(normalizedSearch) ||
             recipe.DisplayName.Contains(normalizedSearch, StringComparison.CurrentCultureIgnoreCase) ||
             recipe.DisplayDescription.Contains(normalizedSearch, StringComparison.CurrentCultureIgnoreCase) ||
             recipe.DisplayCategory.Contains(normalizedSearch, StringComparison.CurrentCultureIgnoreCase)));

        // RecentlyUsed puts recipes that were never used after used ones, newest first, then sorts
        // by name. Any unlisted mode falls to the favorites-first order, where a null LastUsedAt
        // sorts last within each favorite group. ToArray makes the result a fixed snapshot.
        return sortMode switch
        {
            ProfileStarterSortMode.RecentlyUsed => filtered
                .OrderByDescending(recipe => recipe.LastUsedAt.HasValue)
                .ThenByDescending(recipe => recipe.LastUsedAt)
                .ThenBy(recipe => recipe.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray(),
            ProfileStarterSortMode.Name => filtered
                .OrderBy(recipe => recipe.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray(),
            ProfileStarterSortMode.Category => filtered
                .OrderBy(recipe => recipe.Category, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(recipe => recipe.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray(),
            _ => filtered
                .OrderByDescending(recipe => recipe.IsFavorite)
                .ThenByDescending(recipe => recipe.LastUsedAt)
                .ThenBy(recipe => recipe.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray()
        };
    }
}
