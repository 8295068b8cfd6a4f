using System.Windows.Input;

using ControllerMapper.Input;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;
using ControllerMapper.UI.ViewModels;

namespace ControllerMapper.Tests.ViewModels;

/// <summary>
/// The fixtures here are shared through "using static" by the other starter test classes.
/// </summary>
public sealed class ProfileStarterLibraryTests
{
    /// <summary>
    /// Recipes refer to stick presets by name, and only these presets are known.
    /// </summary>
    internal static readonly LeftStickPreset[] LeftPresets =
        [new("WASD Classic", "", 0.35f, Key.W, Key.S, Key.A, Key.D)];

    internal static readonly RightStickPreset[] RightPresets =
    [
        new("FPS", "", 1800f, 1200f, 0.12f, 0.2f, 1.6f),
        new("Balanced", "", 1200f, 900f, 0.15f, 0.25f, 1f)
    ];

    internal static MappingOutput KeyOutput(Key key) => new(MappingOutputKind.Keyboard, key);

    /// <summary>
    /// Every starter uses the WASD Classic left preset, the default LT and a left-click RT at 0.3,
    /// so the comparisons below rely on these.
    /// </summary>
    internal static ProfileStarterPreset Starter(string name, string rightPreset = "FPS",
        params (ControllerButtons Button, MappingOutput Output)[] buttons) =>
        new(name, name + " description", "WASD Classic", rightPreset,
            buttons.ToDictionary(item => item.Button, item => item.Output),
            TriggerMapping.Default, new TriggerMapping(new MappingOutput(MappingOutputKind.LeftMouseButton), 0.3f));

    [Fact]
    public void PreviewListsOnlyWhatWouldChangeAndKeepsButtonsOfAdvancedMappings()
    {
        ProfileStarterPreset starter = Starter("Shooter", "FPS",
            (ControllerButtons.A, KeyOutput(Key.Space)),
            (ControllerButtons.B, KeyOutput(Key.Q)),
            (ControllerButtons.X, KeyOutput(Key.F)),
            (ControllerButtons.Y, KeyOutput(Key.G)));
        ControllerMapping[] current =
        [
            new(ControllerButtons.A, KeyOutput(Key.Space)),
            new(ControllerButtons.B, KeyOutput(Key.E)),
            new(ControllerButtons.X, KeyOutput(Key.R)),
            new(ControllerButtons.Menu, MappingOutput.Disabled)
        ];

        // X is reserved by an advanced mapping: it still appears in the list, but as kept, not
        // changed.
        ProfileStarterChangePreviewResult result = ProfileStarterChangeAnalyzer.Analyze(
            starter, current, StickKeyboardMapping.Default, StickMouseMapping.Default,
            TriggerMapping.Default, TriggerMapping.Default, LeftPresets, RightPresets,
            reservedInputs: [ControllerButtons.X]);

        // A and Menu match, the left stick already is WASD Classic and LT is unchanged.
        Assert.Equal(["B", "X", "Y", Localizer.T("Preview.RightStick"), "RT"], result.Items.Select(item => item.Area));
        // Items keep the area order, so X sits second, between B and Y.
        ProfileStarterChangePreviewItem kept = result.Items[1];
        Assert.True(kept.IsProtected);
        Assert.Equal(Localizer.T("Preview.KeptByAdvanced"), kept.NewValue);
        Assert.Equal(Localizer.T("Preview.Badge.Kept"), kept.Badge);
        // Y has no current mapping, so its current value reads as not assigned.
        Assert.Equal(Localizer.T("Output.NotAssigned"), result.Items[2].CurrentValue);
        // The four changes are B, Y, the right stick and RT; the protected X is counted only apart
        // from them.
        Assert.Equal((4, 1), (result.ChangeCount, result.ProtectedCount));
        Assert.Equal(Localizer.F("Preview.ChangesKept", 4, 1), result.Summary);
    }

    [Fact]
    public void PreviewWithNoPartChosenOrAnUnknownPresetShowsNothing()
    {
        ProfileStarterPreset starter = Starter("Odd", "Turbo", (ControllerButtons.A, KeyOutput(Key.Space)));

        // With buttons, sticks and triggers all left out, nothing is compared, and the summary
        // asks for a choice.
        ProfileStarterChangePreviewResult none = ProfileStarterChangeAnalyzer.Analyze(
            starter, [], StickKeyboardMapping.Default, StickMouseMapping.Default, TriggerMapping.Default,
            TriggerMapping.Default, LeftPresets, RightPresets, [], false, false, false);
        // The deadzone of 0.5 differs from the preset's 0.35, so the left stick shows up as a
        // change.
        ProfileStarterChangePreviewResult sticks = ProfileStarterChangeAnalyzer.Analyze(
            starter, [], StickKeyboardMapping.Default with { Deadzone = 0.5f }, StickMouseMapping.Default,
            TriggerMapping.Default, TriggerMapping.Default, LeftPresets, RightPresets, [],
            includeButtons: false, includeSticks: true, includeTriggers: false);

        Assert.Empty(none.Items);
        Assert.Equal(Localizer.T("Vm.Starter.PickCategory"), none.Summary);
        // Only the left stick is compared: the right preset "Turbo" does not exist.
        Assert.Equal([Localizer.T("Preview.LeftStick")], sticks.Items.Select(item => item.Area));
        Assert.Equal("W/A/S/D · DZ 0.35", sticks.Items[0].NewValue);
    }

