/*
 * Exposes the bindable state and actions of the mappings screen for button gestures, stick modes
 * and tuning, trigger outputs, key capture and several advanced commands. Stick and trigger
 * properties keep no values of their own: getters read the current mapping records, and setters
 * build an altered copy with a with-expression and pass it to the matching Update method. Gesture
 * settings live in plain backing fields, each paired with a display string that is raised when the
 * value changes. Events from the mapper are routed through RunOnUiThread and then resync every
 * section of the view model. Dispose detaches those handlers and the language handlers, and stops
 * the mouse-stick timer.
 */
using ControllerMapper.Core.Mvvm;
using ControllerMapper.Input;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;
using Wpf = System.Windows.Input;

using System.Windows;


namespace ControllerMapper.UI.ViewModels;

public sealed partial class MappingsViewModel : ObservableObject, IDisposable
{
    public ControllerButtons ButtonGestureInput
    {
        get => _buttonGestureInput;
        set => SetProperty(ref _buttonGestureInput, value);
    }

    public bool GestureTapEnabled
    {
        get => _gestureTapEnabled;
        set => SetProperty(ref _gestureTapEnabled, value);
    }

    public bool GestureHoldEnabled
    {
        get => _gestureHoldEnabled;
        set => SetProperty(ref _gestureHoldEnabled, value);
    }

    public bool GestureDoubleTapEnabled
    {
        get => _gestureDoubleTapEnabled;
        set => SetProperty(ref _gestureDoubleTapEnabled, value);
    }

    public Wpf.Key GestureTapKey
    {
        get => _gestureTapKey;
        set
        {
            // The display property is raised only when SetProperty reports a real change, so
            // setting the same key again sends no extra notifications.
            if (SetProperty(ref _gestureTapKey, value))
            {
                OnPropertyChanged(nameof(GestureTapKeyDisplay));
            }
        }
    }

    public Wpf.Key GestureHoldKey
    {
        get => _gestureHoldKey;
        set
        {
            if (SetProperty(ref _gestureHoldKey, value))
            {
                OnPropertyChanged(nameof(GestureHoldKeyDisplay));
            }
        }
    }

    public Wpf.Key GestureDoubleTapKey
    {
        get => _gestureDoubleTapKey;
        set
        {
            if (SetProperty(ref _gestureDoubleTapKey, value))
            {
                OnPropertyChanged(nameof(GestureDoubleTapKeyDisplay));
            }
        }
    }

    public double GestureHoldThresholdMilliseconds
    {
        get => _gestureHoldThresholdMilliseconds;
        set
        {
            // The value is rounded and then clamped to 150–2000 ms. For example, 99.6 becomes 100
            // and then 150; 2500 becomes 2000; 437.4 becomes 437. The display string therefore
            // always shows a whole number inside that range.
            var normalized = (int)Math.Clamp(Math.Round(value), 150, 2000);
            if (SetProperty(ref _gestureHoldThresholdMilliseconds, normalized))
            {
                OnPropertyChanged(nameof(GestureHoldThresholdDisplay));
            }
        }
    }

    public double GestureDoubleTapWindowMilliseconds
    {
        get => _gestureDoubleTapWindowMilliseconds;
        set
        {
            // Same normalisation with a 120–800 ms range. For example, 95 becomes 120 and 1000
            // becomes 800.
            var normalized = (int)Math.Clamp(Math.Round(value), 120, 800);
            if (SetProperty(ref _gestureDoubleTapWindowMilliseconds, normalized))
            {
                OnPropertyChanged(nameof(GestureDoubleTapWindowDisplay));
            }
        }
    }

    public string GestureTapKeyDisplay => DisplayKey(GestureTapKey);

    public string GestureHoldKeyDisplay => DisplayKey(GestureHoldKey);

    public string GestureDoubleTapKeyDisplay => DisplayKey(GestureDoubleTapKey);

    /// <summary>
    /// Reads the backing field rather than the property, so it shows the normalised value that was
    /// stored.
    /// </summary>
    public string GestureHoldThresholdDisplay => $"{_gestureHoldThresholdMilliseconds} ms";

    public string GestureDoubleTapWindowDisplay => $"{_gestureDoubleTapWindowMilliseconds} ms";

