/*
 * Keeps the mappings view model's cached stick, trigger, diagnostics and combo state in step with
 * `_mapper`, and builds the profile-starter preview, the built-in starter presets and a
 * diagnostics report. Each `Update*` method normalizes the new value, returns early when it equals
 * the cache, then writes the cache, pushes the value to `_mapper` and raises change notifications.
 * Each `Refresh*` method works the other way: it reads `_mapper` and, when the value differs,
 * updates the cache and notifies without writing back. The combo editor fields are validated by
 * `SaveCombo`, stored in `_comboMappings`, and then `ApplyAdvancedMappings` is called.
 */
using ControllerMapper.Core.Mvvm;
using ControllerMapper.Input;
using ControllerMapper.Mapping;
using System.Windows.Input;

namespace ControllerMapper.UI.ViewModels;

public sealed partial class MappingsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Rebuilds the list of changes the selected starter would make, plus a summary line, from the
    /// mapper's current buttons, sticks and triggers.
    /// </summary>
    private void RefreshProfileStarterChangePreview()
    {
        // The old preview is cleared before the null check, so picking no starter leaves an empty
        // list rather than stale rows.
        ProfileStarterChangePreview.Clear();

        var preset = _selectedProfileStarter;
        if (preset is null)
        {
            ProfileStarterChangeSummary = Localization.Localizer.T("Vm.Starter.PickToPreview");
            return;
        }

        // Every input used by a combo (both buttons), a key sequence or a gesture is handed to the
        // analyzer as protected. The sources are the view model's own lists, not the mapper, and
        // the query is lazy, so it is only evaluated when the analyzer enumerates it.
        var protectedInputs = _comboMappings.SelectMany(combo => new[] { combo.FirstInput, combo.SecondInput })
            .Concat(_keySequenceMappings.Select(sequence => sequence.Input))
            .Concat(_buttonGestureMappings.Select(gesture => gesture.Input));

        // The three `ApplyProfileStarter*` flags are passed through, so the preview only covers
        // the parts of the starter the user chose to apply.
        var result = ProfileStarterChangeAnalyzer.Analyze(
            preset,
            _mapper.GetMappings(),
            _mapper.GetLeftStickKeyboardMapping(),
            _mapper.GetRightStickMouseMapping(),
            _mapper.GetLeftTriggerMapping(),
            _mapper.GetRightTriggerMapping(),
            LeftStickPresets,
            RightStickPresets,
            protectedInputs,
            ApplyProfileStarterButtons,
            ApplyProfileStarterSticks,
            ApplyProfileStarterTriggers);

        foreach (var item in result.Items)
        {
            ProfileStarterChangePreview.Add(item);
        }

        ProfileStarterChangeSummary = result.Summary;
    }

    /// <summary>
    /// Returns a starter name that no existing preset uses.
    /// </summary>
    private string CreateUniqueProfileStarterName(string requestedName)
    {
        // An unused name is returned as given. The comparison ignores case, so "fps keyboard"
        // counts as taken when "FPS keyboard" exists.
        if (!ProfileStarterPresets.Any(item => string.Equals(item.Name, requestedName, StringComparison.OrdinalIgnoreCase)))
        {
            return requestedName;
        }

        // Long names are cut to their first 58 characters before the copy suffix is added. A
        // 70-character name keeps only its first 58.
        var baseName = requestedName.Length > 58 ? requestedName[..58] : requestedName;
        var index = 1;
        string candidate;

        // The first try uses the un-numbered copy format, and later tries pass 2, 3 and so on. For
        // example, with both the plain copy name and copy 2 taken, the loop stops at copy 3. The
        // loop runs until a free name is found.
        do
        {
            candidate = index == 1 ? Localization.Localizer.F("Vm.Recipe.ImportedCopy", baseName) : Localization.Localizer.F("Vm.Recipe.ImportedCopyN", baseName, index);
            index++;
        }
        while (ProfileStarterPresets.Any(item => string.Equals(item.Name, candidate, StringComparison.OrdinalIgnoreCase)));

        return candidate;
    }

    /// <summary>
    /// Turns a display name into something usable as a file name.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalidCharacters = System.IO.Path.GetInvalidFileNameChars();
        // Each character that `Path.GetInvalidFileNameChars` reports is replaced by '-', and the
        // result is trimmed afterwards. For example, "A/B " becomes "A-B".
        var sanitized = new string(value.Select(character => invalidCharacters.Contains(character) ? '-' : character).ToArray()).Trim();
        // A name that ends up empty or all whitespace, such as "   ", falls back to
        // "profile-starter".
        return string.IsNullOrWhiteSpace(sanitized) ? "profile-starter" : sanitized;
    }

    /// <summary>
    /// Built-in FPS starter. It shares the "WASD Classic" left-stick preset and the trigger outputs
    /// with the Action starter, but uses the "FPS" right-stick preset and swaps the keys on X/Y and
    /// on the bumpers.
    /// </summary>
    private static ProfileStarterPreset CreateFpsProfileStarter() =>
        new(
            Name: "FPS keyboard",
            Description: "Familiar shortcuts for movement, aiming and quick actions.",
            LeftStickPresetName: "WASD Classic",
            RightStickPresetName: "FPS",
            ButtonMappings: CreateButtonMappings(
                (ControllerButtons.A, Keyboard(Key.Space)),
                (ControllerButtons.B, Keyboard(Key.LeftCtrl)),
                (ControllerButtons.X, Keyboard(Key.R)),
                (ControllerButtons.Y, Keyboard(Key.E)),
                (ControllerButtons.LeftBumper, Keyboard(Key.LeftShift)),
                (ControllerButtons.RightBumper, Keyboard(Key.Q)),
                (ControllerButtons.LeftStick, Keyboard(Key.C)),
                (ControllerButtons.RightStick, Keyboard(Key.F)),
                (ControllerButtons.DPadUp, Keyboard(Key.D1)),
                (ControllerButtons.DPadDown, Keyboard(Key.D2)),
                (ControllerButtons.DPadLeft, Keyboard(Key.D3)),
                (ControllerButtons.DPadRight, Keyboard(Key.D4)),
                (ControllerButtons.Menu, Keyboard(Key.Escape)),
                (ControllerButtons.View, Keyboard(Key.Tab))),
            LeftTriggerMapping: new TriggerMapping(Mouse(MappingOutputKind.RightMouseButton), 0.2f),
            RightTriggerMapping: new TriggerMapping(Mouse(MappingOutputKind.LeftMouseButton), 0.2f))
        {
            Category = "FPS",
            BuiltInKey = "FpsKeyboard",
            IsBuiltIn = true
        };

    /// <summary>
    /// Built-in Action starter. Compared with the FPS starter, X/Y send E/R instead of R/E and the
    /// bumpers send Q/LeftShift instead of LeftShift/Q.
    /// </summary>
    private static ProfileStarterPreset CreateActionProfileStarter() =>
        new(
            Name: "Action / TPS",
            Description: "A balance between movement, camera and contextual actions.",
            LeftStickPresetName: "WASD Classic",
            RightStickPresetName: "Balanced",
            ButtonMappings: CreateButtonMappings(
                (ControllerButtons.A, Keyboard(Key.Space)),
                (ControllerButtons.B, Keyboard(Key.LeftCtrl)),
                (ControllerButtons.X, Keyboard(Key.E)),
                (ControllerButtons.Y, Keyboard(Key.R)),
                (ControllerButtons.LeftBumper, Keyboard(Key.Q)),
                (ControllerButtons.RightBumper, Keyboard(Key.LeftShift)),
                (ControllerButtons.LeftStick, Keyboard(Key.C)),
                (ControllerButtons.RightStick, Keyboard(Key.F)),
                (ControllerButtons.DPadUp, Keyboard(Key.D1)),
                (ControllerButtons.DPadDown, Keyboard(Key.D2)),
                (ControllerButtons.DPadLeft, Keyboard(Key.D3)),
                (ControllerButtons.DPadRight, Keyboard(Key.D4)),
                (ControllerButtons.Menu, Keyboard(Key.Escape)),
                (ControllerButtons.View, Keyboard(Key.Tab))),
            LeftTriggerMapping: new TriggerMapping(Mouse(MappingOutputKind.RightMouseButton), 0.2f),
            RightTriggerMapping: new TriggerMapping(Mouse(MappingOutputKind.LeftMouseButton), 0.2f))
        {
            Category = "Action",
            BuiltInKey = "Action",
            IsBuiltIn = true
        };

    /// <summary>
    /// Built-in minimal starter. It maps only six buttons, sends Escape from both B and Menu and
    /// Tab from both X and View, and leaves both triggers at `TriggerMapping.Default`.
    /// </summary>
    private static ProfileStarterPreset CreateMinimalProfileStarter() =>
        new(
            Name: "Minimal test",
            Description: "Only the essential actions, to check the setup safely.",
            LeftStickPresetName: "WASD Classic",
            RightStickPresetName: "Balanced",
            ButtonMappings: CreateButtonMappings(
                (ControllerButtons.A, Keyboard(Key.Space)),
                (ControllerButtons.B, Keyboard(Key.Escape)),
                (ControllerButtons.X, Keyboard(Key.Tab)),
                (ControllerButtons.Y, Keyboard(Key.E)),
                (ControllerButtons.Menu, Keyboard(Key.Escape)),
                (ControllerButtons.View, Keyboard(Key.Tab))),
            LeftTriggerMapping: TriggerMapping.Default,
            RightTriggerMapping: TriggerMapping.Default)
        {
            Category = "Test",
            BuiltInKey = "MinimalTest",
            IsBuiltIn = true
        };

    /// <summary>
    /// Builds a button-to-output dictionary from tuples. `ToDictionary` throws an
    /// `ArgumentException` if the same button appears twice, so each preset may list a button only
    /// once.
    /// </summary>
    private static IReadOnlyDictionary<ControllerButtons, MappingOutput> CreateButtonMappings(
        params (ControllerButtons Button, MappingOutput Output)[] mappings) =>
        mappings.ToDictionary(item => item.Button, item => item.Output);

    /// <summary>
    /// Keyboard output carrying the given key.
    /// </summary>
    private static MappingOutput Keyboard(Key key) =>
        new(MappingOutputKind.Keyboard, key);

    /// <summary>
    /// Mouse output built from the kind alone, with no key.
    /// </summary>
    private static MappingOutput Mouse(MappingOutputKind kind) =>
        new(kind);

    /// <summary>
    /// Plain-text report: a header, a timestamp, a blank line, then one line per current
    /// diagnostic.
    /// </summary>
    private string BuildDiagnosticsReport()
    {
        // The timestamp uses the "G" format, local time and the current culture's general date and
        // time pattern.
        var lines = new List<string>
        {
            Localization.Localizer.T("Vm.Report.Header"),
            Localization.Localizer.F("Vm.Report.Generated", DateTime.Now.ToString("G")),
            string.Empty
        };

        // Each diagnostic becomes "[Severity] Title: Message", in the order the `Diagnostics`
        // collection holds them.
        lines.AddRange(Diagnostics.Select(diagnostic =>
            $"[{diagnostic.SeverityDisplayName}] {diagnostic.Title}: {diagnostic.Message}"));

        // With no diagnostics the blank entry is last, so the joined text ends with a newline.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Reruns the analyzer over every kind of mapping the mapper holds and replaces the contents of
    /// `Diagnostics`.
    /// </summary>
    private void RefreshDiagnostics()
    {
        // All inputs come from `_mapper`, not from the view model's cached lists, so the results
        // reflect what the mapper holds at this moment.
        var diagnostics = MappingDiagnosticsAnalyzer.Analyze(
            _mapper.GetMappings(),
            _mapper.GetComboMappings(),
            _mapper.GetKeySequenceMappings(),
            _mapper.GetLeftTriggerMapping(),
            _mapper.GetRightTriggerMapping(),
            _mapper.GetLeftStickKeyboardMapping(),
            _mapper.GetRightStickMouseMapping(),
            _mapper.GetButtonGestureMappings(),
            _mapper.GetVirtualControllerType(),
            _mapper.GetShiftLayers(),
            _mapper.GetMacros(),
            _mapper.GetKeyboardMouseMappings());

        // Clear-then-add refills the existing collection in place rather than assigning a new one.
        Diagnostics.Clear();

        foreach (var diagnostic in diagnostics)
        {
            Diagnostics.Add(diagnostic);
        }

        // These two notifications are raised only after the collection holds the new entries.
        OnPropertyChanged(nameof(DiagnosticSummary));
        OnPropertyChanged(nameof(HasRepairableDiagnostics));
    }

    /// <summary>
    /// Applies a left-stick keyboard mapping coming from the UI.
    /// </summary>
    private void UpdateLeftStickKeyboardMapping(StickKeyboardMapping mapping)
    {
        // The value is normalized before the equality check, so an input that normalizes to the
        // current mapping is a no-op: no mapper write and no notifications.
        mapping = mapping.Normalized();

        if (_leftStickKeyboardMapping == mapping)
        {
            return;
        }

        _leftStickKeyboardMapping = mapping;

        // A manual edit that no longer matches the selected preset clears the selection. While a
        // preset is being applied, `_isApplyingLeftStickPreset` suppresses this, so the preset
        // being applied is not deselected mid-way.
        if (!_isApplyingLeftStickPreset && _selectedLeftStickPreset is not null && !_selectedLeftStickPreset.Matches(mapping))
        {
            _selectedLeftStickPreset = null;
            OnPropertyChanged(nameof(SelectedLeftStickPreset));
        }

        // The cache is updated before the mapper write.
        _mapper.SetLeftStickKeyboardMapping(mapping);
        NotifyLeftStickKeyboardPropertiesChanged();
    }

    /// <summary>
    /// Pulls the left-stick mapping from the mapper when it changed outside this view model. The
    /// value is compared as returned, without normalizing.
    /// </summary>
    private void RefreshLeftStickKeyboardMapping()
    {
        var mapping = _mapper.GetLeftStickKeyboardMapping();

        if (_leftStickKeyboardMapping == mapping)
        {
            return;
        }

        _leftStickKeyboardMapping = mapping;
        // The preset selection is re-derived from the mapping: the first preset that matches, or
        // null if none does. `NotifyLeftStickKeyboardPropertiesChanged` already raises
        // `SelectedLeftStickPreset`.
        _selectedLeftStickPreset = LeftStickPresets.FirstOrDefault(preset => preset.Matches(mapping));
        NotifyLeftStickKeyboardPropertiesChanged();
    }

    /// <summary>
    /// Same flow as the left-stick update, but for the right-stick mouse mapping and its preset
    /// selection.
    /// </summary>
    private void UpdateRightStickMouseMapping(StickMouseMapping mapping)
    {
        mapping = mapping.Normalized();

        if (_rightStickMouseMapping == mapping)
        {
            return;
        }

        _rightStickMouseMapping = mapping;

        // `_isApplyingRightStickPreset` keeps the selection while a preset is being applied. Any
        // other edit that diverges from the selected preset clears it.
        if (!_isApplyingRightStickPreset && _selectedRightStickPreset is not null && !_selectedRightStickPreset.Matches(mapping))
        {
            _selectedRightStickPreset = null;
            OnPropertyChanged(nameof(SelectedRightStickPreset));
        }

        _mapper.SetRightStickMouseMapping(mapping);
        NotifyRightStickMousePropertiesChanged();
    }

    /// <summary>
    /// Pulls the right-stick mouse mapping from the mapper and re-derives the matching right-stick
    /// preset, or null.
    /// </summary>
    private void RefreshRightStickMouseMapping()
    {
        var mapping = _mapper.GetRightStickMouseMapping();

        if (_rightStickMouseMapping == mapping)
        {
            return;
        }

        _rightStickMouseMapping = mapping;
        _selectedRightStickPreset = RightStickPresets.FirstOrDefault(preset => preset.Matches(mapping));
        NotifyRightStickMousePropertiesChanged();
    }

    /// <summary>
    /// The right-stick keyboard mapping has no preset tracking. It is only normalized, compared,
    /// cached and pushed to the mapper.
    /// </summary>
    private void UpdateRightStickKeyboardMapping(StickKeyboardMapping mapping)
    {
        mapping = mapping.Normalized();

        if (_rightStickKeyboardMapping == mapping)
        {
            return;
        }

        _rightStickKeyboardMapping = mapping;
        _mapper.SetRightStickKeyboardMapping(mapping);
        NotifyRightStickKeyboardPropertiesChanged();
    }

    /// <summary>
    /// Pulls the right-stick keyboard mapping from the mapper, with no preset lookup.
    /// </summary>
    private void RefreshRightStickKeyboardMapping()
    {
        var mapping = _mapper.GetRightStickKeyboardMapping();

        if (_rightStickKeyboardMapping == mapping)
        {
            return;
        }

        _rightStickKeyboardMapping = mapping;
        NotifyRightStickKeyboardPropertiesChanged();
    }

    /// <summary>
    /// `RightStickMode` is raised here and in the mouse notifier too, since both right-stick
    /// mappings feed that property.
    /// </summary>
    private void NotifyRightStickKeyboardPropertiesChanged()
    {
        OnPropertyChanged(nameof(RightStickMode));
        OnPropertyChanged(nameof(RightStickKeyDeadzone));
        OnPropertyChanged(nameof(RightStickKeyDeadzoneDisplay));
        OnPropertyChanged(nameof(RightStickUpKeyDisplay));
        OnPropertyChanged(nameof(RightStickDownKeyDisplay));
        OnPropertyChanged(nameof(RightStickLeftKeyDisplay));
        OnPropertyChanged(nameof(RightStickRightKeyDisplay));
    }

    /// <summary>
    /// Both triggers are normalized and written together through one `SetTriggerMappings` call.
    /// </summary>
    private void UpdateTriggerMappings(TriggerMapping leftTriggerMapping, TriggerMapping rightTriggerMapping)
    {
        leftTriggerMapping = leftTriggerMapping.Normalized();
        rightTriggerMapping = rightTriggerMapping.Normalized();

        // Nothing is written unless at least one side changed. If only the left changed, both
        // values are still sent.
        if (_leftTriggerMapping == leftTriggerMapping && _rightTriggerMapping == rightTriggerMapping)
        {
            return;
        }

        _leftTriggerMapping = leftTriggerMapping;
        _rightTriggerMapping = rightTriggerMapping;
        _mapper.SetTriggerMappings(leftTriggerMapping, rightTriggerMapping);
        NotifyTriggerPropertiesChanged();
    }

    /// <summary>
    /// Pulls both trigger mappings from the mapper and notifies only when one of them differs from
    /// the cache.
    /// </summary>
    private void RefreshTriggerMappings()
    {
        var leftTriggerMapping = _mapper.GetLeftTriggerMapping();
        var rightTriggerMapping = _mapper.GetRightTriggerMapping();

        if (_leftTriggerMapping == leftTriggerMapping && _rightTriggerMapping == rightTriggerMapping)
        {
            return;
        }

        _leftTriggerMapping = leftTriggerMapping;
        _rightTriggerMapping = rightTriggerMapping;
        NotifyTriggerPropertiesChanged();
    }

    /// <summary>
    /// Raises every left-stick property the UI binds to, including the preset selection, since all
    /// of them depend on `_leftStickKeyboardMapping`.
    /// </summary>
    private void NotifyLeftStickKeyboardPropertiesChanged()
    {
        OnPropertyChanged(nameof(IsLeftStickKeyboardEnabled));
        OnPropertyChanged(nameof(LeftStickMode));
        OnPropertyChanged(nameof(LeftStickDeadzone));
        OnPropertyChanged(nameof(LeftStickDeadzoneDisplay));
        OnPropertyChanged(nameof(LeftStickUpKeyDisplay));
        OnPropertyChanged(nameof(LeftStickDownKeyDisplay));
        OnPropertyChanged(nameof(LeftStickLeftKeyDisplay));
        OnPropertyChanged(nameof(LeftStickRightKeyDisplay));
        OnPropertyChanged(nameof(SelectedLeftStickPreset));
    }

    /// <summary>
    /// Raises every right-stick mouse property, including display strings and the preset selection,
    /// after `_rightStickMouseMapping` changes.
    /// </summary>
    private void NotifyRightStickMousePropertiesChanged()
    {
        OnPropertyChanged(nameof(IsRightStickMouseEnabled));
        OnPropertyChanged(nameof(RightStickMode));
        OnPropertyChanged(nameof(RightStickSensitivityX));
        OnPropertyChanged(nameof(RightStickSensitivityY));
        OnPropertyChanged(nameof(RightStickMouseDeadzone));
        OnPropertyChanged(nameof(RightStickSmoothing));
        OnPropertyChanged(nameof(RightStickResponseCurve));
        OnPropertyChanged(nameof(RightStickSensitivityXDisplay));
        OnPropertyChanged(nameof(RightStickSensitivityYDisplay));
        OnPropertyChanged(nameof(RightStickMouseDeadzoneDisplay));
        OnPropertyChanged(nameof(RightStickSmoothingDisplay));
        OnPropertyChanged(nameof(RightStickResponseCurveDisplay));
        OnPropertyChanged(nameof(RightStickResponseCurveDescription));
        OnPropertyChanged(nameof(SelectedRightStickPreset));
    }

    /// <summary>
    /// Raises both triggers' properties together, since the update and refresh methods replace both
    /// cached values as a pair.
    /// </summary>
    private void NotifyTriggerPropertiesChanged()
    {
        OnPropertyChanged(nameof(LeftTriggerOutputKind));
        OnPropertyChanged(nameof(RightTriggerOutputKind));
        OnPropertyChanged(nameof(LeftTriggerKey));
        OnPropertyChanged(nameof(RightTriggerKey));
        OnPropertyChanged(nameof(IsLeftTriggerKeyboard));
        OnPropertyChanged(nameof(IsRightTriggerKeyboard));
        OnPropertyChanged(nameof(LeftTriggerKeyDisplay));
        OnPropertyChanged(nameof(RightTriggerKeyDisplay));
        OnPropertyChanged(nameof(LeftTriggerThreshold));
        OnPropertyChanged(nameof(RightTriggerThreshold));
        OnPropertyChanged(nameof(LeftTriggerThresholdDisplay));
        OnPropertyChanged(nameof(RightTriggerThresholdDisplay));
    }

    /// <summary>
    /// Resets the combo editor to a new, unsaved combo: LeftBumper + A sending keyboard F1, with no
    /// desktop inputs.
    /// </summary>
    private void PrepareNewCombo()
    {
        // The selection is cleared before the fields are reset, so whatever the `SelectedCombo`
        // setter does runs before the defaults are written.
        SelectedCombo = null;
        // With no editing id, `SaveCombo` gives the combo a fresh `Guid` and appends it instead of
        // replacing an existing one.
        _editingComboId = null;
        _comboFirstInput = ControllerButtons.LeftBumper;
        _comboSecondInput = ControllerButtons.A;
        _comboFirstDesktop = null;
        _comboSecondDesktop = null;
        _comboOutputKind = MappingOutputKind.Keyboard;
        _comboKey = Key.F1;
        NotifyComboEditorPropertiesChanged();
        AdvancedStatusMessage = Localization.Localizer.T("Vm.Adv.NewCombo");
    }

    /// <summary>
    /// Validates the editor fields and inserts or replaces the combo. Each failed check throws an
    /// `InvalidOperationException` with a localized message inside `RunAdvancedOperation`.
    /// </summary>
    private void SaveCombo()
    {
        RunAdvancedOperation(() =>
        {
            // A desktop input that is set must be valid.
            if ((_comboFirstDesktop is not null && !_comboFirstDesktop.Value.IsValid) ||
                (_comboSecondDesktop is not null && !_comboSecondDesktop.Value.IsValid))
            {
                throw new InvalidOperationException(Localization.Localizer.T("Vm.Adv.ComboNeedsKey"));
            }

            // When either desktop input is set, only the desktop values are compared, so one set
            // and one null counts as different. Otherwise the two controller buttons are compared,
            // so LeftBumper + LeftBumper is rejected.
            if ((_comboFirstDesktop is not null || _comboSecondDesktop is not null)
                ? _comboFirstDesktop == _comboSecondDesktop
                : ComboFirstInput == ComboSecondInput)
            {
                throw new InvalidOperationException(Localization.Localizer.T("Vm.Adv.ComboSameButton"));
            }

            // Neither controller button may already be used by a key sequence or a gesture. This
            // check uses `ComboFirstInput` and `ComboSecondInput` even when desktop inputs are
            // set.
            if (_keySequenceMappings.Any(sequence =>
                    sequence.Input == ComboFirstInput || sequence.Input == ComboSecondInput))
            {
                throw new InvalidOperationException(Localization.Localizer.T("Vm.Adv.ComboHasSequence"));
            }

            if (_buttonGestureMappings.Any(gesture =>
                    gesture.Input == ComboFirstInput || gesture.Input == ComboSecondInput))
            {
                throw new InvalidOperationException(Localization.Localizer.T("Vm.Adv.ComboHasGesture"));
            }

            // Reusing `_editingComboId` gives an edited combo the same id, so the lookup below
            // finds it and replaces it in place.
            var combo = new ComboMapping(
                _editingComboId ?? Guid.NewGuid(),
                ComboFirstInput,
                ComboSecondInput,
                CreateComboOutput(),
                _comboFirstDesktop,
                _comboSecondDesktop);

            // A found id keeps the combo at its list position. A new id appends it at the end.
            var existingIndex = _comboMappings.FindIndex(item => item.Id == combo.Id);

            if (existingIndex >= 0)
            {
                _comboMappings[existingIndex] = combo;
            }
            else
            {
                _comboMappings.Add(combo);
            }

            ApplyAdvancedMappings();
            AdvancedStatusMessage = Localization.Localizer.T("Vm.Adv.ComboSaved");
        });
    }

    /// <summary>
    /// Removes the selected combo and resets the editor.
    /// </summary>
    private void DeleteSelectedCombo()
    {
        RunAdvancedOperation(() =>
        {
            // Throws when no combo is selected.
            if (SelectedCombo is not { } selected)
            {
                throw new InvalidOperationException(Localization.Localizer.T("Vm.Adv.SelectComboToDelete"));
            }

            // Removal is by id, so every entry with that id is removed.
            _comboMappings.RemoveAll(combo => combo.Id == selected.Id);
            ApplyAdvancedMappings();
            // `PrepareNewCombo` sets its own status message, so the deleted message is written
            // after it to be the one shown.
            PrepareNewCombo();
            AdvancedStatusMessage = Localization.Localizer.T("Vm.Adv.ComboDeleted");
        });
    }
}
