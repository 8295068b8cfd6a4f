/*
 * Saves each recipe's favorite flag and last-used time in a versioned JSON file and reads it back.
 * Load returns an empty map when the file is missing. Otherwise it checks size, JSON, format
 * version, entry count and each entry, and any failure ends in InvalidDataException. Save writes
 * to a unique temporary file and then moves it over the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ControllerMapper.Localization;
using System.Text.Json;

namespace ControllerMapper.UI.ViewModels;

public sealed class ProfileStarterLibraryPreferencesStore
{
    private const int CurrentFormatVersion = 1;
    /// <summary>
    /// 256 * 1024 = 262,144 bytes; the size is checked before the file is read.
    /// </summary>
    private const long MaximumFileSize = 256 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _storagePath;

    /// <summary>
    /// A null path falls back to a fixed file under the local application data folder.
    /// </summary>
    public ProfileStarterLibraryPreferencesStore(string? storagePath = null)
    {
        _storagePath = storagePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NebulaControllerMapper",
            "profile-starter-library.json");
    }

    public IReadOnlyDictionary<string, ProfileStarterLibraryState> Load()
    {
        if (!File.Exists(_storagePath))
        {
            // A missing file is not an error; the comparer matches the case-insensitive map built
            // below.
            return new Dictionary<string, ProfileStarterLibraryState>(StringComparer.OrdinalIgnoreCase);
        }

        var fileInfo = new FileInfo(_storagePath);
        if (fileInfo.Length > MaximumFileSize)
        {
            throw new InvalidDataException(Localizer.T("RecipePrefsErr.TooLarge"));
        }

        ProfileStarterLibraryPreferencesDocument document;
        try
        {
            // A JSON null gives the empty-file error, and parse errors are rethrown as
            // InvalidDataException; file I/O errors are not caught here.
            document = JsonSerializer.Deserialize<ProfileStarterLibraryPreferencesDocument>(File.ReadAllText(_storagePath), JsonOptions)
                ?? throw new InvalidDataException(Localizer.T("RecipePrefsErr.Empty"));
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(Localizer.T("RecipePrefsErr.BadJson"), exception);
        }

        // The version must equal 1 exactly, and more than 100 entries is rejected, the same limit
        // Save applies with Take.
        if (document.FormatVersion != CurrentFormatVersion || document.Recipes is null || document.Recipes.Count > 100)
        {
            throw new InvalidDataException(Localizer.T("RecipePrefsErr.Incompatible"));
        }

        var results = new Dictionary<string, ProfileStarterLibraryState>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in document.Recipes)
        {
            var name = entry.Name?.Trim();
            // Names are trimmed and stored trimmed. A blank name, more than 80 characters, or a
            // name that repeats another ignoring case (for example "Fps" and " fps ") makes the
            // whole load fail.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 80 || !results.TryAdd(name, entry with { Name = name }))
            {
                throw new InvalidDataException(Localizer.T("RecipePrefsErr.BadEntry"));
            }
        }

        return results;
    }

    public void Save(IEnumerable<ProfileStarterPreset> recipes)
    {
        // Recipes with blank names are dropped before Take, so the file holds the first 100 named
        // recipes.
        var persistedRecipes = recipes
            .Select(recipe => new ProfileStarterLibraryState(recipe.Name, recipe.IsFavorite, recipe.LastUsedAt))
            .Where(recipe => !string.IsNullOrWhiteSpace(recipe.Name))
            .Take(100)
            .ToArray();

        var directory = Path.GetDirectoryName(_storagePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The target is replaced only after the full text has been written to the temporary file,
        // so a failed write leaves the previous file in place.
        var temporaryPath = $"{_storagePath}.{Guid.NewGuid():N}.tmp";
        var document = new ProfileStarterLibraryPreferencesDocument(CurrentFormatVersion, persistedRecipes);
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(document, JsonOptions));
        File.Move(temporaryPath, _storagePath, overwrite: true);
    }
}