    public string AdvancedStatusMessage
    {
        get => _advancedStatusMessage;
        private set => SetProperty(ref _advancedStatusMessage, value);
    }

    public RelayCommand NewComboCommand { get; }
    public RelayCommand SaveComboCommand { get; }
    public RelayCommand DeleteComboCommand { get; }
    public RelayCommand NewKeySequenceCommand { get; }
    public RelayCommand SaveKeySequenceCommand { get; }
    public RelayCommand DeleteKeySequenceCommand { get; }
    public RelayCommand NewButtonGestureCommand { get; }
    public RelayCommand SaveButtonGestureCommand { get; }
    public RelayCommand DeleteButtonGestureCommand { get; }
    public RelayCommand SimulateSelectedMappingCommand { get; }
    public RelayCommand RepairReservedMappingsCommand { get; }
    public RelayCommand CopyDiagnosticsCommand { get; }
    public RelayCommand ExportDiagnosticsCommand { get; }
    public RelayCommand ApplyGameRecommendationCommand { get; }
    public RelayCommand ApplyProfileStarterCommand { get; }
    public RelayCommand UndoProfileStarterApplicationCommand { get; }
    public RelayCommand ImportProfileStarterCommand { get; }
    public RelayCommand ExportProfileStarterCommand { get; }
    public RelayCommand DuplicateProfileStarterCommand { get; }
    public RelayCommand SaveProfileStarterEditsCommand { get; }
    public RelayCommand CaptureCurrentProfileStarterCommand { get; }
    public RelayCommand DeleteProfileStarterCommand { get; }
    public RelayCommand ClearProfileStarterFilterCommand { get; }
    public RelayCommand ToggleProfileStarterFavoriteCommand { get; }

    public bool IsMapperEnabled
    {
        get => _isMapperEnabled;
        set
        {
            if (SetProperty(ref _isMapperEnabled, value))
            {
                // The mapper is told only on a real change. When OnEnabledChanged writes back a
                // value equal to the current one, SetProperty returns false and SetEnabled is not
                // called again.
                _mapper.SetEnabled(value);
                OnPropertyChanged(nameof(MapperStatus));
            }
        }
    }

    /// <summary>
    /// Depends only on IsMapperEnabled, so it must be raised by hand wherever that value changes.
    /// </summary>
    public string MapperStatus => Localizer.T(IsMapperEnabled ? "Status.MapperOn" : "Status.MapperOff");

    public bool IsLeftStickKeyboardEnabled
    {
        get => _leftStickKeyboardMapping.IsEnabled;
        set
        {
            // The with-expression copies the whole record and changes one field; the update method
            // receives the complete new record.
            var updated = _leftStickKeyboardMapping with { IsEnabled = value };
            UpdateLeftStickKeyboardMapping(updated);
        }
    }

    public StickMode LeftStickMode
    {
        // The left stick has only Keys or Off. Setting any value other than Off, Mouse included,
        // enables keyboard output, and the getter then reports Keys.
        get => _leftStickKeyboardMapping.IsEnabled ? StickMode.Keys : StickMode.Off;
        set => IsLeftStickKeyboardEnabled = value != StickMode.Off;
    }

    public StickMode RightStickMode
    {
        // If both right-stick records are enabled, Mouse wins in the getter.
        get => _rightStickMouseMapping.IsEnabled
            ? StickMode.Mouse
            : _rightStickKeyboardMapping.IsEnabled ? StickMode.Keys : StickMode.Off;
        set
        {
            // Both disables run before either enable, so no update in this sequence turns one mode
            // on while the other is still on. Off disables both and enables nothing. Keys disables
            // the mouse and then enables the keyboard.
            if (value != StickMode.Mouse)
            {
                UpdateRightStickMouseMapping(_rightStickMouseMapping with { IsEnabled = false });
            }

            if (value != StickMode.Keys)
            {
                UpdateRightStickKeyboardMapping(_rightStickKeyboardMapping with { IsEnabled = false });
            }

            if (value == StickMode.Mouse)
            {
                UpdateRightStickMouseMapping(_rightStickMouseMapping with { IsEnabled = true });
            }
            else if (value == StickMode.Keys)
            {
                UpdateRightStickKeyboardMapping(_rightStickKeyboardMapping with { IsEnabled = true });
            }
        }
    }

