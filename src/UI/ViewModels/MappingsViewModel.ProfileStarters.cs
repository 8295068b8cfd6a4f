/*
 * Manages the library of profile starter recipes. It applies a chosen recipe's buttons, sticks and
 * triggers to the mapper and keeps an undo stack of snapshots taken before each application. It
 * also imports, exports, duplicates, edits and deletes recipes, and can capture the mapper's
 * current state into a custom recipe. Recipes are records, so every change builds a new instance
 * with `with`, writes it back at its index in ProfileStarterPresets, then rebuilds the filtered
 * visible list and selection through RefreshProfileStarterLibrary. Custom recipes go to one store
 * and per-recipe favorite and last-used state to another. The two load methods write the status
 * backing field directly, while user actions set the property.
 */
using System.IO;
using ControllerMapper.Input;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;
using Microsoft.Win32;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace ControllerMapper.UI.ViewModels;

public sealed partial class MappingsViewModel
{
    /// <summary>
    /// Overwrites the selected categories of the current mapping with the selected starter after a
    /// Yes/No confirmation. The state before the change is pushed onto the undo history first.
    /// </summary>
    private void ApplyProfileStarter()
    {
        ProfileStarterPreset? starter = _selectedProfileStarter;
        if (starter is null)
        {
            ProfileStarterStatusMessage = Localizer.T("Vm.Starter.PickFirst");
            return;
        }

        // At least one of the buttons, sticks or triggers categories must be ticked, or there is
        // nothing to apply.
        if (!HasProfileStarterCategorySelected)
        {
            ProfileStarterStatusMessage = Localizer.T("Vm.Starter.PickCategory");
            return;
        }

        // Localized category names, joined with ", ", appear in both the confirmation text and the
        // success message.
        var appliedCategories = new List<string>();
        if (ApplyProfileStarterButtons)
            appliedCategories.Add(Localizer.T("Vm.Starter.Cat.Buttons"));
        if (ApplyProfileStarterSticks)
            appliedCategories.Add(Localizer.T("Vm.Starter.Cat.Sticks"));
        if (ApplyProfileStarterTriggers)
            appliedCategories.Add(Localizer.T("Vm.Starter.Cat.Triggers"));

        if (WpfMessageBox.Show(
                Localizer.F(
                    "Vm.Starter.Confirm",
                    starter.DisplayName,
                    string.Join(", ", appliedCategories)),
                Localizer.T("Vm.Starter.ConfirmTitle"),
                WpfMessageBoxButton.YesNo,
                WpfMessageBoxImage.Question) != WpfMessageBoxResult.Yes)
        {
            return;
        }

        // The snapshot records every category of the current state, whatever is being applied. The
        // three flags tell undo which categories to restore. It is pushed before any mapper write,
        // so it exists even if a later step throws.
        _profileStarterUndoHistory.Push(
            new ProfileStarterApplicationSnapshot(
                starter.Name,
                DateTime.Now,
                _mapper.GetMappings().ToDictionary(mapping => mapping.Input, mapping => mapping.Output),
                _mapper.GetLeftStickKeyboardMapping(),
                _mapper.GetRightStickMouseMapping(),
                _mapper.GetLeftTriggerMapping(),
                _mapper.GetRightTriggerMapping(),
                ApplyProfileStarterButtons,
                ApplyProfileStarterSticks,
                ApplyProfileStarterTriggers));
        NotifyProfileStarterUndoHistoryChanged();

        // Buttons used by combos, key sequences or gestures are left untouched. The set removes
        // duplicates: a combo on A+B plus a sequence on A gives {A, B}, so two catalog buttons are
        // skipped and counted.
        HashSet<ControllerButtons> reservedInputs = _comboMappings
            .SelectMany(combo => new[] { combo.FirstInput, combo.SecondInput })
            .Concat(_keySequenceMappings.Select(sequence => sequence.Input))
            .Concat(_buttonGestureMappings.Select(gesture => gesture.Input))
            .ToHashSet();
        int keptReservedCount = 0;

        // Raised only while the mapper is written and reset in finally, so an exception cannot
        // leave it set.
        _isProfileStarterHistoryOperation = true;
        try
        {
            if (ApplyProfileStarterButtons)
            {
                foreach (ControllerButtons button in ControllerInputCatalog.Buttons)
                {
                    if (reservedInputs.Contains(button))
                    {
                        keptReservedCount++;
                        continue;
                    }

                    // A catalog button the starter does not mention becomes Disabled rather than
                    // keeping its previous output.
                    MappingOutput output = starter.ButtonMappings.TryGetValue(button, out MappingOutput assigned)
                        ? assigned
                        : MappingOutput.Disabled;
                    _mapper.SetMapping(button, output);
                }
            }

            if (ApplyProfileStarterSticks)
            {
                // Sticks are applied by preset name through the Selected*Preset properties, not
                // through _mapper here. A name with no matching preset leaves that stick as it
                // was.
                LeftStickPreset? leftPreset = LeftStickPresets.FirstOrDefault(
                    preset => preset.Name == starter.LeftStickPresetName);
                RightStickPreset? rightPreset = RightStickPresets.FirstOrDefault(
                    preset => preset.Name == starter.RightStickPresetName);

                if (leftPreset is not null)
                    SelectedLeftStickPreset = leftPreset;
                if (rightPreset is not null)
                    SelectedRightStickPreset = rightPreset;
            }

            if (ApplyProfileStarterTriggers)
            {
                _mapper.SetTriggerMappings(
                    starter.LeftTriggerMapping,
                    starter.RightTriggerMapping);
                RefreshTriggerMappings();
            }
        }
        finally
        {
            _isProfileStarterHistoryOperation = false;
        }

        RefreshDiagnostics();

        RefreshProfileStarterChangePreview();

        // Replaces the starter with a copy carrying the new last-used time. It returns an empty
        // string or a warning suffix that is appended to the status.
        string favoriteReminder = MarkProfileStarterUsed(starter);

        // If any reserved buttons were skipped, the message reports their count instead of the
        // category list.
        ProfileStarterStatusMessage = keptReservedCount == 0
            ? Localizer.F("Vm.Starter.Applied",
                starter.DisplayName,
                string.Join(", ", appliedCategories))
              + favoriteReminder
            : Localizer.F(
                "Vm.Starter.AppliedKeptReserved",
                starter.DisplayName,
                keptReservedCount)
              + favoriteReminder;
    }

