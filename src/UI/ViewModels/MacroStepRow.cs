/*
 * Wraps one macro step and its zero-based position for display as a list row.
 */
using ControllerMapper.Core.Mvvm;
using ControllerMapper.Mapping;

namespace ControllerMapper.UI.ViewModels;

public sealed class MacroStepRow : ObservableObject
{
    public MacroStepRow(int index, MacroStep step)
    {
        Index = index;
        Step = step;
    }

    public int Index { get; }
    public MacroStep Step { get; }
    /// <summary>
    /// This gives a one-based number for display, so index 0 shows as 1.
    /// </summary>
    public int Number => Index + 1;
    public string Text => Step.DisplayName;
}
