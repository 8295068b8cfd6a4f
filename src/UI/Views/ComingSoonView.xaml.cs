/*
 * Code-behind that only loads the XAML-defined layout and adds no behavior of its own.
 */
using System.Windows.Controls;

namespace ControllerMapper.UI.Views;

public partial class ComingSoonView : UserControl
{
    public ComingSoonView()
    {
        InitializeComponent();
    }
}
