using System.Windows;
using ControllerMapper.UI.ViewModels;

namespace ControllerMapper.UI.Views;

/// <summary>
/// The profile list and its actions; the only code here is the file picker that links a game's
/// executable to the selected profile.
/// </summary>
public partial class ProfilesView
{
    public ProfilesView()
    {
        InitializeComponent();
    }

    private void OnLinkGameClick(object sender, RoutedEventArgs e)
    {
        // Cancelling the dialog links nothing.
        if (DataContext is ProfilesViewModel vm && AutoActivationView.PickExecutable() is { } path)
        {
            vm.LinkGameToSelectedProfile(path);
        }
    }
}
