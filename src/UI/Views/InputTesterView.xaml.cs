/*
 * Code-behind that only loads the input tester layout defined in XAML.
 */
using WpfControl = System.Windows.Controls.UserControl;

namespace ControllerMapper.UI.Views;

public partial class InputTesterView : WpfControl
{
    public InputTesterView()
    {
        InitializeComponent();
    }
}
