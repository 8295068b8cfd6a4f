/*
 * Polls the selected controller about every 16 ms on the UI dispatcher and exposes its state as
 * bindable values for an input test screen. A single ControllerSnapshot holds the state, and every
 * button flag, axis string, trigger value and stick offset is computed from it on read. Assigning
 * a new snapshot raises change notifications for all of those properties at once. Polling runs
 * only between OnNavigatedTo and OnNavigatedFrom, and a change of selected controller also
 * triggers an immediate read. After Dispose, navigation can no longer restart the timer, and both
 * event handlers are detached.
 */
using System.Globalization;
using System.Windows.Threading;
using ControllerMapper.Core.Mvvm;
using ControllerMapper.Core.Navigation;
using ControllerMapper.Input;
using ControllerMapper.Localization;

namespace ControllerMapper.UI.ViewModels;

public sealed class InputTesterViewModel : ObservableObject, INavigationAware, IDisposable
{
    private readonly IControllerProvider _controllerProvider;
    private readonly ControllerViewModel _controllers;
    private readonly DispatcherTimer _timer;
    private bool _isConnected;
    private bool _disposed;
    /// <summary>
    /// Starts as ControllerSnapshot.Empty so bindings read valid values before the first poll.
    /// </summary>
    private ControllerSnapshot _snapshot = ControllerSnapshot.Empty;

    public InputTesterViewModel(
        IControllerProvider controllerProvider,
        ControllerViewModel controllers,
        ControllerVisualizerViewModel visualizer)
    {
        _controllerProvider = controllerProvider;
        _controllers = controllers;
        Visualizer = visualizer;
        // Removed again in Dispose; while attached, _controllers holds a reference to this view
        // model.
        _controllers.SelectedControllerChanged += OnSelectedControllerChanged;
        // A DispatcherTimer built this way starts stopped, and its ticks run on the UI thread at
        // Render priority. 16 ms gives roughly 60 reads per second.
        _timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _timer.Tick += OnTimerTick;
    }

    /// <summary>
    /// Snapshot changes do not notify this property; OnSelectedControllerChanged raises it when the
    /// selection changes.
    /// </summary>
    public string ControllerName => _controllers.SelectedController?.Name ?? Localizer.T("Tester.NoController");

    public ControllerVisualizerViewModel Visualizer { get; }

    public bool IsConnected
    {
        get => _isConnected;
        private set => SetProperty(ref _isConnected, value);
    }

    /// <summary>
    /// The IsConnected setter does not notify this property, so ReadController raises it after
    /// every read.
    /// </summary>
    public string ConnectionStatus => Localizer.T(IsConnected ? "Tester.Live" : "Tester.Waiting");

    /// <summary>
    /// Each button flag tests the snapshot's button set and has no storage of its own, so it
    /// updates only through the notifications in the Snapshot setter.
    /// </summary>
    public bool IsA => Snapshot.IsPressed(ControllerButtons.A);

    public bool IsB => Snapshot.IsPressed(ControllerButtons.B);

    public bool IsX => Snapshot.IsPressed(ControllerButtons.X);

    public bool IsY => Snapshot.IsPressed(ControllerButtons.Y);

    public bool IsLeftBumper => Snapshot.IsPressed(ControllerButtons.LeftBumper);

    public bool IsRightBumper => Snapshot.IsPressed(ControllerButtons.RightBumper);

    public bool IsLeftStickButton => Snapshot.IsPressed(ControllerButtons.LeftStick);

    public bool IsRightStickButton => Snapshot.IsPressed(ControllerButtons.RightStick);

    public bool IsDPadUp => Snapshot.IsPressed(ControllerButtons.DPadUp);

    public bool IsDPadDown => Snapshot.IsPressed(ControllerButtons.DPadDown);

    public bool IsDPadLeft => Snapshot.IsPressed(ControllerButtons.DPadLeft);

    public bool IsDPadRight => Snapshot.IsPressed(ControllerButtons.DPadRight);

    public bool IsMenu => Snapshot.IsPressed(ControllerButtons.Menu);

    public bool IsView => Snapshot.IsPressed(ControllerButtons.View);

    public bool IsGuide => Snapshot.IsPressed(ControllerButtons.Guide);

    public string LeftStickX => FormatAxis(Snapshot.LeftStickX);

    public string LeftStickY => FormatAxis(Snapshot.LeftStickY);

    public string RightStickX => FormatAxis(Snapshot.RightStickX);

    public string RightStickY => FormatAxis(Snapshot.RightStickY);

    /// <summary>
    /// Two decimals in invariant culture, so 0.5 shows as "0.50" whatever the user's locale.
    /// </summary>
    public string LeftTrigger => Snapshot.LeftTrigger.ToString("0.00", CultureInfo.InvariantCulture);

    public string RightTrigger => Snapshot.RightTrigger.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Scales the raw trigger value by 100, so 0.25 becomes 25.
    /// </summary>
    public double LeftTriggerPercent => Snapshot.LeftTrigger * 100;

