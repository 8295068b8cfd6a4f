/*
 * Holds an edit buffer for one button mapping, with a separate field for the last key, pad button,
 * axis, macro, menu, modifiers, behavior and turbo rate. Switching OutputKind away and back
 * therefore restores earlier choices. Each editing setter updates its field, raises the dependent
 * properties and calls ApplyMapping, which builds a MappingOutput in CreateOutput and hands it to
 * the apply delegate (null for Inherit). Load replaces the state from a stored output with
 * _loading set, so its notifications never write back. Layer rows get a different kind list and an
 * Inherit description taken from the base output; rows with a shift role show that role and are
 * not editable.
 */
namespace ControllerMapper.UI.ViewModels;

using System.Collections.Generic;
using System.Windows.Input;
using Core.Mvvm;
using Input;
using Mapping;

/// <summary>
/// One controller button's row in the editor: what it does now and the widgets that edit
/// it. Changes write the <see cref="MappingOutput"/> back through the owner.
/// </summary>
public sealed class MappingItemViewModel : ObservableObject
{
    /// <summary>Whether the radial-menu output is offered among the choices.</summary>
    public bool AllowRadialMenu { get; init; } = true;

    /// <summary>
    /// Receives the input button and the new output; a null output stands for Inherit.
    /// </summary>
    private readonly System.Action<ControllerButtons, MappingOutput?> _apply;
    private MappingOutputKind _outputKind;
    private Key _selectedKey;
    private ControllerButtons _selectedPadButton;
    private PadAxis _selectedPadAxis = PadAxis.LeftStickUp;
    private ModifierKeys _modifiers;
    private OutputBehavior _behavior;
    private int _turboRate = 10;
    private System.Guid _selectedMacroId;
    private System.Guid _selectedRadialMenuId;
    private bool _isLayer;
    /// <summary>
    /// Read only to describe an Inherit row.
    /// </summary>
    private MappingOutput _baseOutput;
    private string? _shiftRole;
    /// <summary>
    /// True only inside Load; ApplyMapping checks it to skip writes.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Adapts a mapper to the delegate form; a null (Inherit) output is sent as
    /// MappingOutput.Disabled.
    /// </summary>
    public MappingItemViewModel(IInputMapper mapper, ControllerMapping mapping)
        : this(mapping, (button, output) => mapper.SetMapping(
            button, output ?? MappingOutput.Disabled))
    {
    }

    public MappingItemViewModel(ControllerMapping mapping, System.Action<ControllerButtons, MappingOutput?> apply)
    {
        _apply = apply;
        Input = mapping.Input;
        _baseOutput = mapping.Output;
        _outputKind = mapping.Output.Kind;
        // Seeds a key so that switching to Keyboard has one; an output with Key.None starts the
        // picker on E.
        _selectedKey = mapping.Output.Key == Key.None ? Key.E : mapping.Output.Key;
        // Pad button fallback order: the output's own pad button, then the input button, then A;
        // for example input X mapped to a key starts the picker on X.
        _selectedPadButton = mapping.Output.PadButton != ControllerButtons.None
            ? mapping.Output.PadButton
            : mapping.Input != ControllerButtons.None
                ? mapping.Input
                : ControllerButtons.A;
        // Only single axes are accepted; otherwise the field keeps its LeftStickUp default.
        if (PadAxes.IsSingle(mapping.Output.Axis))
        {
            _selectedPadAxis = mapping.Output.Axis;
        }
        _modifiers = mapping.Output.Modifiers;
        _behavior = mapping.Output.Behavior;
        _turboRate = mapping.Output.EffectiveRate;
        _selectedMacroId = mapping.Output.MacroId;
        _selectedRadialMenuId = mapping.Output.MenuId;
    }

    public ControllerButtons Input { get; }

    public string InputName => ControllerInputCatalog.DisplayName(Input);

    public MappingOutputKind OutputKind
    {
        get => _outputKind;
        set
        {
            // SetProperty reports true only on a real change, so reselecting the same kind writes
            // nothing.
            if (SetProperty(ref _outputKind, value))
            {
                RaiseKindDependents();
                ApplyMapping();
            }
        }
    }

