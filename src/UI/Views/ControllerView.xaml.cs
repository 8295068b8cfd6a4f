using System.Windows.Controls;
using ControllerMapper.UI.ViewModels;

namespace ControllerMapper.UI.Views;

/// <summary>
/// Code-behind is still allowed to know about the view tree (it's a View); all *testable*
/// logic lives in <see cref="ControllerViewModel"/>.
/// </summary>
public partial class ControllerView : UserControl
{
    /// <summary>
    /// Holds no logic of its own; the constructor only builds the visual tree from XAML.
    /// </summary>
    public ControllerView()
    {
        InitializeComponent();
    }
}
