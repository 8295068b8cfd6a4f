using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Input;

using ControllerMapper.Input;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;
using ControllerMapper.UI.ViewModels;

using static ControllerMapper.Tests.ViewModels.ProfileStarterLibraryTests;

namespace ControllerMapper.Tests.ViewModels;

/// <summary>
/// Each test gets its own temporary folder, which is deleted when the test ends.
/// </summary>
public sealed class ProfileStarterFilesTests : IDisposable
{
    /// <summary>
    /// The GUID keeps concurrent runs from sharing a folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "cm-starters-" + Guid.NewGuid().ToString("N"));

    public ProfileStarterFilesTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The padded name and the lower-case preset name check that import trims the name and matches
    /// the preset ignoring case, giving "Balanced".
    /// </summary>
    private static ProfileStarterPreset Sample(string name = "  Racing setup ") =>
        Starter(name, "balanced",
            (ControllerButtons.A, KeyOutput(Key.Space)),
            (ControllerButtons.RightBumper, new MappingOutput(MappingOutputKind.ControllerButton, Key.None, ControllerButtons.Y))) with
        {
            Category = "Racing"
        };

    [Fact]
    public void ExportedRecipeFileImportsBackNormalised()
    {
        string path = Path.Combine(_folder, "Racing setup.cmstarter.json");
        // The built-in and favourite flags are exported but must not come back on import.
        File.WriteAllText(path, ProfileStarterRecipeSerializer.Serialize(Sample() with { IsBuiltIn = true, IsFavorite = true }));

        ProfileStarterPreset imported = ProfileStarterRecipeSerializer.Deserialize(File.ReadAllText(path), LeftPresets, RightPresets);

        Assert.Equal("Racing setup", imported.Name);
        Assert.Equal("Racing", imported.Category);
        Assert.Equal(("WASD Classic", "Balanced"), (imported.LeftStickPresetName, imported.RightStickPresetName));
        // Ordered by key, because a dictionary's enumeration order is not part of what is
        // compared.
        Assert.Equal(Sample().ButtonMappings.OrderBy(pair => pair.Key), imported.ButtonMappings.OrderBy(pair => pair.Key));
        Assert.Equal(Sample().RightTriggerMapping, imported.RightTriggerMapping);
        Assert.False(imported.IsBuiltIn || imported.IsFavorite);
    }

    [Theory]
    [InlineData("{ \"FormatVersion\": 1, ", "RecipeErr.BadJson")]
    [InlineData("\"FormatVersion\": 1|\"FormatVersion\": 2", "RecipeErr.Version")]
    [InlineData("\"RightStickPresetName\": \"balanced\"|\"RightStickPresetName\": \"Turbo\"", "RecipeErr.PresetMissing")]
    [InlineData("\"Key\": \"Space\"|\"Key\": \"None\"", "RecipeErr.NoKey")]
    [InlineData("\"Threshold\": 0.3|\"Threshold\": 0", "RecipeErr.Threshold")]
    [InlineData("\"Name\": \"  Racing setup \"|\"Name\": \"  \"", "RecipeErr.BadField")]
    public void MalformedOrUnknownRecipeIsRefusedWithAMessage(string edit, string messageKey)
    {
        string json = ProfileStarterRecipeSerializer.Serialize(Sample());
        string[] parts = edit.Split('|');
        // A single part replaces the whole text, such as truncated JSON; two parts swap one piece
        // inside valid JSON.
        string broken = parts.Length == 1 ? parts[0] : json.Replace(parts[0], parts[1]);
        // Checks that the searched text was present, so the failure comes from the edit and not
        // from unchanged input.
        Assert.NotEqual(json, broken);

        InvalidDataException error = Assert.Throws<InvalidDataException>(() =>
            ProfileStarterRecipeSerializer.Deserialize(broken, LeftPresets, RightPresets));

        // The message may have its placeholders filled, so only the fixed text between them is
        // looked for.
        Assert.All(Regex.Split(Localizer.T(messageKey), @"\{\d\}"), piece => Assert.Contains(piece, error.Message));
    }

    [Fact]
    public void RecipeStoreKeepsCustomRecipesAndRefusesABrokenFile()
    {
        string path = Path.Combine(_folder, "store", "profile-starters.json");
        ProfileStarterRecipeStore store = new(path);
        // A file that does not exist loads as an empty list.
        Assert.Empty(store.Load(LeftPresets, RightPresets));

        // The first recipe is saved with the built-in flag, yet it loads back as a custom recipe.
        store.Save([Sample() with { IsBuiltIn = true }, Sample("Second")], LeftPresets, RightPresets);
        IReadOnlyList<ProfileStarterPreset> loaded = new ProfileStarterRecipeStore(path).Load(LeftPresets, RightPresets);

        Assert.Equal(["Racing setup", "Second"], loaded.Select(recipe => recipe.Name));
        Assert.All(loaded, recipe => Assert.False(recipe.IsBuiltIn));
        // The store creates its folder and leaves only its own file behind.
        Assert.Equal(["profile-starters.json"], Directory.GetFiles(Path.GetDirectoryName(path)!).Select(Path.GetFileName));

        // Names that differ only in case are refused on save.
        Assert.Throws<InvalidDataException>(() => store.Save([Sample("Twin"), Sample("TWIN")], LeftPresets, RightPresets));
        // A file edited to hold such a pair is refused on load, and the message names the later
        // entry.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"Second\"", "\"racing SETUP\""));
        InvalidDataException error = Assert.Throws<InvalidDataException>(() => store.Load(LeftPresets, RightPresets));
        Assert.Equal(Localizer.F("RecipeStoreErr.Duplicate", "racing SETUP"), error.Message);
    }

    [Fact]
    public void PreferencesStoreKeepsFavouritesAndLastUseByNameAndRefusesABrokenFile()
    {
        string path = Path.Combine(_folder, "profile-starter-library.json");
        ProfileStarterLibraryPreferencesStore store = new(path);
        Assert.Empty(store.Load());
        DateTime used = new(2025, 3, 4, 5, 6, 7);

        store.Save([Sample("Fast") with { IsFavorite = true }, Sample("Slow") with { LastUsedAt = used }]);
        IReadOnlyDictionary<string, ProfileStarterLibraryState> state = new ProfileStarterLibraryPreferencesStore(path).Load();

        // Entries are looked up by name ignoring case.
        Assert.True(state["FAST"].IsFavorite);
        Assert.Equal((false, used), (state["slow"].IsFavorite, state["slow"].LastUsedAt));

        // Two entries whose names differ only in case make the whole file unreadable.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"Slow\"", "\"fast\""));
        InvalidDataException error = Assert.Throws<InvalidDataException>(() => store.Load());
        Assert.Equal(Localizer.T("RecipePrefsErr.BadEntry"), error.Message);
    }
}