    /// <summary>
    /// Rebuilt on every read: layer rows use the layer list, and RadialMenu is filtered out when
    /// AllowRadialMenu is false.
    /// </summary>
    public IReadOnlyList<MappingOutputKind> OutputKindChoices =>
        (_isLayer ? MappingOutputKinds.ForLayerButtons : MappingOutputKinds.ForButtons)
            .Where(kind => AllowRadialMenu || kind != MappingOutputKind.RadialMenu)
            .ToArray();

    /// <summary>Whether the radial-menu output is chosen.</summary>
    public bool IsRadialMenu => OutputKind == MappingOutputKind.RadialMenu;

    public System.Guid SelectedRadialMenuId
    {
        get => _selectedRadialMenuId;
        set
        {
            // An empty id is ignored, keeping the previous menu and writing nothing.
            if (value != System.Guid.Empty && SetProperty(ref _selectedRadialMenuId, value))
            {
                ApplyMapping();
            }
        }
    }

    public ControllerButtons SelectedPadButton
    {
        get => _selectedPadButton;
        set
        {
            // None is ignored the same way, so the row never maps to no button.
            if (value != ControllerButtons.None && SetProperty(ref _selectedPadButton, value))
            {
                ApplyMapping();
            }
        }
    }

    public bool IsPadButton => OutputKind == MappingOutputKind.ControllerButton;

    public IReadOnlyList<ControllerInputChoice> PadButtonChoices => ControllerInputCatalog.Choices;

    public PadAxis SelectedPadAxis
    {
        get => _selectedPadAxis;
        set
        {
            // Combined or non-single axes are rejected and the old axis stays.
            if (PadAxes.IsSingle(value) && SetProperty(ref _selectedPadAxis, value))
            {
                ApplyMapping();
            }
        }
    }

    public bool IsPadAxis => OutputKind == MappingOutputKind.ControllerAxis;

    public bool IsPadOutput => MappingOutputKinds.IsPadOutput(OutputKind);

    public IReadOnlyList<PadAxisChoice> PadAxisChoices => PadAxes.Choices;

    public Key SelectedKey
    {
        get => _selectedKey;
        set
        {
            // The key label also shows modifiers, so it is raised alongside the key.
            if (SetProperty(ref _selectedKey, value))
            {
                OnPropertyChanged(nameof(SelectedKeyDisplay));
                ApplyMapping();
            }
        }
    }

    public bool IsKeyboard => OutputKind == MappingOutputKind.Keyboard;
    public bool IsMacro => OutputKind == MappingOutputKind.Macro;

    public bool CtrlModifier
    {
        get => (_modifiers & ModifierKeys.Control) != 0;
        set => SetModifier(ModifierKeys.Control, value);
    }

    public bool ShiftModifier
    {
        get => (_modifiers & ModifierKeys.Shift) != 0;
        set => SetModifier(ModifierKeys.Shift, value);
    }

    public bool AltModifier
    {
        get => (_modifiers & ModifierKeys.Alt) != 0;
        set => SetModifier(ModifierKeys.Alt, value);
    }

    public bool WinModifier
    {
        get => (_modifiers & ModifierKeys.Windows) != 0;
        set => SetModifier(ModifierKeys.Windows, value);
    }

    public OutputBehavior Behavior
    {
        get => _behavior;
        set
        {
            if (SetProperty(ref _behavior, value))
            {
                OnPropertyChanged(nameof(IsTurbo));
                ApplyMapping();
            }
        }
    }

    public bool SupportsBehavior => MappingOutputKinds.SupportsBehavior(OutputKind);

    /// <summary>
    /// A macro never reports turbo, even when its behavior field says Turbo.
    /// </summary>
    public bool IsTurbo => SupportsBehavior
        && Behavior == OutputBehavior.Turbo
        && !IsMacro;

    public int TurboRate
    {
        get => _turboRate;
        set
        {
            // Out-of-range values are clamped, for example 50 becomes 30 and 1 becomes 2; if the
            // clamped value equals the current rate nothing is written.
            var clamped = System.Math.Clamp(value, 2, 30);
            if (SetProperty(ref _turboRate, clamped))
            {
                OnPropertyChanged(nameof(TurboRateText));
                ApplyMapping();
            }
        }
    }

    public string TurboRateText => Localization.Localizer.F("Map.Turbo.Rate", _turboRate);

