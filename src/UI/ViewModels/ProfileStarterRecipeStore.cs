/*
 * Stores user-made profile starter recipes as one versioned JSON document and reads them back.
 * Load and Save both pass the recipe list through ValidateRecipes along with the caller's left and
 * right stick presets. That way the same count limit, name uniqueness and per-recipe checks apply
 * in both directions. Every read failure surfaces as InvalidDataException with a localized
 * message, while a missing file simply yields an empty list. The storage path is fixed at
 * construction and shared by both operations.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ControllerMapper.Localization;

namespace ControllerMapper.UI.ViewModels;

public sealed class ProfileStarterRecipeStore
{
    private const int CurrentFormatVersion = 1;
    private const int MaximumRecipeCount = 100;
    /// <summary>
    /// 1 MiB (1,048,576 bytes); Load checks the file length against it before reading any text.
    /// </summary>
    private const long MaximumFileSize = 1_048_576;
    /// <summary>
    /// Shared by reading and writing: parsing accepts any property casing, trailing commas and
    /// comments, nesting beyond 16 levels fails, and enums are written and read as their names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        MaxDepth = 16,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _storagePath;

    public ProfileStarterRecipeStore(string? storagePath = null)
    {
        // With no path given, the file sits in a fixed subfolder of the user's local application
        // data folder.
        _storagePath = storagePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NebulaControllerMapper",
            "profile-starters.json");
    }

    public string StoragePath => _storagePath;

    public IReadOnlyList<ProfileStarterPreset> Load(
        IEnumerable<LeftStickPreset> leftStickPresets,
        IEnumerable<RightStickPreset> rightStickPresets)
    {
        // A missing file is not an error; it means no recipes have been saved yet.
        if (!File.Exists(_storagePath))
        {
            return Array.Empty<ProfileStarterPreset>();
        }

        var fileInfo = new FileInfo(_storagePath);
        if (fileInfo.Length > MaximumFileSize)
        {
            throw new InvalidDataException(Localizer.T("RecipeStoreErr.TooLarge"));
        }

        ProfileStarterRecipeCollectionDocument document;
        try
        {
            // A document of literal null deserializes to null and is rejected here; malformed JSON
            // raises JsonException, which the catch below wraps so callers only need to handle
            // InvalidDataException.
            document = JsonSerializer.Deserialize<ProfileStarterRecipeCollectionDocument>(File.ReadAllText(_storagePath), JsonOptions)
                ?? throw new InvalidDataException(Localizer.T("RecipeStoreErr.Empty"));
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(Localizer.T("RecipeStoreErr.BadJson"), exception);
        }

        // Only format 1 is accepted; any other number, higher or lower, is rejected rather than
        // migrated.
        if (document.FormatVersion != CurrentFormatVersion)
        {
            throw new InvalidDataException(Localizer.F("RecipeStoreErr.Version", document.FormatVersion));
        }

        // A missing or null Profiles list is rejected inside ValidateRecipes.
        return ValidateRecipes(document.Profiles, leftStickPresets, rightStickPresets);
    }

    public void Save(
        IEnumerable<ProfileStarterPreset> recipes,
        IEnumerable<LeftStickPreset> leftStickPresets,
        IEnumerable<RightStickPreset> rightStickPresets)
    {
        // Validating first means an invalid list throws before the folder or file is touched.
        var validatedRecipes = ValidateRecipes(recipes, leftStickPresets, rightStickPresets);
        var document = new ProfileStarterRecipeCollectionDocument(CurrentFormatVersion, validatedRecipes);
        var directoryPath = Path.GetDirectoryName(_storagePath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        // Writing to a uniquely named sibling file and then moving it over the target means the
        // stored file is replaced only after the full text has been written.
        var temporaryPath = $"{_storagePath}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(document, JsonOptions));
        File.Move(temporaryPath, _storagePath, overwrite: true);
    }

    private static IReadOnlyList<ProfileStarterPreset> ValidateRecipes(
        IEnumerable<ProfileStarterPreset>? recipes,
        IEnumerable<LeftStickPreset> leftStickPresets,
        IEnumerable<RightStickPreset> rightStickPresets)
    {
        // Null input throws; the sequence is copied to an array once, so the count check and the
        // loop see the same items.
        var sourceRecipes = recipes?.ToArray() ?? throw new InvalidDataException(Localizer.T("RecipeStoreErr.BadList"));
        if (sourceRecipes.Length > MaximumRecipeCount)
        {
            throw new InvalidDataException(Localizer.F("RecipeStoreErr.Limit", MaximumRecipeCount));
        }

        var leftPresetArray = leftStickPresets.ToArray();
        var rightPresetArray = rightStickPresets.ToArray();
        var validatedRecipes = new List<ProfileStarterPreset>(sourceRecipes.Length);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var recipe in sourceRecipes)
        {
            // Each recipe is serialized and parsed again against the given presets, so what is
            // returned is whatever the serializer accepts for those presets; IsBuiltIn is forced
            // to false, so nothing passing through this store is marked built-in.
            var validated = ProfileStarterRecipeSerializer.Deserialize(
                ProfileStarterRecipeSerializer.Serialize(recipe),
                leftPresetArray,
                rightPresetArray) with { IsBuiltIn = false };
            // Names are compared ignoring case, so "Racing" and "racing" count as duplicates and
            // the second one throws.
            if (!names.Add(validated.Name))
            {
                throw new InvalidDataException(Localizer.F("RecipeStoreErr.Duplicate", validated.Name));
            }

            validatedRecipes.Add(validated);
        }

        return validatedRecipes;
    }
}