    /// <summary>
    /// Restores the most recent snapshot, but only the categories it recorded as applied.
    /// </summary>
    private void UndoProfileStarterApplication()
    {
        if (_profileStarterUndoHistory.Latest is not { } snapshot)
        {
            ProfileStarterStatusMessage = Localizer.T("Vm.Undo.Nothing");
            return;
        }

        _isProfileStarterHistoryOperation = true;
        try
        {
            if (snapshot.IncludesButtons)
            {
                foreach (ControllerButtons button in ControllerInputCatalog.Buttons)
                {
                    // Buttons absent from the saved dictionary are set to Disabled, mirroring how
                    // Apply fills unlisted buttons.
                    MappingOutput output = snapshot.ButtonMappings.TryGetValue(button, out MappingOutput saved)
                        ? saved
                        : MappingOutput.Disabled;
                    _mapper.SetMapping(button, output);
                }
            }

            if (snapshot.IncludesSticks)
            {
                // Unlike Apply, undo writes the saved stick mappings straight to the mapper, then
                // refreshes the stick views from it.
                _mapper.SetLeftStickKeyboardMapping(snapshot.LeftStickMapping);
                _mapper.SetRightStickMouseMapping(snapshot.RightStickMapping);
                RefreshLeftStickKeyboardMapping();
                RefreshRightStickMouseMapping();
            }

            if (snapshot.IncludesTriggers)
            {
                _mapper.SetTriggerMappings(
                    snapshot.LeftTriggerMapping,
                    snapshot.RightTriggerMapping);
                RefreshTriggerMappings();
            }
        }
        finally
        {
            _isProfileStarterHistoryOperation = false;
        }

        // Popped only after the restore finishes. If a mapper call throws, the snapshot stays on
        // the stack and can be retried.
        _profileStarterUndoHistory.Pop();
        NotifyProfileStarterUndoHistoryChanged();
        RefreshDiagnostics();
        RefreshProfileStarterChangePreview();
        // The message names the undone recipe and, when more remain, how many are left.
        ProfileStarterStatusMessage = _profileStarterUndoHistory.Count == 0
            ? Localizer.F("Vm.Undo.DoneEmpty", snapshot.RecipeName)
            : Localizer.F("Vm.Undo.DoneMore", snapshot.RecipeName, _profileStarterUndoHistory.Count);
    }