    public double RightStickKeyDeadzone
    {
        get => _rightStickKeyboardMapping.Deadzone;
        set
        {
            // The slider's double is narrowed to float. No range check happens here.
            var updated = _rightStickKeyboardMapping with { Deadzone = (float)value };
            UpdateRightStickKeyboardMapping(updated);
        }
    }

    /// <summary>
    /// Two decimals; for example, a deadzone of 0.125 shows as "0.13".
    /// </summary>
    public string RightStickKeyDeadzoneDisplay => _rightStickKeyboardMapping.Deadzone.ToString("0.00");

    public string RightStickUpKeyDisplay => DisplayKey(_rightStickKeyboardMapping.UpKey);
    public string RightStickDownKeyDisplay => DisplayKey(_rightStickKeyboardMapping.DownKey);
    public string RightStickLeftKeyDisplay => DisplayKey(_rightStickKeyboardMapping.LeftKey);
    public string RightStickRightKeyDisplay => DisplayKey(_rightStickKeyboardMapping.RightKey);

    public double LeftStickDeadzone
    {
        get => _leftStickKeyboardMapping.Deadzone;
        set
        {
            var updated = _leftStickKeyboardMapping with { Deadzone = (float)value };
            UpdateLeftStickKeyboardMapping(updated);
        }
    }

    public string LeftStickDeadzoneDisplay => _leftStickKeyboardMapping.Deadzone.ToString("0.00");

    public string LeftStickUpKeyDisplay => DisplayKey(_leftStickKeyboardMapping.UpKey);

    public string LeftStickDownKeyDisplay => DisplayKey(_leftStickKeyboardMapping.DownKey);

    public string LeftStickLeftKeyDisplay => DisplayKey(_leftStickKeyboardMapping.LeftKey);

    public string LeftStickRightKeyDisplay => DisplayKey(_leftStickKeyboardMapping.RightKey);

    public LeftStickPreset? SelectedLeftStickPreset
    {
        get => _selectedLeftStickPreset;
        set
        {
            // The preset is applied only when the selection changes to a non-null preset. Clearing
            // the selection leaves the mapping untouched, and re-selecting the same preset applies
            // nothing.
            if (!SetProperty(ref _selectedLeftStickPreset, value) || value is null)
            {
                return;
            }

            // The flag is true only while the preset's values go through
            // UpdateLeftStickKeyboardMapping. The finally block lowers it even if that call
            // throws.
            _isApplyingLeftStickPreset = true;
            try
            {
                // The preset overwrites the deadzone and all four direction keys but keeps the
                // current IsEnabled, so choosing a preset does not switch the stick on or off.
                var updated = _leftStickKeyboardMapping with
                {
                    Deadzone = value.Deadzone,
                    UpKey = value.UpKey,
                    DownKey = value.DownKey,
                    LeftKey = value.LeftKey,
                    RightKey = value.RightKey
                };
                UpdateLeftStickKeyboardMapping(updated);
            }
            finally
            {
                _isApplyingLeftStickPreset = false;
            }
        }
    }

    public bool IsRightStickMouseEnabled
    {
        get => _rightStickMouseMapping.IsEnabled;
        set
        {
            var updated = _rightStickMouseMapping with { IsEnabled = value };
            UpdateRightStickMouseMapping(updated);
        }
    }

    public double RightStickSensitivityX
    {
        get => _rightStickMouseMapping.SensitivityX;
        set
        {
            var updated = _rightStickMouseMapping with { SensitivityX = (float)value };
            UpdateRightStickMouseMapping(updated);
        }
    }

    public double RightStickSensitivityY
    {
        get => _rightStickMouseMapping.SensitivityY;
        set
        {
            var updated = _rightStickMouseMapping with { SensitivityY = (float)value };
            UpdateRightStickMouseMapping(updated);
        }
    }

    public double RightStickMouseDeadzone
    {
        get => _rightStickMouseMapping.Deadzone;
        set
        {
            var updated = _rightStickMouseMapping with { Deadzone = (float)value };
            UpdateRightStickMouseMapping(updated);
        }
    }

