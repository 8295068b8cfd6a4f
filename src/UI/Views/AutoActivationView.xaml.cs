using System.Windows;
using ControllerMapper.Localization;
using ControllerMapper.UI.ViewModels;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace ControllerMapper.UI.Views;

public partial class AutoActivationView
{
    public AutoActivationView()
    {
        InitializeComponent();
    }

    private void OnGlobalHotkeyPreviewKeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        if (DataContext is not AutoActivationViewModel vm)
        {
            return;
        }

        // Alt combinations and F10 arrive as Key.System with the real key in SystemKey, so unwrap
        // it to record the actual key.
        vm.CaptureGlobalHotkey(e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key);
        // Marking it handled keeps the TextBox from typing the key as text.
        e.Handled = true;
    }

    private void OnChooseTargetApplicationClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AutoActivationViewModel vm)
        {
            return;
        }

        // Cancelling the dialog adds nothing.
        if (PickExecutable() is { } path)
        {
            vm.AddGameFromExecutable(path);
        }
    }

    /// <summary>Asks for a game's .exe; also used by ProfilesView. Null when the dialog is cancelled.</summary>
    internal static string? PickExecutable()
    {
        var dlg = new OpenFileDialog
        {
            Title = Localizer.T("Settings.PickExeTitle"),
            Filter = Localizer.T("Settings.ExeFilter"),
            CheckFileExists = true,
            Multiselect = false
        };
        // ShowDialog returns a nullable bool; only true means a file was picked.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }
}