    public System.Guid SelectedMacroId
    {
        get => _selectedMacroId;
        set
        {
            if (value != System.Guid.Empty && SetProperty(ref _selectedMacroId, value))
            {
                ApplyMapping();
            }
        }
    }

    /// <summary>
    /// All four flags share one mask, so each change raises all of them; setting a flag to its
    /// current state returns early without writing.
    /// </summary>
    private void SetModifier(ModifierKeys modifier, bool on)
    {
        var next = on ? _modifiers | modifier : _modifiers & ~modifier;
        if (next == _modifiers)
        {
            return;
        }

        _modifiers = next;
        OnPropertyChanged(nameof(CtrlModifier));
        OnPropertyChanged(nameof(ShiftModifier));
        OnPropertyChanged(nameof(AltModifier));
        OnPropertyChanged(nameof(WinModifier));
        OnPropertyChanged(nameof(SelectedKeyDisplay));
        ApplyMapping();
    }

    /// <summary>
    /// Builds a temporary keyboard output only to reuse its KeyLabel, which combines key and
    /// modifiers.
    /// </summary>
    public string SelectedKeyDisplay => new MappingOutput(
        MappingOutputKind.Keyboard,
        SelectedKey,
        ControllerButtons.None,
        _modifiers).KeyLabel;

    public bool IsShiftButton => _shiftRole is not null;
    public bool IsEditable => _shiftRole is null;
    public string? ShiftRole => _shiftRole;

    /// <summary>
    /// A shift button always counts as assigned; otherwise anything but Disabled or Inherit does.
    /// </summary>
    public bool IsAssigned => _shiftRole is not null
        || OutputKind is not (MappingOutputKind.Disabled or MappingOutputKind.Inherit);

    /// <summary>
    /// A shift role takes priority. Inherit shows the base output's name unless the base is
    /// Disabled, and every other kind shows the output CreateOutput would build.
    /// </summary>
    public string OutputDescription => _shiftRole ?? (OutputKind == MappingOutputKind.Inherit
        ? _baseOutput.Kind == MappingOutputKind.Disabled
            ? Localization.Localizer.T("OutputKind.Inherit")
            : Localization.Localizer.F("Layer.SameAsBase", _baseOutput.DisplayName)
        : CreateOutput().DisplayName);

    public IReadOnlyList<KeyChoice> KeyChoices => KeyChoicesCatalog.All;

    /// <summary>Raises a change of the output description.</summary>
    public void RefreshOutputDescription()
    {
        OnPropertyChanged(nameof(OutputDescription));
    }

    /// <summary>
    /// A null output becomes Inherit in layer scope and Disabled otherwise. Key, pad button, axis,
    /// macro and menu are overwritten only when the output carries one, so choices made for other
    /// kinds survive a reload. Modifiers are taken only from keyboard outputs, while behavior and
    /// rate are always replaced.
    /// </summary>
    public void Load(MappingOutput? output, bool isLayer, MappingOutput baseOutput, string? shiftRole)
    {
        _loading = true;
        try
        {
            // Must be computed before _isLayer is overwritten on the next line.
            var scopeChanged = _isLayer != isLayer;
            _isLayer = isLayer;
            _baseOutput = baseOutput;
            _shiftRole = shiftRole;
            var effective = output ?? (isLayer
                ? new MappingOutput(MappingOutputKind.Inherit)
                : MappingOutput.Disabled);
            if (effective.Key != Key.None)
            {
                _selectedKey = effective.Key;
            }

            if (effective.PadButton != ControllerButtons.None)
            {
                _selectedPadButton = effective.PadButton;
            }

            if (PadAxes.IsSingle(effective.Axis))
            {
                _selectedPadAxis = effective.Axis;
            }

            if (effective.MacroId != System.Guid.Empty)
            {
                _selectedMacroId = effective.MacroId;
            }

            if (effective.MenuId != System.Guid.Empty)
            {
                _selectedRadialMenuId = effective.MenuId;
            }

            _modifiers = effective.Kind == MappingOutputKind.Keyboard
                ? effective.Modifiers : _modifiers;
            _behavior = effective.Behavior;
            _turboRate = effective.EffectiveRate;
            if (scopeChanged)
            {
                // Raised before OutputKind, so the kind list already matches the new scope when
                // the kind notification arrives.
                OnPropertyChanged(nameof(OutputKindChoices));
            }

            // Writes the field, not the property, so the setter's ApplyMapping path is bypassed.
            _outputKind = effective.Kind;
            OnPropertyChanged(nameof(OutputKind));
            OnPropertyChanged(nameof(SelectedKey));
            OnPropertyChanged(nameof(SelectedKeyDisplay));
            OnPropertyChanged(nameof(SelectedPadButton));
            OnPropertyChanged(nameof(SelectedPadAxis));
            OnPropertyChanged(nameof(SelectedMacroId));
            OnPropertyChanged(nameof(SelectedRadialMenuId));
            OnPropertyChanged(nameof(Behavior));
            OnPropertyChanged(nameof(TurboRate));
            OnPropertyChanged(nameof(TurboRateText));
            OnPropertyChanged(nameof(CtrlModifier));
            OnPropertyChanged(nameof(ShiftModifier));
            OnPropertyChanged(nameof(AltModifier));
            OnPropertyChanged(nameof(WinModifier));
            OnPropertyChanged(nameof(IsShiftButton));
            OnPropertyChanged(nameof(IsEditable));
            OnPropertyChanged(nameof(ShiftRole));
            RaiseKindDependents();
        }
        finally
        {
            // Reset in finally so a throwing handler cannot leave the row stuck without writes.
            _loading = false;
        }
    }