    public double RightStickSmoothing
    {
        get => _rightStickMouseMapping.Smoothing;
        set
        {
            var updated = _rightStickMouseMapping with { Smoothing = (float)value };
            UpdateRightStickMouseMapping(updated);
        }
    }

    public double RightStickResponseCurve
    {
        get => _rightStickMouseMapping.ResponseCurve;
        set
        {
            var updated = _rightStickMouseMapping with { ResponseCurve = (float)value };
            UpdateRightStickMouseMapping(updated);
        }
    }

    public RightStickPreset? SelectedRightStickPreset
    {
        get => _selectedRightStickPreset;
        set
        {
            if (!SetProperty(ref _selectedRightStickPreset, value) || value is null)
            {
                return;
            }

            _isApplyingRightStickPreset = true;
            try
            {
                // Only the five tuning values come from the preset. IsEnabled is carried over from
                // the current record.
                var updated = _rightStickMouseMapping with
                {
                    SensitivityX = value.SensitivityX,
                    SensitivityY = value.SensitivityY,
                    Deadzone = value.Deadzone,
                    Smoothing = value.Smoothing,
                    ResponseCurve = value.ResponseCurve
                };
                UpdateRightStickMouseMapping(updated);
            }
            finally
            {
                _isApplyingRightStickPreset = false;
            }
        }
    }

    /// <summary>
    /// One decimal for sensitivity, two for the other tuning values.
    /// </summary>
    public string RightStickSensitivityXDisplay => _rightStickMouseMapping.SensitivityX.ToString("0.0");

    public string RightStickSensitivityYDisplay => _rightStickMouseMapping.SensitivityY.ToString("0.0");

    public string RightStickMouseDeadzoneDisplay => _rightStickMouseMapping.Deadzone.ToString("0.00");

    public string RightStickSmoothingDisplay => _rightStickMouseMapping.Smoothing.ToString("0.00");

    public string RightStickResponseCurveDisplay => _rightStickMouseMapping.ResponseCurve.ToString("0.00");

    public string RightStickResponseCurveDescription
    {
        get
        {
            var curve = _rightStickMouseMapping.ResponseCurve;
            // Bands: below 0.85 is Fast, 0.85 to 1.15 inclusive is Linear, above that and below 2
            // is Precise, and 2 or more is Max. For example, 0.5 is Fast, 1.15 is Linear, 1.5 is
            // Precise and 2.0 is Max.
            if (curve < 0.85f)
            {
                return Localizer.T("Vm.Curve.Fast");
            }

            if (curve <= 1.15f)
            {
                return Localizer.T("Vm.Curve.Linear");
            }

            return curve < 2f ? Localizer.T("Vm.Curve.Precise") : Localizer.T("Vm.Curve.Max");
        }
    }

    public MappingOutputKind LeftTriggerOutputKind
    {
        get => _leftTriggerMapping.Output.Kind;
        set
        {
            // Changing the kind keeps whatever key KeyForKeyboardOutput extracts from the current
            // output, so switching away from keyboard and back can restore the earlier key. Both
            // trigger records are always passed, with only this side replaced.
            var updated = _leftTriggerMapping with { Output = CreateOutput(value, KeyForKeyboardOutput(_leftTriggerMapping.Output)) };
            UpdateTriggerMappings(updated, _rightTriggerMapping);
        }
    }

    public MappingOutputKind RightTriggerOutputKind
    {
        get => _rightTriggerMapping.Output.Kind;
        set
        {
            var updated = _rightTriggerMapping with { Output = CreateOutput(value, KeyForKeyboardOutput(_rightTriggerMapping.Output)) };
            UpdateTriggerMappings(_leftTriggerMapping, updated);
        }
    }

    public Wpf.Key LeftTriggerKey
    {
        get => KeyForKeyboardOutput(_leftTriggerMapping.Output);
        set
        {
            // Changing the key keeps the current output kind and rebuilds the output from that
            // kind and the new key.
            var updated = _leftTriggerMapping with { Output = CreateOutput(_leftTriggerMapping.Output.Kind, value) };
            UpdateTriggerMappings(updated, _rightTriggerMapping);
        }
    }

