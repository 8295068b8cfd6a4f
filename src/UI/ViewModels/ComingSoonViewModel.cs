/*
 * A view model that holds only a fixed title and detail text, set once at construction.
 */
using ControllerMapper.Core.Mvvm;

namespace ControllerMapper.UI.ViewModels;

public sealed class ComingSoonViewModel : ObservableObject
{
    public ComingSoonViewModel(string title, string detail)
    {
        Title = title;
        Detail = detail;
    }

    public string Title { get; }

    public string Detail { get; }
}
