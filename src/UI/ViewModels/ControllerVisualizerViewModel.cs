/*
 * Polls the selected controller every 24 ms on the UI dispatcher and exposes its latest snapshot
 * as bindable button, stick, trigger and gyro values. Each tick, and each change of selected
 * controller, runs ReadController. ReadController asks the provider for that controller's state
 * and assigns it to the private Snapshot property, or assigns the empty snapshot when there is no
 * controller or no state. The Snapshot setter is the hub: on a change it raises notifications for
 * every derived property, then compares old and new snapshots to fire ButtonPressed and
 * TriggerPulled on rising edges only. Dispose stops the timer and detaches both handlers, and
 * ReadController checks the disposed flag so late calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;

using ControllerMapper.Core.Mvvm;
using ControllerMapper.Input;
using ControllerMapper.Localization;

namespace ControllerMapper.UI.ViewModels;

public sealed class ControllerVisualizerViewModel : ObservableObject, IDisposable
{
    private readonly IControllerProvider _controllerProvider;
    private readonly ControllerViewModel _controllers;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Starts as the empty snapshot so every derived property has a value before the first read.
    /// </summary>
    private ControllerSnapshot _snapshot = ControllerSnapshot.Empty;
    private bool _isConnected;
    private bool _disposed;
    /// <summary>
    /// A trigger counts as down from 0.1 for display, but only a rise across 0.5 fires
    /// TriggerPulled; a value of 0.3 shows as down without firing.
    /// </summary>
    private const float TriggerDownThreshold = 0.1f;
    private const float TriggerPullThreshold = 0.5f;

    public ControllerVisualizerViewModel(IControllerProvider controllerProvider, ControllerViewModel controllers)
    {
        _controllerProvider = controllerProvider;
        _controllers = controllers;
        _controllers.SelectedControllerChanged += OnSelectedControllerChanged;
        // Input priority with a 24 ms interval gives about 41 reads per second, and
        // DispatcherTimer raises Tick on the dispatcher of the creating thread, so snapshot
        // changes and the events they fire happen there.
        _timer = new DispatcherTimer(DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(24)
        };
        _timer.Tick += OnTimerTick;
        _timer.Start();
        // Reads once immediately so bindings and IsConnected reflect the current controller before
        // the first tick.
        ReadController();
    }

    public event EventHandler<ControllerButtonPressedEventArgs>? ButtonPressed;
    public event EventHandler<bool>? TriggerPulled;

    public string ControllerName => _controllers.SelectedController?.Name ?? Localizer.T("Shell.NoController");
    public string ConnectionStatus => Localizer.T(IsConnected ? "Viz.Connected" : "Viz.Waiting");

    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            // ConnectionStatus is derived from IsConnected, so it is raised only when IsConnected
            // actually changes.
            if (SetProperty(ref _isConnected, value))
                OnPropertyChanged(nameof(ConnectionStatus));
        }
    }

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

    /// <summary>
    /// Sticks are scaled by 42 for drawing: an X of 0.5 gives 21.0. Y is negated, so a stick Y of
    /// 0.5 gives -21.0.
    /// </summary>
    public double LeftStickVisualX => Snapshot.LeftStickX * 42.0;
    public double LeftStickVisualY => -Snapshot.LeftStickY * 42.0;
    public double RightStickVisualX => Snapshot.RightStickX * 42.0;
    public double RightStickVisualY => -Snapshot.RightStickY * 42.0;
    public double LeftStickRawX => Snapshot.LeftStickX;
    public double LeftStickRawY => Snapshot.LeftStickY;
    public double RightStickRawX => Snapshot.RightStickX;
    public double RightStickRawY => Snapshot.RightStickY;
    /// <summary>
    /// The threshold is inclusive, so a trigger value of exactly 0.1 counts as down.
    /// </summary>
    public bool IsLeftTriggerDown => Snapshot.LeftTrigger >= TriggerDownThreshold;
    public bool IsRightTriggerDown => Snapshot.RightTrigger >= TriggerDownThreshold;
    /// <summary>
    /// A trigger value of 0.35 gives 35.0.
    /// </summary>
    public double LeftTriggerPercent => Snapshot.LeftTrigger * 100.0;
    public double RightTriggerPercent => Snapshot.RightTrigger * 100.0;
    /// <summary>
    /// Positive values get a plus sign and two decimals, negatives a minus, and zero no sign: 0.25
    /// gives "+0.25" and -0.5 gives "-0.50".
    /// </summary>
    public string LeftStickCoordinates => $"X {Snapshot.LeftStickX:+0.00;-0.00;0.00}   Y {Snapshot.LeftStickY:+0.00;-0.00;0.00}";
    public string RightStickCoordinates => $"X {Snapshot.RightStickX:+0.00;-0.00;0.00}   Y {Snapshot.RightStickY:+0.00;-0.00;0.00}";
    public string LeftTriggerValue => Snapshot.LeftTrigger.ToString("0.00");
    public string RightTriggerValue => Snapshot.RightTrigger.ToString("0.00");
    /// <summary>
    /// HasGyro comes from the selected controller and is raised on controller change, while
    /// GyroReadout comes from the snapshot and is empty when the snapshot has no gyro data.
    /// </summary>
    public bool HasGyro => _controllers.SelectedController?.HasGyro ?? false;
    /// <summary>
    /// Each axis is multiplied by 57.2958 before formatting, so a yaw of 1.0 is passed as 57.2958.
    /// </summary>
    public string GyroReadout => Snapshot.HasGyro
        ? Localizer.F("Gyro.Readout", Snapshot.GyroYaw  * 57.2958f,
                                      Snapshot.GyroPitch * 57.2958f,
                                      Snapshot.GyroRoll  * 57.2958f)
        : string.Empty;

    /// <summary>
    /// These button property names are raised on every snapshot change, so a new button property
    /// must be added here or its binding will not update.
    /// </summary>
    private static IReadOnlyList<string> ButtonProperties { get; } =
    [
        nameof(IsA), nameof(IsB), nameof(IsX), nameof(IsY),
        nameof(IsLeftBumper), nameof(IsRightBumper),
        nameof(IsLeftStickButton), nameof(IsRightStickButton),
        nameof(IsDPadUp), nameof(IsDPadDown), nameof(IsDPadLeft), nameof(IsDPadRight),
        nameof(IsMenu), nameof(IsView), nameof(IsGuide)
    ];

    /// <summary>
    /// Holds the same 15 buttons as ButtonProperties, in the same order; only buttons listed here
    /// can raise ButtonPressed.
    /// </summary>
    private static IReadOnlyList<ControllerButtons> SelectableButtons { get; } =
    [
        ControllerButtons.A,
        ControllerButtons.B,
        ControllerButtons.X,
        ControllerButtons.Y,
        ControllerButtons.LeftBumper,
        ControllerButtons.RightBumper,
        ControllerButtons.LeftStick,
        ControllerButtons.RightStick,
        ControllerButtons.DPadUp,
        ControllerButtons.DPadDown,
        ControllerButtons.DPadLeft,
        ControllerButtons.DPadRight,
        ControllerButtons.Menu,
        ControllerButtons.View,
        ControllerButtons.Guide
    ];

    private ControllerSnapshot Snapshot
    {
        get => _snapshot;
        set
        {
            // The old value is kept because SetProperty overwrites the field, and the edge checks
            // below need both snapshots.
            var previous = _snapshot;
            // When SetProperty reports no change, no notifications or events are raised.
            if (!SetProperty(ref _snapshot, value))
                return;

            foreach (var property in ButtonProperties)
                OnPropertyChanged(property);

            OnPropertyChanged(nameof(LeftStickVisualX));
            OnPropertyChanged(nameof(LeftStickVisualY));
            OnPropertyChanged(nameof(RightStickVisualX));
            OnPropertyChanged(nameof(RightStickVisualY));
            OnPropertyChanged(nameof(LeftStickRawX));
            OnPropertyChanged(nameof(LeftStickRawY));
            OnPropertyChanged(nameof(RightStickRawX));
            OnPropertyChanged(nameof(RightStickRawY));
            OnPropertyChanged(nameof(IsLeftTriggerDown));
            OnPropertyChanged(nameof(IsRightTriggerDown));
            OnPropertyChanged(nameof(LeftTriggerPercent));
            OnPropertyChanged(nameof(RightTriggerPercent));
            OnPropertyChanged(nameof(LeftStickCoordinates));
            OnPropertyChanged(nameof(RightStickCoordinates));
            OnPropertyChanged(nameof(LeftTriggerValue));
            OnPropertyChanged(nameof(RightTriggerValue));
            // Raised when either snapshot has gyro data, so the readout also refreshes once more
            // when gyro data disappears and the text turns empty.
            if (value.HasGyro || previous.HasGyro)
                OnPropertyChanged(nameof(GyroReadout));

            foreach (var button in SelectableButtons)
            {
                // Fires only on a press edge: a button held over many ticks fires once, on the
                // first snapshot that shows it pressed.
                if (value.IsPressed(button) && !previous.IsPressed(button))
                    ButtonPressed?.Invoke(this, new ControllerButtonPressedEventArgs(button));
            }

            // TriggerPulled passes true for the left trigger and false for the right; a rise from
            // 0.4 to 0.6 fires, while 0.6 to 0.9 does not.
            if (value.LeftTrigger >= TriggerPullThreshold && previous.LeftTrigger < TriggerPullThreshold)
                TriggerPulled?.Invoke(this, true);
            if (value.RightTrigger >= TriggerPullThreshold && previous.RightTrigger < TriggerPullThreshold)
                TriggerPulled?.Invoke(this, false);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before stopping the timer so ReadController ignores any call that still arrives.
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTimerTick;
        _controllers.SelectedControllerChanged -= OnSelectedControllerChanged;
    }

    private void OnTimerTick(object? sender, EventArgs e)
        => ReadController();

    private void OnSelectedControllerChanged(object? sender, EventArgs e)
    {
        // The name and gyro flag depend on the selected controller rather than the snapshot, so
        // they are raised here, and the new controller is then read at once instead of waiting for
        // the next tick.
        OnPropertyChanged(nameof(ControllerName));
        OnPropertyChanged(nameof(HasGyro));
        ReadController();
    }

    private void ReadController()
    {
        if (_disposed)
            return;

        var controller = _controllers.SelectedController;
        // A missing controller and a failed state read are handled alike: disconnected plus an
        // empty snapshot, which clears every button and axis in the view.
        if (controller is null || !_controllerProvider.TryGetState(controller.Id, out var snapshot))
        {
            IsConnected = false;
            Snapshot = ControllerSnapshot.Empty;
            return;
        }

        // IsConnected is set before Snapshot, so ConnectionStatus updates before any ButtonPressed
        // or TriggerPulled handler runs.
        IsConnected = true;
        Snapshot = snapshot;
    }
}

/// <summary>
/// Carries the button whose press edge fired ButtonPressed.
/// </summary>
public sealed class ControllerButtonPressedEventArgs(ControllerButtons button) : EventArgs
{
    public ControllerButtons Button { get; } = button;
}
