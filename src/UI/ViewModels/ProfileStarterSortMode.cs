namespace ControllerMapper.UI.ViewModels;

/// <summary>
/// How the recipe library is ordered. FavoritesFirst is the default and comes first; each member
/// name is also the key <c>Recipe.Sort.&lt;Mode&gt;</c> of its label.
/// </summary>
public enum ProfileStarterSortMode
{
    FavoritesFirst,
    RecentlyUsed,
    Name,
    Category
}
