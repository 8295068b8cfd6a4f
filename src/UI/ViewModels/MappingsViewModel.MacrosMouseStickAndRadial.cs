/*
 * Edits three settings that the mapper holds: macros, the mouse-stick mapping and radial menus.
 * Each edit builds a new record with `with` or a list copy and hands the whole list or mapping
 * back to _mapper, and the bound collections are then rebuilt from _mapper's state or reloaded
 * locally. For macros, _pendingMacroSelection carries the id to select into the next
 * SyncMacrosFromMapper. For radial menus, _syncingRadial is raised around pushes and editor
 * rebuilds so the sync method and the slice callbacks ignore their own echo. A background
 * DispatcherTimer polls the mapper every 50 ms for the live stick readout.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Threading;
using ControllerMapper.Input;
using ControllerMapper.Mapping;
using ControllerMapper.Core.Mvvm;
using ControllerMapper.Localization;

namespace ControllerMapper.UI.ViewModels;

public sealed partial class MappingsViewModel : ObservableObject, IDisposable
{
    private static readonly ControllerButtons[] PreferredShiftButtons =
    [
        ControllerButtons.LeftBumper,
        ControllerButtons.RightBumper,
        ControllerButtons.View,
        ControllerButtons.LeftStick,
        ControllerButtons.RightStick,
        ControllerButtons.Menu,
        ControllerButtons.DPadDown,
        ControllerButtons.DPadUp
    ];

    private void SyncMacrosFromMapper()
    {
        // The pending id wins over the current selection and is cleared at once, so it steers only
        // this one sync.
        var selectedId = _pendingMacroSelection ?? _selectedMacro?.Id;
        _pendingMacroSelection = null;

        _macroList.Clear();
        _macroList.AddRange(_mapper.GetMacros());

        // Skip the collection reset when nothing actually changed.
        if (!Macros.SequenceEqual(_macroList))
        {
            Macros.Clear();
            foreach (var macro in _macroList)
            {
                Macros.Add(macro);
            }
        }

        _selectedMacro = null;
        // Selection falls back to the first macro when the wanted id is gone, and becomes null
        // only when the list is empty.
        SelectedMacro = _macroList.FirstOrDefault(macro => macro.Id == selectedId) ?? _macroList.FirstOrDefault();
        RefreshSelectedMacroSteps();
        OnPropertyChanged(nameof(SelectedMacroName));
        OnPropertyChanged(nameof(SelectedMacroSummary));
        OnPropertyChanged(nameof(CanAddMacro));
    }

    /// <summary>
    /// Rows carry their position in Steps because EditSteps uses row.Index to find the step to
    /// change; the list is rebuilt in full and stays empty when no macro is selected.
    /// </summary>
    private void RefreshSelectedMacroSteps()
    {
        SelectedMacroSteps.Clear();
        var macro = _selectedMacro;
        if (macro != null)
        {
            for (var index = 0; index < macro.Steps.Length; index++)
            {
                SelectedMacroSteps.Add(new MacroStepRow(index, macro.Steps[index]));
            }
        }
    }

    private void NewMacro()
    {
        if (!CanAddMacro)
        {
            MacroStatusMessage = Localizer.F("Macro.Limit", Macro.MaxMacros);
            return;
        }
        var number = 1;
        // Finds the lowest unused default number, e.g. with default names for 1 and 3 present it
        // stops at 2; only exact formatted names count, so a renamed macro frees its number.
        while (_macroList.Any(macro => macro.Name == Localizer.F("Macro.DefaultName", number)))
        {
            number++;
        }

        var macro = new Macro(Guid.NewGuid(), Localizer.F("Macro.DefaultName", number), []);
        // Set before SetMacros so that the sync following the push selects the new macro, which is
        // appended at the end of the list.
        _pendingMacroSelection = macro.Id;
        _mapper.SetMacros([.. _macroList, macro]);
        MacroStatusMessage = Localizer.F("Macro.Created", macro.Name);
    }

    private void DeleteSelectedMacro()
    {
        if (_selectedMacro is not { } macro)
        {
            return;
        }

        // Both the pending id and the selection are dropped, so the next sync finds no id and
        // falls back to the first remaining macro.
        _pendingMacroSelection = null;
        _selectedMacro = null;
        _mapper.SetMacros(_macroList.Where(other => other.Id != macro.Id));
        MacroStatusMessage = Localizer.F("Macro.Deleted", macro.Name);
    }

    private void AddStep()
    {
        if (_selectedMacro is not { } macro)
        {
            MacroStatusMessage = Localizer.T("Macro.PickFirst");
            return;
        }

        if (macro.Steps.Length >= Macro.MaxSteps)
        {
            MacroStatusMessage = Localizer.F("Macro.StepLimit", Macro.MaxSteps);
            return;
        }

        // The key is kept only when the step kind needs one and the milliseconds only when it
        // needs a delay; otherwise Key.None and 0 are stored, while the mouse value is always
        // passed.
        var step = new MacroStep(
            _newStepKind,
            NewStepNeedsKey ? _newStepKey : Key.None,
            _newStepMouse,
            NewStepNeedsMilliseconds ? _newStepMilliseconds : 0);
        // Validation runs on the finished step, so an incomplete step is refused with a status
        // message and the macro stays unchanged.
        if (!step.IsValid)
        {
            MacroStatusMessage = Localizer.T("Macro.StepInvalid");
            return;
        }

        ReplaceMacro(macro with { Steps = [.. macro.Steps, step] });
    }

    /// <summary>
    /// The edit delegate works on a list copy of the steps plus the row's index, and the result
    /// replaces the whole Steps array.
    /// </summary>
    private void EditSteps(object? parameter, Action<List<MacroStep>, int> edit)
    {
        // A row whose index is past the end of the current steps is ignored, so a row that refers
        // to a shorter macro cannot change anything.
        if (_selectedMacro is not { } macro
            || parameter is not MacroStepRow row
            || row.Index >= macro.Steps.Length)
        {
            return;
        }

        var steps = macro.Steps.ToList();
        edit(steps, row.Index);
        ReplaceMacro(macro with { Steps = [.. steps] });
    }

    private void ReplaceMacro(Macro updated)
    {
        // An id not found in _macroList makes the call a no-op, with no push and no status change.
        var index = _macroList.FindIndex(macro => macro.Id == updated.Id);
        if (index < 0)
        {
            return;
        }

        MacroStatusMessage = string.Empty;
        // The list is copied and only the one slot is swapped, so the order and the other macros
        // reach the mapper as they were.
        var next = _macroList.ToList();
        next[index] = updated;
        _pendingMacroSelection = updated.Id;
        _mapper.SetMacros(next);
        // An unchanged list raises no sync, so the id is dropped here rather than left to reselect
        // this macro on a later, unrelated sync.
        _pendingMacroSelection = null;
    }

    public MouseStickTarget MouseStickTarget
    {
        get => _mouseStickMapping.Target;
        // Each mouse-stick setter changes one field on a local mapping and routes it through
        // UpdateMouseStick, which normalizes, compares and pushes it.
        set
        {
            var mapping = _mouseStickMapping;
            mapping.Target = value;
            UpdateMouseStick(mapping);
        }
    }

    public bool IsMouseStickOn => _mouseStickMapping.IsEnabled;

    /// <summary>Full speed, rounded to steps of 50.</summary>
    public double MouseStickFullSpeed
    {
        get => _mouseStickMapping.FullSpeed;
        set
        {
            var mapping = _mouseStickMapping;
            // Rounds to the nearest 50, e.g. 1234 / 50 = 24.68 → 25 → 1250; Math.Round rounds
            // halves to even, so 1225 → 24.5 → 24 → 1200.
            mapping.FullSpeed = (float)(Math.Round(value / 50) * 50);
            UpdateMouseStick(mapping);
        }
    }

    /// <summary>Anti-deadzone as a whole percent of full deflection.</summary>
    public double MouseStickAntiDeadzone
    {
        // Stored as a fraction and shown as a whole percent, e.g. 0.123 reads as 12, and setting
        // 12.6 stores 13 / 100 = 0.13.
        get => Math.Round(_mouseStickMapping.AntiDeadzone * 100);
        set
        {
            var mapping = _mouseStickMapping;
            mapping.AntiDeadzone = (float)(Math.Round(value) / 100);
            UpdateMouseStick(mapping);
        }
    }

    public double MouseStickSmoothing
    {
        get => _mouseStickMapping.SmoothingMilliseconds;
        set
        {
            var mapping = _mouseStickMapping;
            // Smoothing is kept to whole milliseconds.
            mapping.SmoothingMilliseconds = (float)Math.Round(value);
            UpdateMouseStick(mapping);
        }
    }

    public bool MouseStickInvertY
    {
        get => _mouseStickMapping.InvertY;
        set
        {
            var mapping = _mouseStickMapping;
            mapping.InvertY = value;
            UpdateMouseStick(mapping);
        }
    }

    public bool MouseStickLockCursor
    {
        get => _mouseStickMapping.LockCursor;
        set
        {
            var mapping = _mouseStickMapping;
            mapping.LockCursor = value;
            UpdateMouseStick(mapping);
        }
    }

    public string MouseStickReadout { get => _mouseStickReadout; private set => SetProperty(ref _mouseStickReadout, value); }

    private void InitializeMouseStick()
    {
        _mouseStickMapping = _mapper.GetMouseStickMapping();
        // Background priority keeps the polling behind input and rendering work on the UI
        // dispatcher.
        _mouseStickTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _mouseStickTimer.Tick += (_, _) =>
        {
            var (x, y) = _mapper.GetMouseStickPosition();
            // Deflection is shown in whole percent, e.g. x = 0.456 reads 46; the idle text is used
            // whenever the stick mapping is off or the mapper is disabled.
            MouseStickReadout = IsMouseStickOn && _mapper.IsEnabled
                ? Localizer.F("MouseStick.Readout", Math.Round(x * 100), Math.Round(y * 100))
                : Localizer.T("MouseStick.ReadoutIdle");
        };
        _mouseStickTimer.Start();
    }

    private void UpdateMouseStick(MouseStickMapping mapping)
    {
        // The normalized mapping is compared with the current one, so an edit that normalizes back
        // to the same values pushes nothing and raises no events.
        mapping = mapping.Normalized();
        if (mapping == _mouseStickMapping)
        {
            return;
        }

        _mouseStickMapping = mapping;
        _mapper.SetMouseStickMapping(mapping);
        RaiseMouseStick();
    }

    /// <summary>
    /// Adopts the mapper's mapping without pushing it back, and raises change events only when it
    /// differs from the held one.
    /// </summary>
    private void RefreshMouseStickMapping()
    {
        var current = _mapper.GetMouseStickMapping();
        if (current != _mouseStickMapping)
        {
            _mouseStickMapping = current;
            RaiseMouseStick();
        }
    }

    /// <summary>
    /// All seven mouse-stick properties are raised together, so the view rereads every field after
    /// any change.
    /// </summary>
    private void RaiseMouseStick()
    {
        OnPropertyChanged(nameof(MouseStickTarget));
        OnPropertyChanged(nameof(IsMouseStickOn));
        OnPropertyChanged(nameof(MouseStickFullSpeed));
        OnPropertyChanged(nameof(MouseStickAntiDeadzone));
        OnPropertyChanged(nameof(MouseStickSmoothing));
        OnPropertyChanged(nameof(MouseStickInvertY));
        OnPropertyChanged(nameof(MouseStickLockCursor));
    }

    private bool IsLeftPreset(LeftStickPreset preset) => preset.Matches(_leftStickKeyboardMapping);
    private bool IsRightPreset(RightStickPreset preset) => preset.Matches(_rightStickMouseMapping);

    public ObservableCollection<RadialMenuChoice> RadialMenus { get; }
    public ObservableCollection<RadialSliceViewModel> RadialSlices { get; }

    public RadialMenuChoice? SelectedRadialMenu
    {
        get => _selectedRadialMenu;
        set
        {
            // A null assignment is ignored while the selected menu's id is still listed, so the
            // selection clears only once that menu is gone from RadialMenus.
            if (value == null && _selectedRadialMenu != null
                && RadialMenus.Any(menu => menu.Id == _selectedRadialMenu.Id))
            {
                return;
            }
            if (SetProperty(ref _selectedRadialMenu, value))
            {
                LoadRadialEditor();
            }
        }
    }

    public bool HasSelectedRadialMenu => CurrentRadialMenu != null;
    public bool CanAddRadialMenu => _radialMenuList.Count < RadialMenu.MaxMenus;
    public bool CanAddRadialSlice => RadialSlices.Count < RadialMenu.MaxSlices;
    public bool CanRemoveRadialSlice => RadialSlices.Count > RadialMenu.MinSlices;

    public string SelectedRadialMenuName
    {
        get => CurrentRadialMenu?.Name ?? string.Empty;
        set
        {
            // Blank names and names equal to the current one after trimming are ignored; longer
            // names are cut to 40 characters, e.g. 45 characters keep the first 40.
            if (CurrentRadialMenu is { } menu && !string.IsNullOrWhiteSpace(value)
                && value.Trim() != menu.Name)
            {
                ReplaceRadialMenu(menu with
                {
                    Name = value.Trim().Length > 40
                        ? value.Trim()[..40]
                        : value.Trim()
                });
            }
        }
    }

    public RadialSelector SelectedRadialSelector
    {
        // With no menu selected the selector reads as RightStick, and setting it does nothing.
        get => CurrentRadialMenu?.Selector ?? RadialSelector.RightStick;
        set
        {
            if (CurrentRadialMenu is { } menu && value != menu.Selector)
            {
                ReplaceRadialMenu(menu with { Selector = value });
            }
        }
    }

    public RelayCommand NewRadialMenuCommand { get; private set; } = null!;
    public RelayCommand DeleteRadialMenuCommand { get; private set; } = null!;
    public RelayCommand AddRadialSliceCommand { get; private set; } = null!;

    private RadialMenu? CurrentRadialMenu
    {
        get
        {
            // The choice only holds an id and name, so the menu is looked up in _radialMenuList on
            // each read and the latest replaced record is returned, or null when the id is
            // missing.
            var choice = _selectedRadialMenu;
            return choice == null ? null : _radialMenuList.FirstOrDefault(menu => menu.Id == choice.Id);
        }
    }

    /// <summary>
    /// Expands one slice's action card at a time: opening a card collapses
    /// the others so the list does not grow down the page.
    /// </summary>
    public void ToggleRadialSlice(RadialSliceViewModel slice)
    {
        // The new state is taken before all cards are collapsed, so clicking an already open card
        // closes it.
        var open = !slice.IsExpanded;
        foreach (var other in RadialSlices)
        {
            other.IsExpanded = false;
        }
        slice.IsExpanded = open;
    }

    public void RemoveRadialSlice(RadialSliceViewModel slice)
    {
        // Nothing is removed once the menu is down to RadialMenu.MinSlices slices.
        if (CurrentRadialMenu is not { } menu || !CanRemoveRadialSlice)
        {
            return;
        }

        ReplaceRadialMenu(menu with
        {
            Slices = [.. menu.Slices.Where((_, index) => index != slice.Index)]
        });
        // ReplaceRadialMenu does not rebuild the rows, so the editor is reloaded here to renumber
        // the remaining slices from 0.
        LoadRadialEditor();
    }

    private void InitializeRadial()
    {
        NewRadialMenuCommand = new RelayCommand(NewRadialMenu);
        DeleteRadialMenuCommand = new RelayCommand(DeleteRadialMenu);
        AddRadialSliceCommand = new RelayCommand(AddRadialSlice);
        _radialMenuList.AddRange(_mapper.GetRadialMenus());
        RebuildRadialChoices(_radialMenuList.FirstOrDefault()?.Id);
        // The handler is kept in a field and marshals onto the UI thread through RunOnUiThread
        // before slices refresh their text.
        _radialLanguageChanged = (_, _) => RunOnUiThread(() =>
        {
            foreach (var slice in RadialSlices)
            {
                slice.RefreshText();
            }
        });
        Localizer.LanguageChanged += _radialLanguageChanged;
    }

    private void NewRadialMenu()
    {
        if (!CanAddRadialMenu)
        {
            return;
        }

        // New menus start with four disabled slices labelled in the order up, right, down, left,
        // and the name number is the menu count plus one, e.g. 3 when two menus exist.
        string[] defaults =
        [
            Localizer.T("Radial.Default.Up"),
            Localizer.T("Radial.Default.Right"),
            Localizer.T("Radial.Default.Down"),
            Localizer.T("Radial.Default.Left")
        ];
        var menu = new RadialMenu(Guid.NewGuid(),
            Localizer.F("Radial.Default.Name", _radialMenuList.Count + 1),
            RadialSelector.RightStick,
            [.. defaults.Select(label => new RadialSlice(label, MappingOutput.Disabled))]);
        _radialMenuList.Add(menu);
        PushRadialMenus();
        RebuildRadialChoices(menu.Id);
    }

    private void DeleteRadialMenu()
    {
        if (CurrentRadialMenu is not { } menu)
        {
            return;
        }

        _radialMenuList.RemoveAll(candidate => candidate.Id == menu.Id);
        PushRadialMenus();
        // After a delete the first remaining menu is selected; with none left the editor ends up
        // empty.
        RebuildRadialChoices(_radialMenuList.FirstOrDefault()?.Id);
    }

    private void AddRadialSlice()
    {
        if (CurrentRadialMenu is not { } menu || !CanAddRadialSlice)
        {
            return;
        }

        // The default label is the new slice's 1-based position, e.g. "5" when four slices exist.
        var slice = new RadialSlice($"{menu.Slices.Length + 1}", MappingOutput.Disabled);
        ReplaceRadialMenu(menu with { Slices = [.. menu.Slices, slice] });
        // Open the new slice's card.
        LoadRadialEditor(expand: menu.Slices.Length);
    }

    /// <summary>
    /// Replaces one menu by id and pushes the full list; an unknown id is a no-op.
    /// </summary>
    private void ReplaceRadialMenu(RadialMenu menu)
    {
        var index = _radialMenuList.FindIndex(candidate => candidate.Id == menu.Id);
        if (index < 0)
        {
            return;
        }

        _radialMenuList[index] = menu;
        PushRadialMenus();
        var choice = RadialMenus.FirstOrDefault(candidate => candidate.Id == menu.Id);
        // The dropdown text only needs rebuilding when the name changed;
        // reselecting would tear down the slice editor you are typing in.
        if (choice != null && choice.Name != menu.Name)
        {
            RebuildRadialChoices(menu.Id);
        }
        OnPropertyChanged(nameof(SelectedRadialMenuName));
        OnPropertyChanged(nameof(SelectedRadialSelector));
    }

    /// <summary>
    /// Callback from each slice row: it rebuilds the selected menu's slices from all rows in order
    /// and pushes them, but does nothing while the editor is loading or a push is in progress.
    /// </summary>
    private void OnRadialSliceChanged()
    {
        if (_syncingRadial || CurrentRadialMenu is not { } menu)
        {
            return;
        }

        // CurrentRadialMenu was just found in _radialMenuList, so the index here is not negative.
        var index = _radialMenuList.FindIndex(candidate => candidate.Id == menu.Id);
        _radialMenuList[index] = menu with
        {
            Slices = [.. RadialSlices.Select(slice => slice.ToModel())]
        };
        PushRadialMenus();
    }

    private void PushRadialMenus()
    {
        // The flag stays up for the whole push so SyncRadialFromMapper returns early if it runs
        // during SetRadialMenus; the finally block lowers it even when the call throws.
        _syncingRadial = true;
        try
        {
            _mapper.SetRadialMenus(_radialMenuList);
        }
        finally
        {
            _syncingRadial = false;
        }
    }

    private void RebuildRadialChoices(Guid? select)
    {
        RadialMenus.Clear();
        foreach (var menu in _radialMenuList)
        {
            RadialMenus.Add(new RadialMenuChoice(menu.Id, menu.Name));
        }

        // The field is set directly, bypassing the SelectedRadialMenu setter, so the editor is
        // loaded exactly once below; a missing id falls back to the first menu, or null when there
        // are none.
        _selectedRadialMenu = RadialMenus.FirstOrDefault(choice => choice.Id == select)
                              ?? RadialMenus.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedRadialMenu));
        OnPropertyChanged(nameof(CanAddRadialMenu));
        LoadRadialEditor();
    }

    /// <summary>
    /// expand is the index of the card to open; the default -1 matches no index, so every card
    /// starts collapsed.
    /// </summary>
    private void LoadRadialEditor(int expand = -1)
    {
        // Slice change callbacks raised while rows are being built see the flag and are ignored,
        // so loading never pushes back to the mapper.
        _syncingRadial = true;
        try
        {
            RadialSlices.Clear();
            if (CurrentRadialMenu is { } menu)
            {
                for (var index = 0; index < menu.Slices.Length; index++)
                {
                    RadialSlices.Add(new RadialSliceViewModel(index, menu.Slices[index], OnRadialSliceChanged)
                    {
                        IsExpanded = index == expand
                    });
                }
            }
        }
        finally
        {
            _syncingRadial = false;
        }

        OnPropertyChanged(nameof(HasSelectedRadialMenu));
        OnPropertyChanged(nameof(SelectedRadialMenuName));
        OnPropertyChanged(nameof(SelectedRadialSelector));
        OnPropertyChanged(nameof(CanAddRadialSlice));
        OnPropertyChanged(nameof(CanRemoveRadialSlice));
    }

    private void SyncRadialFromMapper()
    {
        if (_syncingRadial)
        {
            return;
        }

        var menus = _mapper.GetRadialMenus();
        // Menus are compared pairwise in order with SameAs, so a different count, order or content
        // triggers a rebuild that keeps the selected id when it still exists.
        if (menus.Count != _radialMenuList.Count
            || !menus.Zip(_radialMenuList).All(pair => pair.First.SameAs(pair.Second)))
        {
            _radialMenuList.Clear();
            _radialMenuList.AddRange(menus);
            RebuildRadialChoices(_selectedRadialMenu?.Id);
        }
    }
}
