using System.Windows;
using ControllerMapper.Localization;
using ControllerMapper.UI.ViewModels;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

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
        if (DataContext is not ProfilesViewModel vm)
        {
            return;
        }

        var dlg = new OpenFileDialog
        {
            Title = Localizer.T("Settings.PickExeTitle"),
            Filter = Localizer.T("Settings.ExeFilter"),
            CheckFileExists = true,
            Multiselect = false
        };
        // Cancelling the dialog links nothing.
        if (dlg.ShowDialog() == true)
        {
            vm.LinkGameToSelectedProfile(dlg.FileName);
        }
    }
}