    public Wpf.Key RightTriggerKey
    {
        get => KeyForKeyboardOutput(_rightTriggerMapping.Output);
        set
        {
            var updated = _rightTriggerMapping with { Output = CreateOutput(_rightTriggerMapping.Output.Kind, value) };
            UpdateTriggerMappings(_leftTriggerMapping, updated);
        }
    }

    /// <summary>
    /// Derived from the output kind, so it changes whenever the kind setter rebuilds the output.
    /// </summary>
    public bool IsLeftTriggerKeyboard => LeftTriggerOutputKind == MappingOutputKind.Keyboard;

    public bool IsRightTriggerKeyboard => RightTriggerOutputKind == MappingOutputKind.Keyboard;

    /// <summary>
    /// Goes through LeftTriggerKey, which reads the key back out of the output record.
    /// </summary>
    public string LeftTriggerKeyDisplay => DisplayKey(LeftTriggerKey);

    public string RightTriggerKeyDisplay => DisplayKey(RightTriggerKey);

    public double LeftTriggerThreshold
    {
        get => _leftTriggerMapping.Threshold;
        set
        {
            // The threshold is narrowed to float and applied without clamping.
            var updated = _leftTriggerMapping with { Threshold = (float)value };
            UpdateTriggerMappings(updated, _rightTriggerMapping);
        }
    }

    public double RightTriggerThreshold
    {
        get => _rightTriggerMapping.Threshold;
        set
        {
            var updated = _rightTriggerMapping with { Threshold = (float)value };
            UpdateTriggerMappings(_leftTriggerMapping, updated);
        }
    }

    public string LeftTriggerThresholdDisplay => _leftTriggerMapping.Threshold.ToString("0.00");

    public string RightTriggerThresholdDisplay => _rightTriggerMapping.Threshold.ToString("0.00");

    public void CaptureLeftStickKey(StickDirection direction, Wpf.Key key)
    {
        // Key.None and Key.System are ignored; WPF reports Key.System for keys pressed with Alt or
        // for F10. A rejected key leaves the current binding as it is.
        if (key == Wpf.Key.None || key == Wpf.Key.System)
        {
            return;
        }

        var updated = direction switch
        {
            StickDirection.Up => _leftStickKeyboardMapping with { UpKey = key },
            StickDirection.Down => _leftStickKeyboardMapping with { DownKey = key },
            StickDirection.Left => _leftStickKeyboardMapping with { LeftKey = key },
            StickDirection.Right => _leftStickKeyboardMapping with { RightKey = key },
            _ => _leftStickKeyboardMapping
        };

        UpdateLeftStickKeyboardMapping(updated);
    }

    public void CaptureRightStickKey(StickDirection direction, Wpf.Key key)
    {
        if (key == Wpf.Key.None || key == Wpf.Key.System)
            return;

        var updated = direction switch
        {
            StickDirection.Up => _rightStickKeyboardMapping with { UpKey = key },
            StickDirection.Down => _rightStickKeyboardMapping with { DownKey = key },
            StickDirection.Left => _rightStickKeyboardMapping with { LeftKey = key },
            StickDirection.Right => _rightStickKeyboardMapping with { RightKey = key },
            _ => _rightStickKeyboardMapping
        };

        UpdateRightStickKeyboardMapping(updated);
    }

    public void CaptureComboKey(Wpf.Key key)
    {
        // Each capture method applies the same None and System filter and then assigns through the
        // property, so the property's own change handling runs.
        if (key != Wpf.Key.None && key != Wpf.Key.System)
        {
            ComboKey = key;
        }
    }

    public void CaptureKeySequenceKey(Wpf.Key key)
    {
        if (key != Wpf.Key.None && key != Wpf.Key.System)
        {
            KeySequenceKey = key;
        }
    }

    public void CaptureGestureTapKey(Wpf.Key key)
    {
        if (key != Wpf.Key.None && key != Wpf.Key.System)
        {
            GestureTapKey = key;
        }
    }

    public void CaptureGestureHoldKey(Wpf.Key key)
    {
        if (key != Wpf.Key.None && key != Wpf.Key.System)
        {
            GestureHoldKey = key;
        }
    }