    [Fact]
    public void UndoHistoryReturnsTheLatestSnapshotAndDropsTheOldestBeyondItsCapacity()
    {
        // Three pushes into a capacity of two drop the first snapshot.
        ProfileStarterUndoHistory history = new(capacity: 2);
        ProfileStarterApplicationSnapshot[] snapshots = Enumerable.Range(1, 3)
            .Select(index => new ProfileStarterApplicationSnapshot(
                $"Recipe {index}", DateTime.Now, new Dictionary<ControllerButtons, MappingOutput>(),
                StickKeyboardMapping.Default, StickMouseMapping.Default, TriggerMapping.Default,
                TriggerMapping.Default, true, index > 1, false))
            .ToArray();

        foreach (ProfileStarterApplicationSnapshot snapshot in snapshots)
            history.Push(snapshot);

        Assert.Equal(2, history.Count);
        Assert.Same(snapshots[2], history.Latest);
        Assert.Same(snapshots[2], history.Pop());
        Assert.Same(snapshots[1], history.Pop());
        // An empty history returns null and does not throw.
        Assert.Null(history.Pop());
        Assert.Null(history.Latest);
    }

    [Fact]
    public void LibraryFilterMatchesSearchCategoryAndFavouritesAndSortsByEachMode()
    {
        DateTime now = DateTime.Now;
        ProfileStarterPreset fps = Starter("FPS keyboard") with
        {
            Category = "FPS", IsBuiltIn = true, BuiltInKey = "FpsKeyboard", LastUsedAt = now.AddDays(-1)
        };
        ProfileStarterPreset kart = Starter("Kart") with { Category = "racing", LastUsedAt = now };
        ProfileStarterPreset bike = Starter("bike") with { Category = "Racing", IsFavorite = true };
        // A blank category is left out of the category list and sorts first by category.
        ProfileStarterPreset empty = Starter("Zen") with { Category = " " };
        ProfileStarterPreset[] recipes = [fps, kart, bike, empty];

        // "*" stands for all categories. Categories match ignoring case, and the first spelling
        // seen is the one listed.
        Assert.Equal(["*", "FPS", "racing"], ProfileStarterLibraryFilter.GetCategories(recipes));
        // The search text is trimmed, ignores case and also matches the category.
        Assert.Equal([bike, kart], ProfileStarterLibraryFilter.Apply(recipes, "  RACING ", "*"));
        Assert.Equal([bike, kart], ProfileStarterLibraryFilter.Apply(recipes, null, "RaCiNg"));
        // Only the built-in recipe matches "shortcuts", a word found in none of the names,
        // categories or descriptions set here.
        Assert.Equal([fps], ProfileStarterLibraryFilter.Apply(recipes, "shortcuts", null));
        // Empty search and category strings filter nothing; only the favourite flag narrows the
        // list.
        Assert.Equal([bike], ProfileStarterLibraryFilter.Apply(recipes, "", "", favoritesOnly: true));

        Assert.Equal([bike, kart, fps, empty], Sorted(ProfileStarterSortMode.FavoritesFirst));
        Assert.Equal([kart, fps, bike, empty], Sorted(ProfileStarterSortMode.RecentlyUsed));
        Assert.Equal([bike, fps, kart, empty], Sorted(ProfileStarterSortMode.Name));
        // Recipes in the same category, ignoring case, are ordered by name.
        Assert.Equal([empty, fps, bike, kart], Sorted(ProfileStarterSortMode.Category));

        IReadOnlyList<ProfileStarterPreset> Sorted(ProfileStarterSortMode mode) =>
            ProfileStarterLibraryFilter.Apply(recipes, null, "*", sortMode: mode);
    }

    [Fact]
    public void EverySortModeAndMacroStepKindHasItsText()
    {
        // A missing text comes back as its key, so differing from the key shows the text exists.
        Assert.All(Enum.GetValues<ProfileStarterSortMode>(), mode =>
            Assert.NotEqual($"Recipe.Sort.{mode}", new ProfileStarterSortOption(mode).Name));
        Assert.All(Enum.GetValues<MacroStepKind>(), kind =>
            Assert.NotEqual($"Macro.Kind.{kind}", Localizer.T($"Macro.Kind.{kind}")));
    }
}