    /// <summary>
    /// Ignores None and DeadCharProcessed; other keys go through SelectedKey and so are written at
    /// once.
    /// </summary>
    public void CaptureKey(Key key)
    {
        if (key == Key.None || key == Key.DeadCharProcessed)
        {
            return;
        }

        SelectedKey = key;
    }

    private void RaiseKindDependents()
    {
        OnPropertyChanged(nameof(IsKeyboard));
        OnPropertyChanged(nameof(IsPadButton));
        OnPropertyChanged(nameof(IsPadAxis));
        OnPropertyChanged(nameof(IsPadOutput));
        OnPropertyChanged(nameof(IsMacro));
        OnPropertyChanged(nameof(IsRadialMenu));
        OnPropertyChanged(nameof(SupportsBehavior));
        OnPropertyChanged(nameof(IsTurbo));
        OnPropertyChanged(nameof(IsAssigned));
        RefreshOutputDescription();
    }

    private void ApplyMapping()
    {
        // Load raises many notifications; without this guard each would write the mapping back.
        if (_loading)
        {
            return;
        }

        // Inherit is sent as null rather than as an output, leaving the decision to the delegate.
        _apply(
            Input,
            OutputKind == MappingOutputKind.Inherit ? null : CreateOutput());
        RefreshOutputDescription();
    }

    private MappingOutput CreateOutput()
    {
        // Kinds without a case here get a bare MappingOutput of that kind.
        var output = OutputKind switch
        {
            MappingOutputKind.Disabled => MappingOutput.Disabled,
            MappingOutputKind.Keyboard => new MappingOutput(
                MappingOutputKind.Keyboard,
                SelectedKey,
                ControllerButtons.None,
                _modifiers),
            MappingOutputKind.ControllerButton => MappingOutput.ForPadButton(SelectedPadButton),
            MappingOutputKind.ControllerAxis => MappingOutput.ForPadAxis(SelectedPadAxis),
            MappingOutputKind.Macro => new MappingOutput(
                MappingOutputKind.Macro, MacroId: _selectedMacroId),
            MappingOutputKind.RadialMenu => new MappingOutput(
                MappingOutputKind.RadialMenu, MenuId: _selectedRadialMenuId),
            _ => new MappingOutput(OutputKind),
        };

        // Kinds without behavior support return without Behavior or Rate being set.
        if (!MappingOutputKinds.SupportsBehavior(OutputKind))
        {
            return output;
        }

        // Rate stays 0 unless behavior is Turbo and the rate differs from 10: Turbo at 10 stores
        // 0, Turbo at 15 stores 15, and any other behavior at 15 stores 0.
        output = output with
        {
            Behavior = _behavior,
            Rate = _behavior == OutputBehavior.Turbo && _turboRate != 10
                ? _turboRate
                : 0,
        };
        return output;
    }
}
