/*
 * Turns a stored recipe category into display text: English and Portuguese spellings share one
 * localized key each, "*" means all, empty gives empty, and unknown categories show unchanged.
 */
namespace ControllerMapper.UI.ViewModels;

public static class RecipeCategoryText
{
    public static string Display(string? category) => category switch
    {
        null or "" => string.Empty,
        "*" => Localization.Localizer.T("Recipe.Category.All"),
        "FPS" or "Action" or "Test" => Localization.Localizer.T($"Recipe.Category.{category}"),
        "Custom" or "Personalizada" => Localization.Localizer.T("Recipe.Category.Custom"),
        "Ação" => Localization.Localizer.T("Recipe.Category.Action"),
        "Teste" => Localization.Localizer.T("Recipe.Category.Test"),
        _ => category
    };
}
