/*
 * Stores a slice's label and output in fields, and ToModel builds a new RadialSlice from them. The
 * output is edited through a nested MappingItemViewModel with AllowRadialMenu set to false, whose
 * callback stores the output and refreshes Summary. Accepted label and output edits call the
 * parameterless changed callback.
 */
using System;
using ControllerMapper.Core.Mvvm;
using ControllerMapper.Mapping;

namespace ControllerMapper.UI.ViewModels;

/// <summary>One editable sector of a radial menu: an on-screen label plus the action it runs.</summary>
public sealed class RadialSliceViewModel : ObservableObject
{
    private readonly Action _changed;
    private string _label;
    private MappingOutput _output;
    private bool _isExpanded;

    public RadialSliceViewModel(int index, RadialSlice slice, Action changed)
    {
        _changed = changed;
        Index = index;
        _label = slice.Label;
        _output = slice.Output;
        Editor = new MappingItemViewModel(new ControllerMapping(ControllerMapper.Input.ControllerButtons.None, slice.Output),
            (_, output) =>
            {
                _output = output ?? MappingOutput.Disabled;
                OnPropertyChanged(nameof(Summary));
                _changed();
            })
        {
            AllowRadialMenu = false
        };
    }

    /// <summary>
    /// The Index setter raises no notification, which is why RefreshText raises Number separately.
    /// </summary>
    public int Index { get; set; }

    public string Number => (Index + 1).ToString();

    public MappingItemViewModel Editor { get; }

    public string Label
    {
        get => _label;
        set
        {
            // Null becomes empty before trimming. Blank input is ignored, so the old label stays.
            // For example, "  Open map  " is stored as "Open map", and 30 characters are cut to
            // the first 24.
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.Length == 0)
                return;
            if (normalized.Length > 24)
                normalized = normalized.Substring(0, 24);
            // The owner is told only when SetProperty reports the stored label changed.
            if (SetProperty(ref _label, normalized))
                _changed();
        }
    }

    public string Summary => _output.DisplayName;

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public RadialSlice ToModel() => new(_label, _output);

    /// <summary>
    /// Number is raised here because changing Index does not notify on its own.
    /// </summary>
    public void RefreshText()
    {
        OnPropertyChanged(nameof(Number));
        OnPropertyChanged(nameof(Summary));
        Editor.RefreshOutputDescription();
    }
}