    public void CaptureGestureDoubleTapKey(Wpf.Key key)
    {
        if (key != Wpf.Key.None && key != Wpf.Key.System)
        {
            GestureDoubleTapKey = key;
        }
    }

    public void CaptureLeftTriggerKey(Wpf.Key key)
    {
        if (key != Wpf.Key.None && key != Wpf.Key.System)
        {
            LeftTriggerKey = key;
        }
    }

    public void CaptureRightTriggerKey(Wpf.Key key)
    {
        if (key != Wpf.Key.None && key != Wpf.Key.System)
        {
            RightTriggerKey = key;
        }
    }
    public void Dispose()
    {
        // A second call returns here, so unsubscribing and stopping the timer happen once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Handlers are removed from the mapper's events by method group.
        _mapper.EnabledChanged -= OnEnabledChanged;
        _mapper.MappingsChanged -= OnMappingsChanged;
        _mapper.ActiveLayerChanged -= OnActiveLayerChanged;
        // The language handlers are held in fields, so the same delegate instances that were added
        // can be removed.
        Localizer.LanguageChanged -= _keyboardMouseLanguageChanged;
        Localizer.LanguageChanged -= _radialLanguageChanged;
        // The null-conditional call allows for a timer that was never created.
        _mouseStickTimer?.Stop();
    }

    private void OnEnabledChanged(object? sender, EventArgs e)
    {
        RunOnUiThread(() =>
        {
            // Runs on the UI thread because it changes bound properties.
            IsMapperEnabled = _mapper.IsEnabled;
            // Raised explicitly as well, because the IsMapperEnabled setter skips this
            // notification when the value did not change.
            OnPropertyChanged(nameof(MapperStatus));
        });
    }

    protected internal override void RefreshAfterLanguageChange()
    {
        // The selection is saved before the library is refreshed. It is restored only if the same
        // instance is still among the visible presets.
        var selectedStarter = _selectedProfileStarter;

        // The idle messages are written to the fields directly, bypassing their property setters,
        // so these lines raise no change notifications.
        _simulationStatusMessage = Localizer.T("Vm.Sim.Idle");
        _advancedStatusMessage = Localizer.T("Vm.Adv.Idle");
        _recommendationStatusMessage = Localizer.T("Vm.Rec.Idle");
        _profileStarterStatusMessage = Localizer.T("Vm.Starter.Idle");
        RefreshProfileStarterLibrary();
        if (selectedStarter is not null && VisibleProfileStarterPresets.Contains(selectedStarter))
            SelectedProfileStarter = selectedStarter;
        LoadSelectedProfileStarterIntoEditor();
        RefreshAdvancedMappings();
        RefreshDiagnostics();
        RefreshProfileStarterChangePreview();
        LoadItems();
        // The base refresh runs last, after every localized string and list has been rebuilt.
        base.RefreshAfterLanguageChange();
    }

    private void OnMappingsChanged(object? sender, EventArgs e)
    {
        RunOnUiThread(() =>
        {
            // Any mapping change that does not come from an undo-history operation makes the
            // starter undo history stale. The history is cleared and the user is told, but only
            // when it held entries.
            if (!_isProfileStarterHistoryOperation && _profileStarterUndoHistory.Count > 0)
            {
                _profileStarterUndoHistory.Clear();
                NotifyProfileStarterUndoHistoryChanged();
                ProfileStarterStatusMessage = Localizer.T("Vm.Undo.Cleared");
            }
            // Every section is re-read from the mapper, because the event does not say what
            // changed.
            SyncMacrosFromMapper();
            SyncLayersFromMapper();
            LoadItems();
            RefreshGyroMapping();
            SyncKeyboardMouseFromMapper();
            RefreshMouseStickMapping();
            RefreshCrosshair();
            SyncRadialFromMapper();
            RefreshLeftStickKeyboardMapping();
            RefreshRightStickMouseMapping();
            RefreshRightStickKeyboardMapping();
            RefreshTriggerMappings();
            RefreshAdvancedMappings();
            RefreshDiagnostics();
            RefreshProfileStarterChangePreview();
        });
    }