    /// <summary>
    /// Raises change notifications for the three properties derived from the undo history; called
    /// after each push or pop.
    /// </summary>
    private void NotifyProfileStarterUndoHistoryChanged()
    {
        OnPropertyChanged(nameof(CanUndoProfileStarterApplication));
        OnPropertyChanged(nameof(ProfileStarterUndoCount));
        OnPropertyChanged(nameof(UndoProfileStarterDescription));
    }

    /// <summary>
    /// Loads one recipe file and adds it as a new custom recipe. Any failure, including size or
    /// parse errors, only sets the status message.
    /// </summary>
    private void ImportProfileStarter()
    {
        var dialog = new OpenFileDialog
        {
            Title = Localizer.T("Vm.Recipe.ImportTitle"),
            Filter = Localizer.T("Vm.Recipe.ImportFilter"),
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var file = new FileInfo(dialog.FileName);
            // The size is checked before reading: 256 * 1024 = 262144 bytes is the largest
            // accepted file.
            if (file.Length > 256 * 1024)
                throw new InvalidDataException(Localizer.T("Vm.Recipe.TooLarge"));

            ProfileStarterPreset imported = ProfileStarterRecipeSerializer.Deserialize(
                File.ReadAllText(dialog.FileName),
                LeftStickPresets,
                RightStickPresets);
            // The imported name is made unique against existing recipes, so an import never
            // duplicates a name in the library.
            imported = imported with { Name = CreateUniqueProfileStarterName(imported.Name) };

            ProfileStarterPresets.Add(imported);
            RevealProfileStarter(imported);
            // Persists all custom recipes and library state, then shows the imported message, with
            // warnings if either save failed.
            SaveCustomProfileStarters(Localizer.F("Vm.Recipe.Imported", imported.Name));
        }
        catch (Exception ex)
        {
            ProfileStarterStatusMessage = Localizer.F("Vm.Recipe.ImportFailed", ex.Message);
        }
    }

