using System.Collections.ObjectModel;
using System.Windows.Input;
using ControllerMapper.Core.Mvvm;
using ControllerMapper.Input;
using ControllerMapper.Mapping;
using MouseButton = ControllerMapper.Mouse.MouseButton;

namespace ControllerMapper.UI.ViewModels;

/// <summary>
/// ViewModel of the Mappings tab. Reads and writes mappings synchronously through
/// the <see cref="IInputMapper"/>: with a live mapper, a change takes effect instantly,
/// even while the controller is in use.
/// </summary>
public sealed partial class MappingsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Populates the keyboard/mouse collection from the initial mappings once and
    /// keeps it in sync with later external changes (profile switch, import).
    /// </summary>
    private void InitializeKeyboardMouse()
    {
        foreach (KeyboardMouseMapping mapping in _mapper.GetKeyboardMouseMappings())
        {
            KeyboardMouseItems.Add(
                new KeyboardMouseItemViewModel(mapping, OnKeyboardMouseItemChanged));
        }

        KeyboardMouseItems.CollectionChanged +=
            (_, _) =>
            {
                OnPropertyChanged(nameof(HasKeyboardMouseItems));
                OnPropertyChanged(nameof(CanAddKeyboardMouse));
            };
        // Item text is localized, so it is rebuilt on a language change; the event may arrive off
        // the UI thread, hence the dispatch.
        _keyboardMouseLanguageChanged =
            (_, _) => RunOnUiThread(() =>
            {
                foreach (KeyboardMouseItemViewModel item in KeyboardMouseItems)
                {
                    item.RefreshText();
                }
            });
        Localization.Localizer.LanguageChanged += _keyboardMouseLanguageChanged;
    }

    /// <summary>An entry, key or row button has changed - push to the mapper.</summary>
    private void OnKeyboardMouseItemChanged(KeyboardMouseItemViewModel item)
    {
        PushKeyboardMouseMappings();
    }

    /// <summary>Pushes all entries into the mapper.</summary>
    private void PushKeyboardMouseMappings()
    {
        // Set while SyncKeyboardMouseFromMapper rebuilds the items; without it, each Add would
        // push a partial list back into the mapper, overwriting the new profile's mappings.
        if (_syncingKeyboardMouse)
        {
            return;
        }

        _mapper.SetKeyboardMouseMappings(
            KeyboardMouseItems.Select(item => item.ToMapping()).ToArray());
    }

    /// <summary>
    /// Takes over the mapper state; runs when profiles are switched or imported.
    /// The suppression reverts editor state that belongs to the old profile,
    /// without writing it back into the new one.
    /// </summary>
    private void SyncKeyboardMouseFromMapper()
    {
        IReadOnlyList<KeyboardMouseMapping> mappings = _mapper.GetKeyboardMouseMappings();

        // If the mapper already holds exactly what the editor shows, nothing is rebuilt, so the
        // items, their state and the status text survive a sync that changed nothing.
        if (mappings.SequenceEqual(KeyboardMouseItems.Select(item => item.ToMapping())))
        {
            return;
        }

        _syncingKeyboardMouse = true;
        try
        {
            KeyboardMouseItems.Clear();
            foreach (KeyboardMouseMapping mapping in mappings)
            {
                KeyboardMouseItems.Add(new KeyboardMouseItemViewModel(mapping, OnKeyboardMouseItemChanged));
            }

            KeyboardMouseStatus = string.Empty;
        }
        finally
        {
            _syncingKeyboardMouse = false;
        }
    }

    // ------------------------------------------------------------------
    // Layers

    public ObservableCollection<LayerTabViewModel> LayerTabs { get; }

    public LayerTabViewModel? SelectedLayerTab
    {
        get => _selectedLayerTab;
        set
        {
            // A null from the view is ignored, so a selection always exists once the tabs are
            // built.
            if (value is null || !SetProperty(ref _selectedLayerTab, value))
            {
                return;
            }

            SelectedMapping = null;
            LayerStatusMessage = string.Empty;
            RaiseSelectedLayer();
            LoadItems();
        }
    }

    public ShiftLayer? SelectedLayer => _selectedLayerTab?.Layer;

    public bool HasSelectedLayer => SelectedLayer is not null;

    /// <summary>At most ten layers besides the base profile.</summary>
    public bool CanAddLayer => _layers.Count < ShiftLayer.MaxLayers;

    /// <summary>The controller inputs offered as shift buttons.</summary>
    public IReadOnlyList<ControllerInputChoice> ShiftButtonChoices =>
        ControllerInputCatalog.Choices;

    public string SelectedLayerName
    {
        get => SelectedLayer?.Name ?? string.Empty;
        set
        {
            ShiftLayer? layer = SelectedLayer;
            // Blank names are rejected and the name is compared after trimming, so whitespace-only
            // edits never produce a new layer copy.
            if (layer is not null && !string.IsNullOrWhiteSpace(value) && value.Trim() != layer.Name)
            {
                ReplaceLayer(layer with { Name = value.Trim() });
            }
        }
    }

    public ControllerButtons SelectedLayerShiftButton
    {
        get => SelectedLayer?.ShiftButton ?? ControllerButtons.None;
        set
        {
            ShiftLayer? layer = SelectedLayer;
            if (layer is null || value == ControllerButtons.None || value == layer.ShiftButton)
            {
                return;
            }

            // Each shift button belongs to at most one layer; a taken button is refused with a
            // message naming the owning layer.
            ShiftLayer? owner = _layers.FirstOrDefault(other =>
                other.Id != layer.Id && other.ShiftButton == value);

            if (owner is not null)
            {
                LayerStatusMessage = Localization.Localizer.F("Layer.ShiftTaken",
                    ControllerInputCatalog.DisplayName(value), owner.Name);
                // Raised even though nothing was stored, so the bound picker snaps back to the
                // layer's current shift button instead of showing the refused choice.
                OnPropertyChanged();
                return;
            }

            // Mappings on the new shift button are dropped because a shift button no longer
            // carries its own mappings on this layer.
            ReplaceLayer(layer with
            {
                ShiftButton = value,
                Mappings = layer.Mappings.Where(mapping => mapping.Input != value).ToArray()
            });
        }
    }

    public ShiftLayerMode SelectedLayerMode
    {
        get => SelectedLayer?.Mode ?? ShiftLayerMode.Hold;
        set
        {
            ShiftLayer? layer = SelectedLayer;
            if (layer is not null && value != layer.Mode)
            {
                ReplaceLayer(layer with { Mode = value });
            }
        }
    }

    public string LayerStatusMessage
    {
        get => _layerStatusMessage;
        private set => SetProperty(ref _layerStatusMessage, value);
    }

    public RelayCommand AddLayerCommand { get; private set; } = null!;

    public RelayCommand DeleteLayerCommand { get; private set; } = null!;

    private void InitializeLayers()
    {
        AddLayerCommand = new RelayCommand(AddLayer);
        DeleteLayerCommand = new RelayCommand(DeleteSelectedLayer);
        _mapper.ActiveLayerChanged += OnActiveLayerChanged;
        SyncLayersFromMapper();
        LoadItems();
    }

    /// <summary>
    /// Rebuilds the editable copy from the engine state.
    /// Profile switching and imports also arrive here, not just engine pressing.
    /// </summary>
    private void SyncLayersFromMapper()
    {
        // A pending id set by ReplaceLayer, AddLayer or DeleteSelectedLayer takes priority over
        // the current tab, since the tabs may be rebuilt below. It is consumed here so a later
        // external sync falls back to the current selection.
        Guid? selectedId = _pendingLayerSelection ?? SelectedLayer?.Id;
        _pendingLayerSelection = null;

        _layers.Clear();
        _layers.AddRange(_mapper.GetShiftLayers());

        // Tab 0 is always the base tab with a null id, so the layers match when the remaining tab
        // ids equal the layer ids in order. Then the tabs are updated in place, which keeps the
        // bound tab objects and the selection stable.
        bool sameStructure = LayerTabs.Count == _layers.Count + 1
            && LayerTabs.Skip(1).Select(tab => tab.Id).SequenceEqual(
                _layers.Select(layer => (Guid?)layer.Id));

        if (sameStructure)
        {
            for (int i = 0; i < _layers.Count; i++)
            {
                LayerTabs[i + 1].Update(_layers[i]);
            }
        }
        else
        {
            LayerTabs.Clear();
            LayerTabs.Add(new LayerTabViewModel(null));
            foreach (ShiftLayer layer in _layers)
            {
                LayerTabs.Add(new LayerTabViewModel(layer));
            }
        }

        // Picks the tab of the pending or previously selected layer by id; if that layer no longer
        // exists (deleted or gone after an import), the view falls back to the base tab at index
        // 0.
        LayerTabViewModel selection =
            LayerTabs.FirstOrDefault(candidate => candidate.Id == selectedId)
            ?? LayerTabs[0];

        // The tab is set through the field so the SelectedLayerTab setter does not run LoadItems
        // again; only a real change of tab clears the selected mapping and notifies the view.
        if (!ReferenceEquals(selection, _selectedLayerTab))
        {
            _selectedLayerTab = selection;
            SelectedMapping = null;
            OnPropertyChanged(nameof(SelectedLayerTab));
        }

        RaiseSelectedLayer();
        UpdateLiveLayer();
    }

    /// <summary>
    /// Fills the grid with the viewed layer: its own buttons and otherwise the
    /// inherited base profile. The fallback list is computed once, not per button.
    /// </summary>
    private void LoadItems()
    {
        ShiftLayer? viewing = SelectedLayer;
        var baseMappings = _mapper.GetMappings()
            .ToDictionary(mapping => mapping.Input, mapping => mapping.Output);

        foreach (MappingItemViewModel item in Mappings)
        {
            // A button without a base mapping inherits Disabled. The lookup is keyed by input, so
            // ToDictionary assumes the base profile has at most one mapping per button and would
            // throw on a duplicate.
            MappingOutput fallback =
                baseMappings.TryGetValue(item.Input, out MappingOutput f) ? f : MappingOutput.Disabled;

            // On the base tab the cell shows the profile output directly; on a layer it shows the
            // layer's own output, with the base value passed along as the inherited fallback.
            item.Load(viewing is null ? fallback : viewing.OutputFor(item.Input),
                viewing is not null, fallback, ShiftRoleFor(item.Input, viewing));
        }
    }

    /// <summary>
    /// What a button does as a shift - announced both on its own layer and on
    /// others, where it no longer carries its own mappings.
    /// </summary>
    private string? ShiftRoleFor(ControllerButtons button, ShiftLayer? viewing)
    {
        // Found by exact equality with the button value, so only a layer whose shift button is
        // this single input matches.
        ShiftLayer? shifting = _layers.FirstOrDefault(layer => layer.ShiftButton == button);

        if (shifting is null)
        {
            return null;
        }

        if (viewing?.Id == shifting.Id)
        {
            return Localization.Localizer.T(shifting.Mode == ShiftLayerMode.Hold
                ? "Layer.ShiftRole.ThisHold" : "Layer.ShiftRole.ThisToggle");
        }

        return Localization.Localizer.F(
            shifting.Mode == ShiftLayerMode.Hold ? "Layer.ShiftRole.Hold" : "Layer.ShiftRole.Toggle",
            shifting.Name);
    }

    /// <summary>
    /// Stores a cell change into the viewed layer - or, on the base layer, into
    /// the profile. Binding a button first frees it anywhere else, so no button
    /// resolves two ways: the profile's binding or exactly one layer's.
    /// </summary>
    private void ApplyItem(ControllerButtons button, MappingOutput? output)
    {
        ShiftLayer? layer = SelectedLayer;

        if (layer is null)
        {
            // On the base tab, a null output means "unbound", stored as Disabled, since the
            // profile has no inheritance to fall back on.
            _mapper.SetMapping(button, output ?? MappingOutput.Disabled);
            return;
        }

        // Removes any existing entry for the button first, so the layer holds at most one mapping
        // per input. A null output leaves the button without its own mapping, so it falls back to
        // the base profile.
        var mappings = layer.Mappings.Where(mapping => mapping.Input != button).ToList();

        if (output is { } value)
        {
            mappings.Add(new ControllerMapping(button, value));
        }

        ReplaceLayer(layer with { Mappings = mappings.ToArray() });
    }

    /// <summary>
    /// Publishes a changed layer copy; the engine validates it too (reserved or
    /// taken shift buttons). The pending selection carries this layer's own tab
    /// across the rebuild SyncLayersFromMapper performs - ids keep existing tabs.
    /// </summary>
    private void ReplaceLayer(ShiftLayer updated)
    {
        int index = _layers.FindIndex(layer => layer.Id == updated.Id);

        if (index < 0)
        {
            return;
        }

        LayerStatusMessage = string.Empty;

        var layers = _layers.ToList();
        layers[index] = updated;
        // Set before SetShiftLayers, because the mapper may call back into SyncLayersFromMapper
        // synchronously, and that sync must reselect this layer.
        _pendingLayerSelection = updated.Id;
        _mapper.SetShiftLayers(layers);
        // An unchanged set raises no sync, so the id is dropped here rather than left to reselect
        // this layer on a later, unrelated sync.
        _pendingLayerSelection = null;
    }

    /// <summary>
    /// Adds a layer with a free shift button: the first preferred shoulder
    /// button no layer uses, falling back to the first free button of the catalog.
    /// </summary>
    private void AddLayer()
    {
        if (!CanAddLayer)
        {
            LayerStatusMessage = Localization.Localizer.F("Layer.Limit", ShiftLayer.MaxLayers);
            return;
        }

        // ORs all shift buttons in use into one flag mask; a button is free when its bit is not
        // set in the mask.
        ControllerButtons used = _layers.Aggregate(ControllerButtons.None,
            (current, layer) => current | layer.ShiftButton);

        ControllerButtons shift =
            PreferredShiftButtons.FirstOrDefault(button => (used & button) == 0);

        if (shift == ControllerButtons.None)
        {
            // With at most ten layers, First assumes the catalog always has a button outside the
            // used mask; otherwise it throws.
            shift = ControllerInputCatalog.Buttons.First(button => (used & button) == 0);
        }

        int number = 1;
        // Picks the lowest number whose localized default name is not taken, e.g. layers "1" and
        // "3" give "2". Names are compared in the current language.
        while (_layers.Any(layer =>
            layer.Name == Localization.Localizer.F("Layer.DefaultName", number)))
        {
            number++;
        }

        var layer = new ShiftLayer(Guid.NewGuid(),
            Localization.Localizer.F("Layer.DefaultName", number), shift,
            ShiftLayerMode.Hold, Array.Empty<ControllerMapping>());

        _pendingLayerSelection = layer.Id;
        _mapper.SetShiftLayers([.. _layers, layer]);
        LayerStatusMessage = Localization.Localizer.F("Layer.Added", layer.Name,
            ControllerInputCatalog.DisplayName(shift));
    }

    /// <summary>Removes the selected layer; the view returns to the base tab.</summary>
    private void DeleteSelectedLayer()
    {
        ShiftLayer? layer = SelectedLayer;
        if (layer is null)
        {
            return;
        }

        // The field is set directly and the pending id cleared, so the rebuild triggered by
        // SetShiftLayers finds the base tab as the selection and does not look for the deleted
        // layer's id.
        _pendingLayerSelection = null;
        _selectedLayerTab = LayerTabs.FirstOrDefault();

        _mapper.SetShiftLayers(_layers.Where(other => other.Id != layer.Id));
        LayerStatusMessage = Localization.Localizer.F("Layer.Deleted", layer.Name);
    }

    private void RaiseSelectedLayer()
    {
        OnPropertyChanged(nameof(SelectedLayer));
        OnPropertyChanged(nameof(HasSelectedLayer));
        OnPropertyChanged(nameof(CanAddLayer));
        OnPropertyChanged(nameof(SelectedLayerName));
        OnPropertyChanged(nameof(SelectedLayerShiftButton));
        OnPropertyChanged(nameof(SelectedLayerMode));
    }

    /// <summary>The layer active on the controller changed - mark its tab live.</summary>
    private void OnActiveLayerChanged(object? sender, EventArgs e)
    {
        RunOnUiThread(UpdateLiveLayer);
    }

    private void UpdateLiveLayer()
    {
        Guid? active = _mapper.ActiveLayerId;

        foreach (LayerTabViewModel tab in LayerTabs)
        {
            // The base tab is never marked live; a null active id marks no tab.
            tab.IsLive = !tab.IsBase && tab.Id == active;
        }
    }

    // ------------------------------------------------------------------
    // Macros

    public ObservableCollection<Macro> Macros { get; }

    /// <summary>Rows of the per-step editor - the macro's steps plus the duration derived from them.</summary>
    public ObservableCollection<MacroStepRow> SelectedMacroSteps { get; }

    public Macro? SelectedMacro
    {
        get => _selectedMacro;
        set
        {
            // The combo clears its selection when its item list emits a reset - which
            // a list replacement does - although the selected macro still exists.
            // That transient null must not deselect anything: it would close the
            // binding editor and keep Delete disabled. A macro that is really gone
            // is deselected.
            if (value is null && Macros.Count > 0 && _selectedMacro is not null
                && Macros.Any(macro => macro.Id == _selectedMacro.Id))
            {
                return;
            }

            if (SetProperty(ref _selectedMacro, value))
            {
                MacroStatusMessage = string.Empty;
                RefreshSelectedMacroSteps();
                OnPropertyChanged(nameof(HasSelectedMacro));
                OnPropertyChanged(nameof(SelectedMacroName));
                OnPropertyChanged(nameof(SelectedMacroSummary));
            }
        }
    }

    public bool HasSelectedMacro => _selectedMacro is not null;

    /// <summary>Whether another macro may be created - capped at 32.</summary>
    public bool CanAddMacro => _macroList.Count < Macro.MaxMacros;

    public string SelectedMacroName
    {
        get => _selectedMacro?.Name ?? string.Empty;
        set
        {
            Macro? macro = _selectedMacro;
            if (macro is not null && !string.IsNullOrWhiteSpace(value) && value.Trim() != macro.Name)
            {
                ReplaceMacro(macro with { Name = value.Trim() });
            }
        }
    }

    public string SelectedMacroSummary
    {
        get
        {
            Macro? macro = _selectedMacro;
            return macro is null ? string.Empty
                : Localization.Localizer.F("Macro.Summary",
                    macro.Steps.Length, (macro.DurationMilliseconds / 1000.0).ToString("0.0#"));
        }
    }

    public IReadOnlyList<MacroStepKind> MacroStepKinds { get; }

    public IReadOnlyList<MouseButton> MacroMouseButtons { get; }

    public MacroStepKind NewStepKind
    {
        get => _newStepKind;
        set
        {
            if (SetProperty(ref _newStepKind, value))
            {
                OnPropertyChanged(nameof(NewStepNeedsKey));
                OnPropertyChanged(nameof(NewStepNeedsMouse));
                OnPropertyChanged(nameof(NewStepNeedsMilliseconds));
            }
        }
    }

    public bool NewStepNeedsKey => _newStepKind is MacroStepKind.KeyDown or MacroStepKind.KeyUp
        or MacroStepKind.KeyTap;

    public bool NewStepNeedsMouse => _newStepKind is MacroStepKind.MouseClick
        or MacroStepKind.MouseDown or MacroStepKind.MouseUp;

    public bool NewStepNeedsMilliseconds => _newStepKind == MacroStepKind.Wait;

    public Key NewStepKey
    {
        get => _newStepKey;
        set
        {
            if (SetProperty(ref _newStepKey, value))
            {
                OnPropertyChanged(nameof(NewStepKeyDisplay));
            }
        }
    }

    public string NewStepKeyDisplay => new MappingOutput(MappingOutputKind.Keyboard, _newStepKey).KeyLabel;

    public MouseButton NewStepMouse
    {
        get => _newStepMouse;
        set => SetProperty(ref _newStepMouse, value);
    }

    public int NewStepMilliseconds
    {
        get => _newStepMilliseconds;
        // Waits are kept between 1 ms and 10 s; a typed value outside that range is stored
        // clamped.
        set => SetProperty(ref _newStepMilliseconds, Math.Clamp(value, 1, MacroStep.MaxWaitMilliseconds));
    }

    /// <summary>Captures a pressed key for the new step (no key and dead-key processing keep the choice).</summary>
    public void CaptureNewStepKey(Key key)
    {
        // Key.DeadCharProcessed is skipped so the key captured earlier is not overwritten while a
        // dead key is being composed.
        if (key != Key.None && key != Key.DeadCharProcessed)
        {
            NewStepKey = key;
        }
    }

    public string MacroStatusMessage
    {
        get => _macroStatusMessage;
        private set => SetProperty(ref _macroStatusMessage, value);
    }

    public RelayCommand NewMacroCommand { get; private set; } = null!;

    public RelayCommand DeleteMacroCommand { get; private set; } = null!;

    public RelayCommand AddMacroStepCommand { get; private set; } = null!;

    public RelayCommand RemoveMacroStepCommand { get; private set; } = null!;

    public RelayCommand MoveMacroStepUpCommand { get; private set; } = null!;

    public RelayCommand MoveMacroStepDownCommand { get; private set; } = null!;

    private void InitializeMacros()
    {
        NewMacroCommand = new RelayCommand(NewMacro);
        DeleteMacroCommand = new RelayCommand(DeleteSelectedMacro);
        AddMacroStepCommand = new RelayCommand(AddStep);
        RemoveMacroStepCommand = new RelayCommand(parameter => EditSteps(parameter,
            (steps, index) => steps.RemoveAt(index)));
        MoveMacroStepUpCommand = new RelayCommand(parameter => EditSteps(parameter,
            (steps, index) =>
            {
                // Moving the first step up or the last step down is a no-op rather than an
                // out-of-range swap.
                if (index > 0)
                {
                    (steps[index - 1], steps[index]) = (steps[index], steps[index - 1]);
                }
            }));
        MoveMacroStepDownCommand = new RelayCommand(parameter => EditSteps(parameter,
            (steps, index) =>
            {
                if (index < steps.Count - 1)
                {
                    (steps[index + 1], steps[index]) = (steps[index], steps[index + 1]);
                }
            }));

        SyncMacrosFromMapper();
    }
}
