using System.IO;
using System.Text.Json;
using System.Windows;

using ControllerMapper.Localization;
using ControllerMapper.Services.Logging;
using ControllerMapper.UI;

namespace ControllerMapper.Tray;

/// <summary>
/// Hides the main window in the notification area (a WinForms NotifyIcon showing
/// <see cref="AppIcon.Tray"/>) when it is minimised while the service is on; a click on the
/// icon brings the window back. The switch is kept in tray.json, by default under
/// %LocalAppData%\NebulaControllerMapper\.
/// </summary>
public sealed class TrayService : ITrayService, IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly IAppLogger _logger;
    private readonly string _settingsPath;
    private bool _isEnabled;
    private TrayWindow? _window;

    public TrayService(IAppLogger logger, string? storageFolder = null)
    {
        _logger = logger;
        _settingsPath = Path.Combine(
            storageFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NebulaControllerMapper"),
            "tray.json");
        Load();
    }

    public event EventHandler? StateChanged;

    public bool IsEnabled => _isEnabled;

    public string StatusMessage => Localizer.T(_isEnabled ? "Tray.Status.On" : "Tray.Status.Off");

    public void SetEnabled(bool enabled)
    {
        if (enabled == _isEnabled)
        {
            return;
        }

        _isEnabled = enabled;
        Save();
        // With the service off no icon is left to bring a hidden window back, so it comes back now.
        if (!enabled)
        {
            _window?.RestoreIfHidden();
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Follows the window's minimising and creates the (hidden) icon. Call it once, on the UI
    /// thread, after the main window exists.
    /// </summary>
    public void Attach(Window window)
    {
        _window = new TrayWindow(window, () => _isEnabled);
    }

    public void Dispose()
    {
        _window?.Dispose();
        _window = null;
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_settingsPath))
            {
                _isEnabled = JsonSerializer.Deserialize<TraySettings>(File.ReadAllText(_settingsPath), JsonOptions)?.IsEnabled ?? false;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file leaves the service off, and the next change writes a new one.
            _logger.Error("The tray settings could not be read.", exception);
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        // Written to a temporary file first, so a failed write leaves the old file whole.
        var temporaryPath = $"{_settingsPath}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new TraySettings(_isEnabled), JsonOptions));
        File.Move(temporaryPath, _settingsPath, overwrite: true);
    }

    private sealed record TraySettings(bool IsEnabled);

    /// <summary>
    /// The window and its icon. They are kept apart from the settings, which thereby need no WPF
    /// or WinForms until a window is attached.
    /// </summary>
    private sealed class TrayWindow : IDisposable
    {
        private readonly Window _window;
        private readonly Func<bool> _isEnabled;
        private readonly System.Windows.Forms.NotifyIcon _icon;
        private bool _wasMaximized;

        public TrayWindow(Window window, Func<bool> isEnabled)
        {
            _window = window;
            _isEnabled = isEnabled;
            // AppIcon gives null when the icon resource cannot be read; the tray still needs an icon.
            _icon = new System.Windows.Forms.NotifyIcon
            {
                Icon = AppIcon.Tray() ?? System.Drawing.SystemIcons.Application,
                Text = "Nebula Controller Mapper"
            };
            _icon.MouseClick += OnIconClick;
            window.StateChanged += OnWindowStateChanged;
            window.IsVisibleChanged += OnWindowVisibleChanged;
        }

        public void RestoreIfHidden()
        {
            if (!_window.IsVisible)
            {
                Restore();
            }
        }

        public void Dispose()
        {
            _window.StateChanged -= OnWindowStateChanged;
            _window.IsVisibleChanged -= OnWindowVisibleChanged;
            _icon.MouseClick -= OnIconClick;
            // An icon that is not removed stays in the notification area after the app has gone.
            _icon.Visible = false;
            _icon.Dispose();
        }

        private void OnWindowStateChanged(object? sender, EventArgs e)
        {
            if (_window.WindowState != WindowState.Minimized)
            {
                _wasMaximized = _window.WindowState == WindowState.Maximized;
                return;
            }

            if (_isEnabled())
            {
                _icon.Visible = true;
                _window.Hide();
            }
        }

        private void OnWindowVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // However the window comes back (the icon, the hotkey), the icon goes away with it.
            if (_window.IsVisible)
            {
                _icon.Visible = false;
            }
        }

        private void OnIconClick(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
            Restore();
        }

        private void Restore()
        {
            _window.Show();
            _window.WindowState = _wasMaximized ? WindowState.Maximized : WindowState.Normal;
            _window.Activate();
        }
    }
}
