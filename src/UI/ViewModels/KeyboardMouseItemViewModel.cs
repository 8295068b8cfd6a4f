/*
 * Holds one keyboard or mouse mapping for editing. It keeps the input, output and keep-original
 * flag in fields, and ToMapping rebuilds a KeyboardMouseMapping from them under the same Id. The
 * output is edited through a nested MappingItemViewModel seeded with ControllerButtons.None. That
 * editor's callback stores the new output and refreshes the summary. Each accepted change to
 * input, output or KeepOriginal calls the changed callback with this item.
 */
using System;
using ControllerMapper.Core.Mvvm;
using ControllerMapper.Input;
using ControllerMapper.Input.Desktop;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;

namespace ControllerMapper.UI.ViewModels;

public sealed class KeyboardMouseItemViewModel : ObservableObject
{
    private readonly Action<KeyboardMouseItemViewModel> _changed;
    private DesktopInput _input;
    private MappingOutput _output;
    private bool _keepOriginal;
    private bool _isExpanded;

    public KeyboardMouseItemViewModel(KeyboardMouseMapping mapping, Action<KeyboardMouseItemViewModel> changed)
    {
        _changed = changed;
        Id = mapping.Id;
        _input = mapping.Input;
        _output = mapping.Output;
        _keepOriginal = mapping.KeepOriginal;
        // The editor's callback turns a null output into MappingOutput.Disabled, so Summary,
        // IsBlocked and ToMapping always have an output to read.
        Editor = new MappingItemViewModel(
            new ControllerMapping(ControllerButtons.None, mapping.Output),
            (_, output) =>
            {
                _output = output ?? MappingOutput.Disabled;
                RaiseSummary();
                _changed(this);
            });
    }

    public Guid Id { get; }
    public MappingItemViewModel Editor { get; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public DesktopInput Input
    {
        get => _input;
        set
        {
            // Setting the same input again raises no notifications and does not call the owner's
            // callback.
            if (_input == value)
                return;

            _input = value;
            OnPropertyChanged(nameof(Input));
            OnPropertyChanged(nameof(InputDisplay));
            _changed(this);
        }
    }

    public string InputDisplay => _input.DisplayName;

    public bool KeepOriginal
    {
        get => _keepOriginal;
        set
        {
            // Summary, IsBlocked and the owner's callback follow only when SetProperty reports a
            // change.
            if (!SetProperty(ref _keepOriginal, value))
                return;

            RaiseSummary();
            _changed(this);
        }
    }

    /// <summary>
    /// There are four cases. Disabled output with the original kept reads Unchanged, and without it
    /// reads Blocked. Any other output with the original kept uses the Both format around the
    /// output name, and without it shows the output name alone.
    /// </summary>
    public string Summary => _output.Kind == MappingOutputKind.Disabled
        ? Localizer.T(_keepOriginal ? "Km.Summary.Unchanged" : "Km.Summary.Blocked")
        : _keepOriginal
            ? Localizer.F("Km.Summary.Both", _output.DisplayName)
            : _output.DisplayName;

    /// <summary>
    /// True only for the case Summary shows as Blocked.
    /// </summary>
    public bool IsBlocked => _output.Kind == MappingOutputKind.Disabled && !_keepOriginal;

    public KeyboardMouseMapping ToMapping() => new(Id, _input, _output, _keepOriginal);

    /// <summary>
    /// Re-raises the display text so names from Localizer and DisplayName, and the editor's output
    /// description, are read again.
    /// </summary>
    public void RefreshText()
    {
        OnPropertyChanged(nameof(InputDisplay));
        RaiseSummary();
        Editor.RefreshOutputDescription();
    }

    /// <summary>
    /// Summary and IsBlocked both depend on _output and _keepOriginal, so they are raised together.
    /// </summary>
    private void RaiseSummary()
    {
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(IsBlocked));
    }
}