    /// <summary>
    /// Writes the selected recipe, built-in or custom, as serialized text to a user-chosen file.
    /// </summary>
    private void ExportProfileStarter()
    {
        ProfileStarterPreset? starter = _selectedProfileStarter;
        if (starter is null)
        {
            ProfileStarterStatusMessage = Localizer.T("Vm.Recipe.PickToExport");
            return;
        }

        // The suggested name is the sanitized recipe name plus ".cmstarter.json"; DefaultExt adds
        // ".json" only when the user types no extension.
        var dialog = new SaveFileDialog
        {
            Title = Localizer.T("Vm.Recipe.ExportTitle"),
            Filter = Localizer.T("Vm.Recipe.ExportFilter"),
            FileName = SanitizeFileName(starter.Name) + ".cmstarter.json",
            AddExtension = true,
            DefaultExt = ".json"
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            File.WriteAllText(dialog.FileName, ProfileStarterRecipeSerializer.Serialize(starter));
            ProfileStarterStatusMessage = Localizer.F(
                "Vm.Recipe.Exported", Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex)
        {
            ProfileStarterStatusMessage = Localizer.F("Vm.Recipe.ExportFailed", ex.Message);
        }
    }

    /// <summary>
    /// Creates an editable custom copy of the selected recipe under a unique "copy" name.
    /// </summary>
    private void DuplicateProfileStarter()
    {
        ProfileStarterPreset? starter = _selectedProfileStarter;
        if (starter is null)
        {
            ProfileStarterStatusMessage = Localizer.T("Vm.Recipe.PickToDuplicate");
            return;
        }

        // BuiltInKey is cleared and Description takes the resolved display text. ButtonMappings
        // gets a new dictionary because `with` copies the reference, and the copy must not share
        // it with the original.
        ProfileStarterPreset duplicate = starter with
        {
            Name = CreateUniqueProfileStarterName(Localizer.F("Vm.Recipe.CopyName", starter.DisplayName)),
            Description = starter.DisplayDescription,
            BuiltInKey = null,
            ButtonMappings = new Dictionary<ControllerButtons, MappingOutput>(starter.ButtonMappings),
            IsBuiltIn = false
        };

        ProfileStarterPresets.Add(duplicate);
        RevealProfileStarter(duplicate);
        SaveCustomProfileStarters(Localizer.F("Vm.Recipe.Duplicated", duplicate.Name));
    }

    /// <summary>
    /// Validates the editor fields and replaces the selected custom recipe with the edited values.
    /// Built-in recipes must be duplicated first.
    /// </summary>
    private void SaveProfileStarterEdits()
    {
        ProfileStarterPreset? selected = _selectedProfileStarter;
        if (selected is null || selected.IsBuiltIn)
        {
            ProfileStarterStatusMessage = Localizer.T("Vm.Recipe.DuplicateToEdit");
            return;
        }

        string name = ProfileStarterEditorName.Trim();
        string description = ProfileStarterEditorDescription.Trim();
        string category = ProfileStarterEditorCategory.Trim();

        // Trimmed lengths must be 1–80 for the name, 1–300 for the description and 1–40 for the
        // category.
        if (name.Length is 0 or > 80)
        {
            ProfileStarterStatusMessage = Localizer.T("Vm.Recipe.NameLength");
            return;
        }

        if (description.Length is 0 or > 300)
        {
            ProfileStarterStatusMessage = Localizer.T("Vm.Recipe.DescriptionLength");
            return;
        }

        if (category.Length is 0 or > 40)
        {
            ProfileStarterStatusMessage = Localizer.T("Vm.Recipe.CategoryLength");
            return;
        }

        if (ProfileStarterEditorLeftPreset is null || ProfileStarterEditorRightPreset is null)
        {
            ProfileStarterStatusMessage = Localizer.T("Vm.Recipe.PickPresets");
            return;
        }

        // The selected instance may have left the list, for example if it was deleted or replaced,
        // in which case nothing is saved.
        int selectedIndex = ProfileStarterPresets.IndexOf(selected);
        if (selectedIndex < 0)
        {
            ProfileStarterStatusMessage = Localizer.T("Vm.Recipe.Gone");
            return;
        }

        // Names must be unique ignoring case, but the recipe's own slot is skipped, so renaming
        // "Racing" to "racing" is allowed.
        if (ProfileStarterPresets.Where((_, index) => index != selectedIndex)
            .Any(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            ProfileStarterStatusMessage = Localizer.T("Vm.Recipe.NameTaken");
            return;
        }

        ProfileStarterPreset edited = selected with
        {
            Name = name,
            Description = description,
            Category = category,
            LeftStickPresetName = ProfileStarterEditorLeftPreset.Name,
            RightStickPresetName = ProfileStarterEditorRightPreset.Name,
            IsBuiltIn = false
        };

        ProfileStarterPresets[selectedIndex] = edited;
        RevealProfileStarter(edited);
        SaveCustomProfileStarters(Localizer.F("Vm.Recipe.Updated", edited.Name));
    }

    /// <summary>
    /// Overwrites the selected custom recipe with the mapper's live buttons, triggers and stick
    /// presets.
    /// </summary>
    private void CaptureCurrentProfileStarter()
    {
        ProfileStarterPreset? selected = _selectedProfileStarter;
        if (selected is null || selected.IsBuiltIn)
        {
            ProfileStarterStatusMessage = Localizer.T("Vm.Recipe.DuplicateToCapture");
            return;
        }

        StickKeyboardMapping leftMapping = _mapper.GetLeftStickKeyboardMapping();
        StickMouseMapping rightMapping = _mapper.GetRightStickMouseMapping();
        // Recipes store sticks only as preset names, so each live stick mapping must equal an
        // existing preset or the capture is refused.
        var leftPreset = LeftStickPresets.FirstOrDefault(preset => preset.Matches(leftMapping));
        var rightPreset = RightStickPresets.FirstOrDefault(preset => preset.Matches(rightMapping));
        if (leftPreset is null || rightPreset is null)
        {
            ProfileStarterStatusMessage = Localizer.T("Vm.Recipe.PickPresetsToCapture");
            return;
        }

        int selectedIndex = ProfileStarterPresets.IndexOf(selected);
        if (selectedIndex < 0)
        {
            ProfileStarterStatusMessage = Localizer.T("Vm.Recipe.Gone");
            return;
        }

        // Disabled outputs are dropped. Apply turns unlisted buttons back into Disabled, so the
        // captured recipe reproduces the same state.
        Dictionary<ControllerButtons, MappingOutput> buttonMappings = _mapper.GetMappings()
            .Where(mapping => mapping.Output.Kind is not MappingOutputKind.Disabled)
            .ToDictionary(mapping => mapping.Input, mapping => mapping.Output);

        ProfileStarterPreset captured = selected with
        {
            LeftStickPresetName = leftPreset.Name,
            RightStickPresetName = rightPreset.Name,
            ButtonMappings = buttonMappings,
            LeftTriggerMapping = _mapper.GetLeftTriggerMapping(),
            RightTriggerMapping = _mapper.GetRightTriggerMapping(),
            IsBuiltIn = false
        };

        ProfileStarterPresets[selectedIndex] = captured;
        RevealProfileStarter(captured);
        SaveCustomProfileStarters(Localizer.F("Vm.Recipe.Captured", captured.Name));
    }

    /// <summary>
    /// Deletes the selected custom recipe after confirmation and selects the first visible recipe,
    /// or none if the list is empty.
    /// </summary>
    private void DeleteProfileStarter()
    {
        ProfileStarterPreset? starter = _selectedProfileStarter;
        if (starter is null || starter.IsBuiltIn)
        {
            ProfileStarterStatusMessage = Localizer.T("Vm.Recipe.CannotDeleteBuiltIn");
            return;
        }

        if (WpfMessageBox.Show(
                Localizer.F("Vm.Recipe.DeleteConfirm", starter.Name),
                Localizer.T("Vm.Recipe.DeleteTitle"),
                WpfMessageBoxButton.YesNo,
                WpfMessageBoxImage.Question) != WpfMessageBoxResult.Yes)
        {
            return;
        }

        ProfileStarterPresets.Remove(starter);
        // Categories are recomputed because the removed recipe may have been the last one in its
        // category. Selection is set explicitly on the next line.
        RefreshProfileStarterLibrary(ensureSelection: false, refreshCategories: true);
        SelectedProfileStarter = VisibleProfileStarterPresets.FirstOrDefault();
        SaveCustomProfileStarters(Localizer.F("Vm.Recipe.Deleted", starter.Name));
    }

    /// <summary>
    /// Adds stored custom recipes after those already in the list. Each is forced to custom and
    /// renamed if its name is already taken.
    /// </summary>
    private void LoadPersistedProfileStarters()
    {
        try
        {
            IReadOnlyList<ProfileStarterPreset> saved = _profileStarterRecipeStore.Load(
                LeftStickPresets,
                RightStickPresets);

            foreach (ProfileStarterPreset recipe in saved)
            {
                string uniqueName = CreateUniqueProfileStarterName(recipe.Name);
                ProfileStarterPresets.Add(recipe with { Name = uniqueName, IsBuiltIn = false });
            }

            if (saved.Count > 0)
            {
                // Writes the backing field, so no property change notification is raised for this
                // message.
                _profileStarterStatusMessage = saved.Count == 1
                    ? Localizer.T("Vm.Recipe.RestoredOne")
                    : Localizer.F("Vm.Recipe.RestoredMany", saved.Count);
            }
        }
        catch (Exception ex)
        {
            _profileStarterStatusMessage = Localizer.F("Vm.Recipe.LoadFailed", ex.Message);
        }
    }

    /// <summary>
    /// Saves custom recipes and library state separately. A failure in the first does not skip the
    /// second, and any errors are appended to the success message, joined with "; ".
    /// </summary>
    private void SaveCustomProfileStarters(string successMessage)
    {
        var warnings = new List<string>();

        try
        {
            IEnumerable<ProfileStarterPreset> customRecipes = ProfileStarterPresets
                .Where(recipe => !recipe.IsBuiltIn);

            _profileStarterRecipeStore.Save(customRecipes, LeftStickPresets, RightStickPresets);
        }
        catch (Exception ex)
        {
            warnings.Add(Localizer.F("Vm.Recipe.SaveFailed", ex.Message));
        }

        try
        {
            // The library state is saved for every recipe, built-ins included, since favorites and
            // last-used times apply to all.
            _profileStarterLibraryPreferencesStore.Save(ProfileStarterPresets);
        }
        catch (Exception ex)
        {
            warnings.Add(Localizer.F("Vm.Recipe.LibrarySaveFailed", ex.Message));
        }

        ProfileStarterStatusMessage = warnings.Count == 0
            ? successMessage
            : Localizer.F("Vm.Recipe.WithWarning", successMessage, string.Join("; ", warnings));
    }

    /// <summary>
    /// Copies stored favorite flags and last-used times onto recipes whose names match. Recipes
    /// with no entry stay unchanged.
    /// </summary>
    private void LoadProfileStarterLibraryPreferences()
    {
        try
        {
            IReadOnlyDictionary<string, ProfileStarterLibraryState> state =
                _profileStarterLibraryPreferencesStore.Load();

            for (int index = 0; index < ProfileStarterPresets.Count; index++)
            {
                ProfileStarterPreset recipe = ProfileStarterPresets[index];
                if (!state.TryGetValue(recipe.Name, out ProfileStarterLibraryState? recipeState))
                    continue;

                ProfileStarterPresets[index] = recipe with
                {
                    IsFavorite = recipeState.IsFavorite,
                    LastUsedAt = recipeState.LastUsedAt
                };
            }
        }
        catch (Exception ex)
        {
            _profileStarterStatusMessage = Localizer.F("Vm.Recipe.LibraryLoadFailed", ex.Message);
        }
    }

    /// <summary>
    /// Flips the favorite flag of the selected recipe and saves library state. A save failure
    /// becomes a suffix on the status message.
    /// </summary>
    private void ToggleProfileStarterFavorite()
    {
        ProfileStarterPreset? selected = _selectedProfileStarter;
        if (selected is null)
        {
            ProfileStarterStatusMessage = Localizer.T("Vm.Recipe.PickToFavorite");
            return;
        }

        int index = ProfileStarterPresets.IndexOf(selected);
        if (index < 0)
            return;

        ProfileStarterPreset toggled = selected with { IsFavorite = !selected.IsFavorite };
        ProfileStarterPresets[index] = toggled;
        // Refreshing may hide the toggled recipe, for example when unfavoriting under a
        // favorites-only filter. ensureSelection then picks the first visible one.
        RefreshProfileStarterLibrary(ensureSelection: true, refreshCategories: false);

        // The old instance was replaced in the list, so the selection is moved to the new record
        // when it is still visible.
        if (VisibleProfileStarterPresets.Contains(toggled))
            SelectedProfileStarter = toggled;

        string warning = SaveProfileStarterLibraryPreferences();
        ProfileStarterStatusMessage = toggled.IsFavorite
            ? Localizer.F("Vm.Recipe.FavoriteAdded", toggled.DisplayName) + warning
            : Localizer.F("Vm.Recipe.FavoriteRemoved", toggled.DisplayName) + warning;
    }

    /// <summary>
    /// Returns string.Empty when the recipe is no longer in the list; otherwise it returns the
    /// result of saving the library state.
    /// </summary>
    private string MarkProfileStarterUsed(ProfileStarterPreset recipe)
    {
        int index = ProfileStarterPresets.IndexOf(recipe);
        if (index < 0)
            return string.Empty;

        ProfileStarterPreset used = recipe with { LastUsedAt = DateTime.Now };
        ProfileStarterPresets[index] = used;
        RefreshProfileStarterLibrary(ensureSelection: true, refreshCategories: false);

        if (VisibleProfileStarterPresets.Contains(used))
            SelectedProfileStarter = used;

        return SaveProfileStarterLibraryPreferences();
    }

    /// <summary>
    /// Returns an empty string on success, or the warning prefixed with a space so callers can
    /// append it directly to a sentence.
    /// </summary>
    private string SaveProfileStarterLibraryPreferences()
    {
        try
        {
            _profileStarterLibraryPreferencesStore.Save(ProfileStarterPresets);
            return string.Empty;
        }
        catch (Exception ex)
        {
            return " " + Localizer.F("Vm.Recipe.LibraryWarning", ex.Message);
        }
    }

    /// <summary>
    /// Fills the editor fields from the selection via their backing fields, then raises one
    /// notification per field. With no selection, the texts are empty, the category is
    /// CustomCategory and both presets are null.
    /// </summary>
    private void LoadSelectedProfileStarterIntoEditor()
    {
        ProfileStarterPreset? selected = _selectedProfileStarter;
        _profileStarterEditorName = selected?.DisplayName ?? string.Empty;
        _profileStarterEditorDescription = selected?.DisplayDescription ?? string.Empty;
        _profileStarterEditorCategory = selected?.Category ?? ProfileStarterPreset.CustomCategory;
        _profileStarterEditorLeftPreset = selected is null
            ? null
            : LeftStickPresets.FirstOrDefault(preset => preset.Name == selected.LeftStickPresetName);
        _profileStarterEditorRightPreset = selected is null
            ? null
            : RightStickPresets.FirstOrDefault(preset => preset.Name == selected.RightStickPresetName);

        OnPropertyChanged(nameof(ProfileStarterEditorName));
        OnPropertyChanged(nameof(ProfileStarterEditorDescription));
        OnPropertyChanged(nameof(ProfileStarterEditorCategory));
        OnPropertyChanged(nameof(ProfileStarterEditorLeftPreset));
        OnPropertyChanged(nameof(ProfileStarterEditorRightPreset));
    }

    /// <summary>
    /// Resets search, category and favorites filters, then refreshes with the defaults: the
    /// selection is kept valid and categories are not recomputed.
    /// </summary>
    private void ClearProfileStarterFilter()
    {
        _profileStarterSearchText = string.Empty;
        _profileStarterCategoryFilter = ProfileStarterLibraryFilter.AllCategories;
        _profileStarterFavoritesOnly = false;
        OnPropertyChanged(nameof(ProfileStarterSearchText));
        OnPropertyChanged(nameof(ProfileStarterCategoryFilter));
        OnPropertyChanged(nameof(ProfileStarterFavoritesOnly));
        RefreshProfileStarterLibrary();
    }

    /// <summary>
    /// Clears all filters so the previous search, category or favorites setting does not hide the
    /// given recipe, then selects it. Automatic selection is off because the recipe is selected
    /// explicitly.
    /// </summary>
    private void RevealProfileStarter(ProfileStarterPreset recipe)
    {
        _profileStarterSearchText = string.Empty;
        _profileStarterCategoryFilter = ProfileStarterLibraryFilter.AllCategories;
        _profileStarterFavoritesOnly = false;
        OnPropertyChanged(nameof(ProfileStarterSearchText));
        OnPropertyChanged(nameof(ProfileStarterCategoryFilter));
        OnPropertyChanged(nameof(ProfileStarterFavoritesOnly));
        RefreshProfileStarterLibrary(ensureSelection: false, refreshCategories: true);
        SelectedProfileStarter = recipe;
    }

    /// <summary>
    /// Rebuilds VisibleProfileStarterPresets from the full list using the current filters and sort.
    /// It can also recompute the category list and repair the selection.
    /// </summary>
    private void RefreshProfileStarterLibrary(
        bool ensureSelection = true,
        bool refreshCategories = false)
    {
        if (refreshCategories)
        {
            IReadOnlyList<string> categories = ProfileStarterLibraryFilter.GetCategories(ProfileStarterPresets);
            // If the chosen category no longer exists, compared ignoring case, the filter falls
            // back to all categories before filtering.
            if (!categories.Contains(
                    _profileStarterCategoryFilter,
                    StringComparer.OrdinalIgnoreCase))
            {
                _profileStarterCategoryFilter = ProfileStarterLibraryFilter.AllCategories;
                OnPropertyChanged(nameof(ProfileStarterCategoryFilter));
            }

            // The bound category collection is cleared and refilled only when its contents differ,
            // compared ordinally.
            if (!ProfileStarterCategories.SequenceEqual(categories, StringComparer.Ordinal))
            {
                ProfileStarterCategories.Clear();
                foreach (string category in categories)
                    ProfileStarterCategories.Add(category);
            }
        }

        // When no sort option is selected, the list is sorted favorites first.
        IReadOnlyList<ProfileStarterPreset> visible = ProfileStarterLibraryFilter.Apply(
            ProfileStarterPresets,
            _profileStarterSearchText,
            _profileStarterCategoryFilter,
            _profileStarterFavoritesOnly,
            _selectedProfileStarterSortOption?.Mode ?? ProfileStarterSortMode.FavoritesFirst);

        VisibleProfileStarterPresets.Clear();
        foreach (ProfileStarterPreset recipe in visible)
            VisibleProfileStarterPresets.Add(recipe);
        OnPropertyChanged(nameof(ProfileStarterFilterSummary));

        // A null selection, or one filtered out, moves to the first visible recipe, or to null
        // when nothing is visible.
        if (ensureSelection &&
            (_selectedProfileStarter is null ||
             !VisibleProfileStarterPresets.Contains(_selectedProfileStarter)))
        {
            SelectedProfileStarter = VisibleProfileStarterPresets.FirstOrDefault();
        }
    }
}
