using ControllerMapper.UI.ViewModels;
using System.Windows;
using System.Windows.Input;

namespace ControllerMapper.UI;

public partial class MainWindow
{
    private readonly MainWindowViewModel _viewModel;

    public MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
        Closed += OnClosed;
        StateChanged += OnStateChanged;
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // On a borderless window maximized to cover its monitor, inset the content by the
        // frame thickness so it does not spill over the screen edge; restore the seamless
        // edge when windowed again.
        bool maximized = WindowState == WindowState.Maximized;
        ((FrameworkElement)Content).Margin = maximized ? new Thickness(7) : new Thickness(0);
        // Swaps the maximize glyph between the maximized and restored forms to match the new
        // state.
        MaximizeGlyph.Text = maximized ? "\uE923" : "\uE922";
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Detaches both handlers before disposing the view model, so a late state change cannot
        // touch disposed state.
        Closed -= OnClosed;
        StateChanged -= OnStateChanged;
        _viewModel.Dispose();
    }

    // The chromeless window drops the system frame, so dragging and the caption buttons are
    // driven from the custom title bar.
    private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        // A double click toggles maximize instead of starting a drag, as a system title bar would.
        if (e.ClickCount == 2)
        {
            ToggleMaximized();
            return;
        }

        // DragMove runs only while the left button is pressed, which the check above guarantees.
        DragMove();
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnMaximizeClick(object sender, RoutedEventArgs e) => ToggleMaximized();

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void ToggleMaximized()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
}
