/*
 * Lets the user edit and store the advanced controller mappings (key sequences, button gestures
 * and combo outputs), the gyro settings and the keyboard/mouse remaps. The key sequence and button
 * gesture editors stage their values in backing fields. The save methods check those values
 * against the other mapping lists, insert or replace the mapping by Id in the local list, and then
 * send all three lists to `_mapper`. `RefreshAdvancedMappings` goes the other way: it reloads the
 * lists from `_mapper`, rebuilds the bound collections and restores each selection by Id. Each
 * gyro setter changes one field of `_gyroMapping` and routes the result through `UpdateGyro`. New
 * or changed keyboard/mouse inputs must pass `Accept` before they are stored.
 */
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Windows.Input;
using ControllerMapper.Input;
using ControllerMapper.Core.Mvvm;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;

namespace ControllerMapper.UI.ViewModels;

public sealed partial class MappingsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Resets the sequence editor to B mapped to F2 with an 80 ms hold. The fields are written
    /// directly, so the notify call is what makes bindings re-read them. Clearing
    /// `_editingKeySequenceId` makes the next save create a new mapping instead of replacing one.
    /// </summary>
    private void PrepareNewKeySequence()
    {
        SelectedKeySequence = null;
        _editingKeySequenceId = null;
        _keySequenceInput = ControllerButtons.B;
        _keySequenceKey = Key.F2;
        _keySequenceHoldDurationMilliseconds = 80;
        NotifyKeySequenceEditorPropertiesChanged();
        AdvancedStatusMessage = Localizer.T("Vm.Adv.NewSequence");
    }

    /// <summary>
    /// An input already used by a combo or a gesture is refused. Otherwise the mapping is replaced
    /// if its Id exists, or appended if not.
    /// </summary>
    private void SaveKeySequence()
    {
        RunAdvancedOperation(() =>
        {
            // Both sides of each combo are checked. These checks throw before any list is changed,
            // so a refused save leaves the mappings as they were and only updates the status text.
            if (_comboMappings.Any(combo => combo.FirstInput == KeySequenceInput || combo.SecondInput == KeySequenceInput))
            {
                throw new InvalidOperationException(Localizer.T("Vm.Adv.SequenceHasCombo"));
            }

            if (_buttonGestureMappings.Any(gesture => gesture.Input == KeySequenceInput))
            {
                throw new InvalidOperationException(Localizer.T("Vm.Adv.SequenceHasGesture"));
            }

            // While editing, the stored Id is reused so `FindIndex` finds and replaces the old
            // entry. A new entry gets a fresh Guid, the lookup returns -1, and the entry is
            // appended.
            KeySequenceMapping sequence = new(
                _editingKeySequenceId ?? Guid.NewGuid(),
                KeySequenceInput,
                KeySequenceKey,
                _keySequenceHoldDurationMilliseconds);
            int existingIndex = _keySequenceMappings.FindIndex(item => item.Id == sequence.Id);
            if (existingIndex >= 0)
            {
                _keySequenceMappings[existingIndex] = sequence;
            }
            else
            {
                _keySequenceMappings.Add(sequence);
            }

            // The mapper always receives the full set of three lists, not just the one that
            // changed.
            ApplyAdvancedMappings();
            AdvancedStatusMessage = Localizer.T("Vm.Adv.SequenceSaved");
        });
    }

    /// <summary>
    /// Fails with a status message when nothing is selected. Otherwise every sequence with the
    /// selected Id is removed and the change is pushed to the mapper.
    /// </summary>
    private void DeleteSelectedKeySequence()
    {
        RunAdvancedOperation(() =>
        {
            if (SelectedKeySequence is not { } selected)
            {
                throw new InvalidOperationException(Localizer.T("Vm.Adv.SelectSequenceToDelete"));
            }

            _keySequenceMappings.RemoveAll(sequence => sequence.Id == selected.Id);
            ApplyAdvancedMappings();
            PrepareNewKeySequence();
            // This must come after `PrepareNewKeySequence`, because that method overwrites
            // `AdvancedStatusMessage` with its own text.
            AdvancedStatusMessage = Localizer.T("Vm.Adv.SequenceDeleted");
        });
    }

    /// <summary>
    /// Default gesture: A with tap, hold and double tap all on, mapped to F1, F2 and F3, with a 450
    /// ms hold threshold and a 280 ms double-tap window.
    /// </summary>
    private void PrepareNewButtonGesture()
    {
        SelectedButtonGesture = null;
        _editingButtonGestureId = null;
        _buttonGestureInput = ControllerButtons.A;
        _gestureTapEnabled = true;
        _gestureHoldEnabled = true;
        _gestureDoubleTapEnabled = true;
        _gestureTapKey = Key.F1;
        _gestureHoldKey = Key.F2;
        _gestureDoubleTapKey = Key.F3;
        _gestureHoldThresholdMilliseconds = 450;
        _gestureDoubleTapWindowMilliseconds = 280;
        NotifyButtonGestureEditorPropertiesChanged();
        AdvancedStatusMessage = Localizer.T("Vm.Adv.NewGesture");
    }

    /// <summary>
    /// Before storing, a gesture must have at least one action enabled. Its input must not be used
    /// by any combo or key sequence, or by any other gesture.
    /// </summary>
    private void SaveButtonGesture()
    {
        RunAdvancedOperation(() =>
        {
            if (!GestureTapEnabled && !GestureHoldEnabled && !GestureDoubleTapEnabled)
            {
                throw new InvalidOperationException(Localizer.T("Vm.Adv.GestureNeedsAction"));
            }

            if (_comboMappings.Any(combo => combo.FirstInput == ButtonGestureInput || combo.SecondInput == ButtonGestureInput))
            {
                throw new InvalidOperationException(Localizer.T("Vm.Adv.SequenceHasCombo"));
            }

            if (_keySequenceMappings.Any(sequence => sequence.Input == ButtonGestureInput))
            {
                throw new InvalidOperationException(Localizer.T("Vm.Adv.GestureHasSequence"));
            }

            // When a new gesture is being created, `_editingButtonGestureId` is null, so `b.Id !=
            // null` is true for every gesture and any existing gesture on this input blocks the
            // save. When editing, the gesture's own entry is skipped.
            if (_buttonGestureMappings.Any(b => b.Id != _editingButtonGestureId && b.Input == ButtonGestureInput))
            {
                throw new InvalidOperationException(Localizer.T("Vm.Adv.GestureExists"));
            }

            Guid gestureId = _editingButtonGestureId ?? Guid.NewGuid();

            // A turned-off action is stored as `MappingOutput.Disabled`, so every gesture carries
            // all three output slots.
            MappingOutput tap = GestureTapEnabled
                ? Keyboard(GestureTapKey)
                : MappingOutput.Disabled;

            MappingOutput hold = GestureHoldEnabled
                ? Keyboard(GestureHoldKey)
                : MappingOutput.Disabled;

            MappingOutput doubleTap = GestureDoubleTapEnabled
                ? Keyboard(GestureDoubleTapKey)
                : MappingOutput.Disabled;

            ButtonGestureMapping gesture = new(
                gestureId,
                ButtonGestureInput,
                tap,
                hold,
                doubleTap,
                _gestureHoldThresholdMilliseconds,
                _gestureDoubleTapWindowMilliseconds);

            // Same insert-or-replace by Id as for key sequences.
            int existingIndex = _buttonGestureMappings.FindIndex(item => item.Id == gesture.Id);
            if (existingIndex >= 0)
            {
                _buttonGestureMappings[existingIndex] = gesture;
            }
            else
            {
                _buttonGestureMappings.Add(gesture);
            }

            ApplyAdvancedMappings();
            AdvancedStatusMessage = Localizer.T("Vm.Adv.GestureSaved");
        });
    }

    private void DeleteSelectedButtonGesture()
    {
        RunAdvancedOperation(() =>
        {
            if (SelectedButtonGesture is not { } selected)
            {
                throw new InvalidOperationException(Localizer.T("Vm.Adv.SelectGestureToDelete"));
            }

            _buttonGestureMappings.RemoveAll(gesture => gesture.Id == selected.Id);
            ApplyAdvancedMappings();
            PrepareNewButtonGesture();
            // Set after `PrepareNewButtonGesture`, which would otherwise replace this message.
            AdvancedStatusMessage = Localizer.T("Vm.Adv.GestureDeleted");
        });
    }

    /// <summary>
    /// Builds the combo's output from the editor's kind and key. It throws when the result is
    /// Disabled, which happens for `MappingOutputKind.Disabled` itself and for any kind the switch
    /// in `CreateOutput` does not list.
    /// </summary>
    private MappingOutput CreateComboOutput()
    {
        MappingOutput output = CreateOutput(ComboOutputKind, ComboKey);
        if (output.Kind != MappingOutputKind.Disabled)
        {
            return output;
        }

        throw new InvalidOperationException(Localizer.T("Vm.Adv.ComboNeedsAction"));
    }

    /// <summary>
    /// Only the Keyboard kind keeps `key`. Every other listed kind ignores it, and unlisted kinds
    /// fall through to Disabled.
    /// </summary>
    private static MappingOutput CreateOutput(MappingOutputKind outputKind, Key key)
    {
        return outputKind switch
        {
            MappingOutputKind.Keyboard => new MappingOutput(MappingOutputKind.Keyboard, key),
            MappingOutputKind.LeftMouseButton => new MappingOutput(MappingOutputKind.LeftMouseButton),
            MappingOutputKind.RightMouseButton => new MappingOutput(MappingOutputKind.RightMouseButton),
            MappingOutputKind.MiddleMouseButton => new MappingOutput(MappingOutputKind.MiddleMouseButton),
            MappingOutputKind.XButton1 => new MappingOutput(MappingOutputKind.XButton1),
            MappingOutputKind.XButton2 => new MappingOutput(MappingOutputKind.XButton2),
            MappingOutputKind.NextProfile => new MappingOutput(MappingOutputKind.NextProfile),
            MappingOutputKind.PreviousProfile => new MappingOutput(MappingOutputKind.PreviousProfile),
            MappingOutputKind.ToggleCrosshair => new MappingOutput(MappingOutputKind.ToggleCrosshair),
            MappingOutputKind.WheelUp => new MappingOutput(MappingOutputKind.WheelUp),
            MappingOutputKind.WheelDown => new MappingOutput(MappingOutputKind.WheelDown),
            _ => MappingOutput.Disabled
        };
    }

    private static Key KeyForKeyboardOutput(MappingOutput output)
    {
        // A keyboard output with no key is shown as E, so the key picker always has a value. For
        // example, an output with `Key.None` gives `Key.E`.
        return output.Key == Key.None ? Key.E : output.Key;
    }

    private void ApplyAdvancedMappings()
    {
        _mapper.SetAdvancedMappings(_comboMappings, _keySequenceMappings, _buttonGestureMappings);
    }

    /// <summary>
    /// The selected Ids are captured first because the selected objects are replaced by new ones
    /// from the mapper. Both the local lists and the bound collections are then rebuilt in the same
    /// order.
    /// </summary>
    private void RefreshAdvancedMappings()
    {
        Guid? previouslySelectedComboId = SelectedCombo?.Id;
        Guid? previouslySelectedSequenceId = SelectedKeySequence?.Id;
        Guid? previouslySelectedGestureId = SelectedButtonGesture?.Id;

        _comboMappings.Clear();
        _comboMappings.AddRange(_mapper.GetComboMappings());
        _keySequenceMappings.Clear();
        _keySequenceMappings.AddRange(_mapper.GetKeySequenceMappings());
        _buttonGestureMappings.Clear();
        _buttonGestureMappings.AddRange(_mapper.GetButtonGestureMappings());
        Combos.Clear();
        foreach (ComboMapping combo in _comboMappings)
        {
            Combos.Add(combo);
        }
        KeySequences.Clear();
        foreach (KeySequenceMapping sequence in _keySequenceMappings)
        {
            KeySequences.Add(sequence);
        }
        ButtonGestures.Clear();
        foreach (ButtonGestureMapping gesture in _buttonGestureMappings)
        {
            ButtonGestures.Add(gesture);
        }

        // Casting to the nullable type makes a miss come back as null. That lets `??` fall back to
        // the first item, and an empty list leaves the selection null.
        SelectedCombo = Combos.Cast<ComboMapping?>().FirstOrDefault(combo => combo?.Id == previouslySelectedComboId)
            ?? Combos.Cast<ComboMapping?>().FirstOrDefault();
        // With nothing to select, the editor is reset for a new entry. For sequences and gestures
        // this also replaces the status message.
        if (SelectedCombo is null)
        {
            PrepareNewCombo();
        }

        SelectedKeySequence = KeySequences.Cast<KeySequenceMapping?>().FirstOrDefault(sequence => sequence?.Id == previouslySelectedSequenceId)
            ?? KeySequences.Cast<KeySequenceMapping?>().FirstOrDefault();
        if (SelectedKeySequence is null)
        {
            PrepareNewKeySequence();
        }

        SelectedButtonGesture = ButtonGestures.FirstOrDefault(gesture => gesture.Id == previouslySelectedGestureId)
            ?? ButtonGestures.FirstOrDefault();
        if (SelectedButtonGesture is null)
        {
            PrepareNewButtonGesture();
        }
    }

    /// <summary>
    /// Any exception thrown by the operation is caught, and its message becomes the status text.
    /// The validation code therefore throws `InvalidOperationException` with localized text to
    /// report problems.
    /// </summary>
    private void RunAdvancedOperation(Action operation)
    {
        try
        {
            operation();
        }
        catch (Exception exception)
        {
            AdvancedStatusMessage = exception.Message;
        }
    }

    /// <summary>
    /// Raises changes for every combo editor property, including derived ones such as
    /// `ComboKeyDisplay`, after the fields are set directly.
    /// </summary>
    private void NotifyComboEditorPropertiesChanged()
    {
        NotifyComboSidesChanged();
        OnPropertyChanged(nameof(ComboOutputKind));
        OnPropertyChanged(nameof(ComboKey));
        OnPropertyChanged(nameof(IsComboKeyboard));
        OnPropertyChanged(nameof(ComboKeyDisplay));
    }

    /// <summary>
    /// Raises the derived display properties too, since they are computed from the same backing
    /// fields.
    /// </summary>
    private void NotifyKeySequenceEditorPropertiesChanged()
    {
        OnPropertyChanged(nameof(KeySequenceInput));
        OnPropertyChanged(nameof(KeySequenceKey));
        OnPropertyChanged(nameof(KeySequenceHoldDurationMilliseconds));
        OnPropertyChanged(nameof(KeySequenceKeyDisplay));
        OnPropertyChanged(nameof(KeySequenceHoldDurationDisplay));
    }

    /// <summary>
    /// Covers all editor inputs plus the display strings computed from them, so a reset through the
    /// backing fields refreshes the whole gesture editor.
    /// </summary>
    private void NotifyButtonGestureEditorPropertiesChanged()
    {
        OnPropertyChanged(nameof(ButtonGestureInput));
        OnPropertyChanged(nameof(GestureTapEnabled));
        OnPropertyChanged(nameof(GestureHoldEnabled));
        OnPropertyChanged(nameof(GestureDoubleTapEnabled));
        OnPropertyChanged(nameof(GestureTapKey));
        OnPropertyChanged(nameof(GestureHoldKey));
        OnPropertyChanged(nameof(GestureDoubleTapKey));
        OnPropertyChanged(nameof(GestureTapKeyDisplay));
        OnPropertyChanged(nameof(GestureHoldKeyDisplay));
        OnPropertyChanged(nameof(GestureDoubleTapKeyDisplay));
        OnPropertyChanged(nameof(GestureHoldThresholdMilliseconds));
        OnPropertyChanged(nameof(GestureDoubleTapWindowMilliseconds));
        OnPropertyChanged(nameof(GestureHoldThresholdDisplay));
        OnPropertyChanged(nameof(GestureDoubleTapWindowDisplay));
    }

    private static string DisplayKey(Key key)
    {
        // Reuses the keyboard output's display name and strips its "Key: " prefix with an ordinal
        // match, so a name such as "Key: F2" becomes "F2".
        return new MappingOutput(MappingOutputKind.Keyboard, key).DisplayName.Replace("Key: ", string.Empty, StringComparison.Ordinal);
    }

    private static void RunOnUiThread(Action action)
    {
        // With no application, or when already on the UI thread, the action runs inline. Otherwise
        // `BeginInvoke` queues it, the caller does not wait, and the action runs later on the UI
        // thread.
        Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }

    public GyroMode GyroMode
    {
        get => _gyroMapping.Mode;
        // Each gyro setter changes one field and hands the mapping to `UpdateGyro`, which
        // normalizes it, stores it, pushes it to the mapper and raises the change.
        set { var m = _gyroMapping; m.Mode = value; UpdateGyro(m); }
    }

    public bool IsGyroOn => _gyroMapping.IsEnabled;

    public double GyroSensitivityX
    {
        get => _gyroMapping.SensitivityX;
        // Slider values are rounded to one decimal first. `Math.Round` rounds halves to even, so
        // 1.26 becomes 1.3 and 1.25 becomes 1.2.
        set { var m = _gyroMapping; m.SensitivityX = (float)Math.Round(value, 1); UpdateGyro(m); }
    }

    public double GyroSensitivityY
    {
        get => _gyroMapping.SensitivityY;
        set { var m = _gyroMapping; m.SensitivityY = (float)Math.Round(value, 1); UpdateGyro(m); }
    }

    public double GyroDeadzone
    {
        get => _gyroMapping.Deadzone;
        set { var m = _gyroMapping; m.Deadzone = (float)Math.Round(value, 1); UpdateGyro(m); }
    }

    public bool GyroInvertY
    {
        get => _gyroMapping.InvertY;
        set { var m = _gyroMapping; m.InvertY = value; UpdateGyro(m); }
    }

    public GyroTurnAxis GyroTurnAxis
    {
        get => _gyroMapping.TurnAxis;
        set { var m = _gyroMapping; m.TurnAxis = value; UpdateGyro(m); }
    }

    public GyroActivation GyroActivation
    {
        get => _gyroMapping.Activation;
        set { var m = _gyroMapping; m.Activation = value; UpdateGyro(m); }
    }

    /// <summary>
    /// True for any activation other than Always.
    /// </summary>
    public bool GyroNeedsButton => _gyroMapping.Activation != GyroActivation.Always;

    public ControllerButtons GyroButton
    {
        get => _gyroMapping.Button;
        set { var m = _gyroMapping; m.Button = value; UpdateGyro(m); }
    }

    public IReadOnlyList<ControllerInputChoice> GyroButtonChoices => ControllerInputCatalog.Choices;

    public string GyroSensitivityHint =>
        Localizer.F("Gyro.SensitivityHint", Math.Round(_gyroMapping.SensitivityX * 90f));

    private void UpdateGyro(GyroMapping mapping)
    {
        // Snap here so the backend and the sliders agree on the exact stored value.
        mapping = mapping.Normalized();
        // An unchanged mapping returns early, so a binding that writes back the same value does
        // not trigger another push to the mapper or another round of notifications.
        if (mapping == _gyroMapping)
        {
            return;
        }

        _gyroMapping = mapping;
        _mapper.SetGyroMapping(mapping);
        RaiseGyro();
    }

    /// <summary>
    /// Pulls the mapper's current gyro mapping without pushing it back, and raises changes only
    /// when it differs from the cached one.
    /// </summary>
    private void RefreshGyroMapping()
    {
        GyroMapping fresh = _mapper.GetGyroMapping();
        if (fresh == _gyroMapping)
        {
            return;
        }

        _gyroMapping = fresh;
        RaiseGyro();
    }

    /// <summary>
    /// One field change can affect derived properties such as `IsGyroOn`, `GyroNeedsButton` and the
    /// hint, so all of them are raised together.
    /// </summary>
    private void RaiseGyro()
    {
        OnPropertyChanged(nameof(GyroMode));
        OnPropertyChanged(nameof(IsGyroOn));
        OnPropertyChanged(nameof(GyroSensitivityX));
        OnPropertyChanged(nameof(GyroSensitivityY));
        OnPropertyChanged(nameof(GyroDeadzone));
        OnPropertyChanged(nameof(GyroInvertY));
        OnPropertyChanged(nameof(GyroTurnAxis));
        OnPropertyChanged(nameof(GyroActivation));
        OnPropertyChanged(nameof(GyroNeedsButton));
        OnPropertyChanged(nameof(GyroButton));
        OnPropertyChanged(nameof(GyroSensitivityHint));
    }

    // Keyboard & mouse.

    public ObservableCollection<KeyboardMouseItemViewModel> KeyboardMouseItems { get; }

    public HidHideViewModel? HidHide { get; set; }

    public bool HasKeyboardMouseItems => KeyboardMouseItems.Count > 0;

    /// <summary>
    /// The list is capped at 64 items, the same number reported by the Full status message.
    /// </summary>
    public bool CanAddKeyboardMouse => KeyboardMouseItems.Count < 64;

    public string KeyboardMouseStatus
    {
        get => _keyboardMouseStatus;
        private set => SetProperty(ref _keyboardMouseStatus, value);
    }

    /// <summary>
    /// The delegate is called on each `Accept`, so the current protected key is checked rather than
    /// one captured when the source was set.
    /// </summary>
    public void SetProtectedKeySource(Func<Key> protectedKey)
    {
        _protectedKey = protectedKey;
    }

    public void AddKeyboardMouseInput(ControllerMapper.Input.Desktop.DesktopInput input)
    {
        // `Accept` runs before the capacity check, so a refused input reports its own reason even
        // when the list is full.
        if (!Accept(input, except: null))
        {
            return;
        }

        if (!CanAddKeyboardMouse)
        {
            KeyboardMouseStatus = Localizer.F("Km.Status.Full", 64);
            return;
        }

        // A new item starts with no output and keeps the original input, so adding an input does
        // not change behaviour until it is configured.
        var item = new KeyboardMouseItemViewModel(
            new KeyboardMouseMapping(Guid.NewGuid(), input.Canonical, MappingOutput.Disabled, KeepOriginal: true),
            OnKeyboardMouseItemChanged);

        // One accordion at a time: only the newly added card opens.
        foreach (KeyboardMouseItemViewModel other in KeyboardMouseItems)
        {
            other.IsExpanded = false;
        }

        item.IsExpanded = true;
        // The new item is added already expanded, after every existing item has been collapsed.
        KeyboardMouseItems.Add(item);
        KeyboardMouseStatus = Localizer.F("Km.Status.Added", input.DisplayName);
        PushKeyboardMouseMappings();
    }

    public void ChangeKeyboardMouseInput(KeyboardMouseItemViewModel item, ControllerMapper.Input.Desktop.DesktopInput input)
    {
        // Choosing the same canonical input does nothing. Passing `item` as the exception keeps
        // the item's own input from counting as taken.
        if (item.Input == input.Canonical || !Accept(input, except: item))
        {
            return;
        }

        KeyboardMouseStatus = string.Empty;
        item.Input = input.Canonical;
    }

    /// <summary>
    /// `open` is read before the loop, because the loop also collapses `item` itself. Reading
    /// `IsExpanded` afterwards would always give false.
    /// </summary>
    public void ToggleKeyboardMouseItem(KeyboardMouseItemViewModel item)
    {
        bool open = !item.IsExpanded;
        foreach (KeyboardMouseItemViewModel other in KeyboardMouseItems)
        {
            other.IsExpanded = false;
        }

        item.IsExpanded = open;
    }

    public void RemoveKeyboardMouseItem(KeyboardMouseItemViewModel item)
    {
        // The status update and the push happen only when the item was actually in the list.
        if (KeyboardMouseItems.Remove(item))
        {
            KeyboardMouseStatus = Localizer.F("Km.Status.Removed", item.InputDisplay);
            PushKeyboardMouseMappings();
        }
    }

    /// <summary>
    /// Refuses, in this order: the left mouse button, the protected hotkey, invalid inputs, and
    /// inputs already used by another item. Every refusal except an invalid input sets a status
    /// message.
    /// </summary>
    private bool Accept(ControllerMapper.Input.Desktop.DesktopInput input, KeyboardMouseItemViewModel? except)
    {
        if (input.Kind == ControllerMapper.Input.Desktop.DesktopInputKind.MouseButton
            && input.Button == ControllerMapper.Mouse.MouseButton.Left)
        {
            KeyboardMouseStatus = Localizer.T("Km.Status.LeftClick");
            return false;
        }

        // When no protected-key source has been set, `_protectedKey?.Invoke()` is null and this
        // check is skipped.
        if (input.Kind == ControllerMapper.Input.Desktop.DesktopInputKind.Key
            && _protectedKey?.Invoke() is { } protectedKey
            && protectedKey == input.Key)
        {
            KeyboardMouseStatus = Localizer.F("Km.Status.Hotkey", input.DisplayName);
            return false;
        }

        if (!input.IsValid)
        {
            return false;
        }

        // Inputs are compared by their canonical form, so different forms of the same input count
        // as the same.
        KeyboardMouseItemViewModel? taken = KeyboardMouseItems.FirstOrDefault(other =>
            !ReferenceEquals(other, except) && other.Input == input.Canonical);
        if (taken is not null)
        {
            KeyboardMouseStatus = Localizer.F("Km.Status.Taken", taken.InputDisplay);
            return false;
        }

        return true;
    }
}