    private void SimulateSelectedMapping()
    {
        // A local copy keeps the null check and the use consistent even if the selection changes.
        var selectedMapping = SelectedMapping;
        if (selectedMapping is null)
        {
            SimulationStatusMessage = Localizer.T("Vm.Sim.SelectFirst");
            return;
        }

        // Only reports the selected mapping's input and output description as a status message;
        // nothing is sent to the mapper.
        SimulationStatusMessage = Localizer.F("Vm.Sim.Result", selectedMapping.InputName, selectedMapping.OutputDescription);

    }

    private void RepairReservedMappings()
    {
        // Danger-severity diagnostics name the buttons to repair. Distinct makes a button with
        // several danger entries appear once in the prompt and be disabled once.
        var reservedButtons = Diagnostics
            .Where(item => item.Severity == MappingDiagnosticSeverity.Danger)
            .Select(item => item.Input)
            .Distinct()
            .ToArray();
        if (reservedButtons.Length is 0)
        {
            SimulationStatusMessage = Localizer.T("Vm.Repair.None");
            return;
        }

        var names = string.Join(", ", reservedButtons.Select(ControllerInputCatalog.DisplayName));
        // Any answer other than Yes, including closing the box, abandons the repair without
        // changes.
        if (MessageBox.Show(
                Localizer.F("Vm.Repair.Confirm", names),
                Localizer.T("Vm.Repair.Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        foreach (var button in reservedButtons)
        {
            // Each affected button is set to the Disabled output individually through the mapper.
            _mapper.SetMapping(button, MappingOutput.Disabled);
        }

        // The reported count is the number of distinct buttons disabled.
        SimulationStatusMessage = Localizer.F("Vm.Repair.Done", reservedButtons.Length);
    }

    private void CopyDiagnostics()
    {
        try
        {
            // Clipboard.SetText can throw, for example when the clipboard is held by another
            // process. The failure is shown as a status message instead of propagating.
            System.Windows.Clipboard.SetText(BuildDiagnosticsReport());
            SimulationStatusMessage = Localizer.T("Vm.Report.Copied");
        }
        catch (Exception exception)
        {
            SimulationStatusMessage = Localizer.F("Vm.Report.CopyFailed", exception.Message);
        }
    }

    private void ExportDiagnostics()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Localizer.T("Vm.Report.ExportTitle"),
            Filter = Localizer.T("Vm.Report.Filter"),
            FileName = "mapping-validation-report.txt",
            AddExtension = true,
            DefaultExt = ".txt"
        };

        // ShowDialog returns a nullable bool, so comparing with true treats both cancel and null
        // as "do nothing".
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // WriteAllText replaces an existing file at the chosen path. I/O errors are shown in
            // the status message.
            System.IO.File.WriteAllText(dialog.FileName, BuildDiagnosticsReport());
            SimulationStatusMessage = Localizer.F("Vm.Report.Exported", System.IO.Path.GetFileName(dialog.FileName));
        }
        catch (Exception exception)
        {
            SimulationStatusMessage = Localizer.F("Vm.Report.ExportFailed", exception.Message);
        }
    }

    private void ApplyGameRecommendation()
    {
        var recommendation = _selectedGameRecommendation;
        if (recommendation is null)
        {
            RecommendationStatusMessage = Localizer.T("Vm.Rec.PickFirst");
            return;
        }

        // Presets are matched by exact ordinal name. Both must resolve, otherwise neither stick is
        // changed.
        var leftPreset = LeftStickPresets.FirstOrDefault(preset =>
            string.Equals(preset.Name, recommendation.LeftStickPresetName, StringComparison.Ordinal));
        var rightPreset = RightStickPresets.FirstOrDefault(preset =>
            string.Equals(preset.Name, recommendation.RightStickPresetName, StringComparison.Ordinal));

        if (leftPreset is null || rightPreset is null)
        {
            RecommendationStatusMessage = Localizer.T("Vm.Rec.Unavailable");
            return;
        }

        // Assigning the selections runs the preset setters above, which push the values into the
        // mappings. If a preset is already the selected one, SetProperty reports no change and its
        // values are not reapplied.
        SelectedLeftStickPreset = leftPreset;
        SelectedRightStickPreset = rightPreset;
        RecommendationStatusMessage = Localizer.F("Vm.Rec.Applied", recommendation.Name);
    }
}