    public double RightTriggerPercent => Snapshot.RightTrigger * 100;

    /// <summary>
    /// Stick offsets are the axis value times 52, so an axis value of 1.0 moves the marker 52
    /// units.
    /// </summary>
    public double LeftStickVisualX => Snapshot.LeftStickX * 52;

    /// <summary>
    /// Y is negated because WPF's Y axis grows downward: a stick Y of 0.5 gives -26, which places
    /// the marker above the centre.
    /// </summary>
    public double LeftStickVisualY => -Snapshot.LeftStickY * 52;

    public double RightStickVisualX => Snapshot.RightStickX * 52;

    public double RightStickVisualY => -Snapshot.RightStickY * 52;

    /// <summary>
    /// A non-empty set uses the enum's own ToString; None shows a localized word instead.
    /// </summary>
    public string ActiveButtons => Snapshot.Buttons == ControllerButtons.None
        ? Localizer.T("Tester.None")
        : Snapshot.Buttons.ToString();

    /// <summary>
    /// X4 pads to at least four uppercase hex digits, so 255 shows as "0x00FF".
    /// </summary>
    public string SourceButtonMask => $"0x{Snapshot.SourceButtonMask:X4}";

    /// <summary>
    /// Every public property derived from the snapshot must be listed below, or its bindings will
    /// not update. When SetProperty reports no change, all of these notifications are skipped.
    /// </summary>
    private ControllerSnapshot Snapshot
    {
        get => _snapshot;
        set
        {
            if (!SetProperty(ref _snapshot, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsA));
            OnPropertyChanged(nameof(IsB));
            OnPropertyChanged(nameof(IsX));
            OnPropertyChanged(nameof(IsY));
            OnPropertyChanged(nameof(IsLeftBumper));
            OnPropertyChanged(nameof(IsRightBumper));
            OnPropertyChanged(nameof(IsLeftStickButton));
            OnPropertyChanged(nameof(IsRightStickButton));
            OnPropertyChanged(nameof(IsDPadUp));
            OnPropertyChanged(nameof(IsDPadDown));
            OnPropertyChanged(nameof(IsDPadLeft));
            OnPropertyChanged(nameof(IsDPadRight));
            OnPropertyChanged(nameof(IsMenu));
            OnPropertyChanged(nameof(IsView));
            OnPropertyChanged(nameof(IsGuide));
            OnPropertyChanged(nameof(LeftStickX));
            OnPropertyChanged(nameof(LeftStickY));
            OnPropertyChanged(nameof(RightStickX));
            OnPropertyChanged(nameof(RightStickY));
            OnPropertyChanged(nameof(LeftTrigger));
            OnPropertyChanged(nameof(RightTrigger));
            OnPropertyChanged(nameof(LeftTriggerPercent));
            OnPropertyChanged(nameof(RightTriggerPercent));
            OnPropertyChanged(nameof(LeftStickVisualX));
            OnPropertyChanged(nameof(LeftStickVisualY));
            OnPropertyChanged(nameof(RightStickVisualX));
            OnPropertyChanged(nameof(RightStickVisualY));
            OnPropertyChanged(nameof(ActiveButtons));
            OnPropertyChanged(nameof(SourceButtonMask));
        }
    }

    /// <summary>
    /// Reads at once so the page shows current state without waiting for the first tick. The
    /// _disposed check keeps a disposed instance from restarting the timer.
    /// </summary>
    public void OnNavigatedTo()
    {
        if (!_disposed)
        {
            _timer.Start();
            ReadController();
        }
    }

    /// <summary>
    /// Stopping the timer leaves the last snapshot on display.
    /// </summary>
    public void OnNavigatedFrom() => _timer.Stop();

    /// <summary>
    /// The _disposed flag makes repeated calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTimerTick;
        _controllers.SelectedControllerChanged -= OnSelectedControllerChanged;
    }

    private void OnTimerTick(object? sender, EventArgs e) => ReadController();

    private void OnSelectedControllerChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(ControllerName));
        ReadController();
    }

    private void ReadController()
    {
        ControllerDevice? controller = _controllers.SelectedController;
        // Reads fail when nothing is selected or TryGetState returns false. Either case resets to
        // the empty snapshot, so stale button presses are not left showing.
        if (controller == null || !_controllerProvider.TryGetState(controller.Id, out ControllerSnapshot snapshot))
        {
            IsConnected = false;
            Snapshot = ControllerSnapshot.Empty;
            OnPropertyChanged(nameof(ConnectionStatus));
            return;
        }

        IsConnected = true;
        Snapshot = snapshot;
        OnPropertyChanged(nameof(ConnectionStatus));
    }

    /// <summary>
    /// The three sections format positive, negative and zero values: 0.5 gives "+0.50", -0.25 gives
    /// "-0.25" and 0 gives "0.00". A nonzero value that rounds to zero, such as 0.001, also takes
    /// the zero section.
    /// </summary>
    private static string FormatAxis(float value) =>
        value.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture);
}
