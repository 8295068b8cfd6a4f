/*
 * Bridges the app's pad state to a ViGEmBus virtual Xbox 360 or DualShock 4 controller. Configure
 * records the wanted type and wakes a background worker, whose Reconcile pass creates the client,
 * unplugs the old pad and plugs in the new one. Submit runs on the caller's thread and writes
 * reports only while the status is Connected; a failed report drops the pad and wakes the worker
 * to reconnect. All shared fields are guarded by _syncRoot. Status changes are only flagged under
 * the lock, and StatusChanged is raised later outside it.
 */
using System.Diagnostics;
using ControllerMapper.Input;
using ControllerMapper.Services.Logging;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Exceptions;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.DualShock4;
using Nefarius.ViGEm.Client.Targets.Xbox360;
using Nefarius.ViGEm.Client.Targets.Xbox360.Exceptions;

namespace ControllerMapper.VirtualController;

/// <summary>ViGEm virtual controller. A worker thread owns the client and connects, replaces or removes the virtual pad.</summary>
public sealed class ViGEmVirtualController : IVirtualController
{
    /// <summary>
    /// Raised outside the lock, and only when the status really changed; several changes between
    /// raises collapse into one event, so handlers should read Status for the current value.
    /// </summary>
    public event EventHandler? StatusChanged;
    public event EventHandler<VirtualRumbleEventArgs>? RumbleReceived;

    public VirtualControllerStatus Status
    {
        get
        {
            lock (_syncRoot)
            {
                return _status;
            }
        }
    }

    /// <summary>
    /// Asking for the type already requested neither wakes the worker nor resets the retry count. A
    /// new type gives the worker a fresh budget of MaxConnectAttempts.
    /// </summary>
    public void Configure(VirtualControllerType type)
    {
        lock (_syncRoot)
        {
            if (_requestedType == type)
            {
                return;
            }

            _requestedType = type;
            _failedAttempts = 0;
        }

        _wake.Set();
    }

    public void Submit(in VirtualPadState state)
    {
        lock (_syncRoot)
        {
            // Reports are dropped until the worker has published a connected pad. A state equal to
            // the last one written is skipped, but only after a first write since connecting.
            if (_status.State != VirtualControllerState.Connected ||
                _hasSubmitted && state == _lastSubmitted)
            {
                return;
            }

            try
            {
                if (_xbox is not null)
                {
                    WriteXbox360(_xbox, state);
                }
                else if (_dualShock is not null)
                {
                    WriteDualShock4(_dualShock, state);
                }
                else
                {
                    return;
                }

                _lastSubmitted = state;
                _hasSubmitted = true;
            }
            catch (Exception exception) when (exception is VigemBusNotFoundException or VigemTargetNotPluggedInException or InvalidOperationException)
            {
                _logger.Error("Virtual controller report failed; reconnecting.", exception);
                DropTargetLocked();
                SetStatusLocked(new VirtualControllerStatus(VirtualControllerState.Connecting, _requestedType, null));
                _wake.Set();
            }
        }

        RaiseStatusChangedIfPending();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before signalling, so the woken worker sees it right after WaitOne and leaves its
        // loop.
        _disposed = true;
        _wake.Set();
        // Waits at most three seconds for the worker before unplugging the pad and disposing the
        // client under the lock.
        _worker.Join(TimeSpan.FromSeconds(3));

        lock (_syncRoot)
        {
            DropTargetLocked();
            _client?.Dispose();
            _client = null;
        }

        _wake.Dispose();
    }

    /// <summary>
    /// Consecutive failures allowed in WorkerLoop: failures 1 and 2 lead to a retry, and the third
    /// sets Error.
    /// </summary>
    private const int MaxConnectAttempts = 3;

    /// <summary>
    /// Time WaitForUserIndex polls for the XInput slot, at 25 ms steps, about 80 polls.
    /// </summary>
    private static readonly TimeSpan SlotWait = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Delay before unplugging when Off is requested, so a quick switch back keeps the same pad.
    /// </summary>
    private static readonly TimeSpan UnplugGrace = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

    private readonly IAppLogger _logger;
    private readonly object _syncRoot = new();
    /// <summary>
    /// Auto-reset, so several Sets before the worker waits are merged into one Reconcile pass.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    private readonly Thread _worker;

    private ViGEmClient? _client;
    private IXbox360Controller? _xbox;
    private IDualShock4Controller? _dualShock;
    private VirtualControllerType _requestedType;
    private VirtualControllerStatus _status = VirtualControllerStatus.Initial;
    /// <summary>
    /// False forces the next Submit to write even when its state equals _lastSubmitted; cleared on
    /// every connect and drop.
    /// </summary>
    private bool _hasSubmitted;
    private VirtualPadState _lastSubmitted = VirtualPadState.Neutral;
    private bool _statusPending;
    private int _failedAttempts;
    /// <summary>
    /// Volatile because the worker reads it without taking the lock.
    /// </summary>
    private volatile bool _disposed;

    public ViGEmVirtualController(IAppLogger logger)
    {
        _logger = logger;
        _worker = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Name = "Virtual controller",
        };

        _worker.Start();

        // The first pass runs before any Configure call and at least creates the client.
        _wake.Set();
    }

    private void WorkerLoop()
    {
        while (!_disposed)
        {
            // After waking, each pass of the loop ends in RaiseStatusChangedIfPending, which
            // publishes what Reconcile set, such as Connected, Ready or Error.
            _wake.WaitOne();
            if (_disposed)
            {
                break;
            }

            try
            {
                Reconcile();
            }
            catch (Exception exception)
            {
                _logger.Error("Virtual controller update failed.", exception);
                bool retry;
                lock (_syncRoot)
                {
                    // The client is discarded as well, so the retry starts over with a new one.
                    DropTargetLocked();
                    _client?.Dispose();
                    _client = null;

                    _failedAttempts++;
                    retry = _failedAttempts < MaxConnectAttempts && _requestedType != VirtualControllerType.Off;
                    SetStatusLocked(retry
                        ? new VirtualControllerStatus(VirtualControllerState.Connecting, _requestedType, null)
                        : new VirtualControllerStatus(VirtualControllerState.Error, _requestedType, null, ErrorMessage: exception.Message));
                }

                RaiseStatusChangedIfPending();
                if (retry && !_disposed)
                {
                    // The worker wakes itself after the delay; with no retry left it sleeps until
                    // Configure or Submit signals.
                    Thread.Sleep(RetryDelay);
                    _wake.Set();
                }
            }

            RaiseStatusChangedIfPending();
        }
    }

    private void Reconcile()
    {
        VirtualControllerType requested;
        VirtualControllerType connected;
        lock (_syncRoot)
        {
            requested = _requestedType;
            connected = ConnectedTypeLocked();
            // The pad already matches and a client exists, so nothing is done. Without a client
            // the pass goes on even when both types are Off.
            if (connected == requested && _client is not null)
            {
                return;
            }
        }

        if (requested == VirtualControllerType.Off && connected != VirtualControllerType.Off)
        {
            // Returns early if Configure signals during the grace period; that signal is consumed
            // here, and the latest request is re-read below.
            _wake.WaitOne(UnplugGrace);
            if (_disposed)
            {
                return;
            }

            lock (_syncRoot)
            {
                requested = _requestedType;
                // The request went back to the connected type during the grace period, so the pad
                // stays plugged in.
                if (requested == connected)
                {
                    return;
                }
            }
        }

        lock (_syncRoot)
        {
            // The old pad is unplugged before any new one is created, so two virtual pads never
            // exist at once.
            DropTargetLocked();
        }

        if (!EnsureClient())
        {
            return;
        }

        if (requested == VirtualControllerType.Off)
        {
            lock (_syncRoot)
            {
                SetStatusLocked(new VirtualControllerStatus(VirtualControllerState.Ready, VirtualControllerType.Off, null));
            }

            return;
        }

        lock (_syncRoot)
        {
            SetStatusLocked(new VirtualControllerStatus(VirtualControllerState.Connecting, requested, null));
        }

        // Raised now so listeners see Connecting during the slot wait, which can take up to
        // SlotWait.
        RaiseStatusChangedIfPending();

        int? slot = null;

        if (requested == VirtualControllerType.Xbox360)
        {
            IXbox360Controller pad = _client!.CreateXbox360Controller();
            // With auto-submit off, every Write method sends exactly one report, through its final
            // SubmitReport.
            pad.AutoSubmitReport = false;
            // Motor bytes become 0 to 1 floats: 255 gives 1.0 and 128 about 0.502.
            pad.FeedbackReceived += (_, e) => RumbleReceived?.Invoke(this, new VirtualRumbleEventArgs(e.LargeMotor / 255f, e.SmallMotor / 255f));
            pad.Connect();
            // A first report and then the full Neutral state are sent before the pad is stored in
            // a field for Submit to use.
            pad.SetAxisValue(Xbox360Axis.LeftThumbX, 0);
            pad.SubmitReport();
            WriteXbox360(pad, VirtualPadState.Neutral);

            slot = WaitForUserIndex(pad);

            lock (_syncRoot)
            {
                _xbox = pad;
            }
        }
        else
        {
            IDualShock4Controller pad = _client!.CreateDualShock4Controller();
            pad.AutoSubmitReport = false;
            pad.FeedbackReceived += (_, e) => RumbleReceived?.Invoke(this, new VirtualRumbleEventArgs(e.LargeMotor / 255f, e.SmallMotor / 255f));
            pad.Connect();
            WriteDualShock4(pad, VirtualPadState.Neutral);

            lock (_syncRoot)
            {
                _dualShock = pad;
            }
        }

        lock (_syncRoot)
        {
            // The first Submit after connecting always writes, even if its state equals one sent
            // to the previous pad.
            _hasSubmitted = false;
            _failedAttempts = 0;
            SetStatusLocked(new VirtualControllerStatus(VirtualControllerState.Connected, requested, slot));
            // The request changed while this pad was being plugged in, so another pass runs to
            // apply it.
            if (_requestedType != requested)
            {
                _wake.Set();
            }
        }

        // The slot is logged one-based, so UserIndex 0 appears as slot 1.
        _logger.Information($"Virtual {requested} controller connected{(slot is { } s ? $" as XInput slot {s + 1}" : string.Empty)}.");
    }

    /// <summary>
    /// Creates the client on the worker. A missing or refused bus sets the Error status with its
    /// message and returns false; no retry follows, so the next attempt waits for a Configure call.
    /// </summary>
    private bool EnsureClient()
    {
        lock (_syncRoot)
        {
            if (_client is not null)
            {
                return true;
            }
        }

        try
        {
            // Built outside the lock. Exceptions other than the two caught here reach WorkerLoop
            // and count as a failed attempt.
            ViGEmClient client = new();
            lock (_syncRoot)
            {
                _client = client;
            }

            return true;
        }
        catch (Exception exception) when (exception is VigemBusNotFoundException or VigemBusAccessFailedException)
        {
            _logger.Error("ViGEmBus is not available; the virtual controller is off.", exception);
            lock (_syncRoot)
            {
                SetStatusLocked(new VirtualControllerStatus(VirtualControllerState.Error, _requestedType, null, ErrorMessage: exception.Message));
            }

            return false;
        }
    }

    /// <summary>
    /// Returns null after SlotWait if no index was reported; the pad stays connected and shows no
    /// slot.
    /// </summary>
    private static int? WaitForUserIndex(IXbox360Controller pad)
    {
        Stopwatch timer = Stopwatch.StartNew();
        while (timer.Elapsed < SlotWait)
        {
            try
            {
                return pad.UserIndex;
            }
            catch (Xbox360UserIndexNotReportedException)
            {
                Thread.Sleep(25);
            }
        }

        return null;
    }

    /// <summary>
    /// Caller holds _syncRoot. The Xbox pad is checked first.
    /// </summary>
    private VirtualControllerType ConnectedTypeLocked()
        => _xbox is not null ? VirtualControllerType.Xbox360 : _dualShock is not null ? VirtualControllerType.DualShock4 : VirtualControllerType.Off;

    /// <summary>
    /// Caller holds _syncRoot. The status is not changed here; the callers set it themselves.
    /// </summary>
    private void DropTargetLocked()
    {
        bool hadTarget = _xbox is not null || _dualShock is not null;
        TryDisconnect(_xbox);
        TryDisconnect(_dualShock);
        _xbox = null;
        _dualShock = null;
        _hasSubmitted = false;

        if (hadTarget)
        {
            _logger.Information("Virtual controller disconnected.");
        }
    }

    private void TryDisconnect(IVirtualGamepad? pad)
    {
        if (pad is null)
        {
            return;
        }

        // the pad may already be unplugged or the bus gone
        try
        {
            // Exceptions of other types still propagate to the caller.
            pad.Disconnect();
        }
        catch (Exception exception) when (exception is VigemTargetNotPluggedInException or VigemBusNotFoundException or InvalidOperationException)
        {
        }
    }

    private void SetStatusLocked(VirtualControllerStatus status)
    {
        // Status is a record, so an equal value marks nothing pending and raises no event.
        if (_status == status)
        {
            return;
        }

        _status = status;
        _statusPending = true;
    }

    private void RaiseStatusChangedIfPending()
    {
        bool pending;
        // Read and cleared together, so each change is announced by one caller only.
        lock (_syncRoot)
        {
            pending = _statusPending;
            _statusPending = false;
        }

        if (pending)
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private static void WriteXbox360(IXbox360Controller pad, VirtualPadState state)
    {
        // Every button and axis is written on each call, so a released input is cleared as well.
        // Menu maps to Start, View to Back.
        ControllerButtons b = state.Buttons;
        pad.SetButtonState(Xbox360Button.A, Has(b, ControllerButtons.A));
        pad.SetButtonState(Xbox360Button.B, Has(b, ControllerButtons.B));
        pad.SetButtonState(Xbox360Button.X, Has(b, ControllerButtons.X));
        pad.SetButtonState(Xbox360Button.Y, Has(b, ControllerButtons.Y));
        pad.SetButtonState(Xbox360Button.LeftShoulder, Has(b, ControllerButtons.LeftBumper));
        pad.SetButtonState(Xbox360Button.RightShoulder, Has(b, ControllerButtons.RightBumper));
        pad.SetButtonState(Xbox360Button.LeftThumb, Has(b, ControllerButtons.LeftStick));
        pad.SetButtonState(Xbox360Button.RightThumb, Has(b, ControllerButtons.RightStick));
        pad.SetButtonState(Xbox360Button.Up, Has(b, ControllerButtons.DPadUp));
        pad.SetButtonState(Xbox360Button.Down, Has(b, ControllerButtons.DPadDown));
        pad.SetButtonState(Xbox360Button.Left, Has(b, ControllerButtons.DPadLeft));
        pad.SetButtonState(Xbox360Button.Right, Has(b, ControllerButtons.DPadRight));
        pad.SetButtonState(Xbox360Button.Start, Has(b, ControllerButtons.Menu));
        pad.SetButtonState(Xbox360Button.Back, Has(b, ControllerButtons.View));
        pad.SetButtonState(Xbox360Button.Guide, Has(b, ControllerButtons.Guide));
        pad.SetAxisValue(Xbox360Axis.LeftThumbX, ToShortAxis(state.LeftStickX));
        pad.SetAxisValue(Xbox360Axis.LeftThumbY, ToShortAxis(state.LeftStickY));
        pad.SetAxisValue(Xbox360Axis.RightThumbX, ToShortAxis(state.RightStickX));
        pad.SetAxisValue(Xbox360Axis.RightThumbY, ToShortAxis(state.RightStickY));
        pad.SetSliderValue(Xbox360Slider.LeftTrigger, ToByteTrigger(state.LeftTrigger));
        pad.SetSliderValue(Xbox360Slider.RightTrigger, ToByteTrigger(state.RightTrigger));
        pad.SubmitReport();
    }

    private static void WriteDualShock4(IDualShock4Controller pad, VirtualPadState state)
    {
        ControllerButtons b = state.Buttons;
        // Face buttons map by position: A to Cross, B to Circle, X to Square, Y to Triangle.
        pad.SetButtonState(DualShock4Button.Cross, Has(b, ControllerButtons.A));
        pad.SetButtonState(DualShock4Button.Circle, Has(b, ControllerButtons.B));
        pad.SetButtonState(DualShock4Button.Square, Has(b, ControllerButtons.X));
        pad.SetButtonState(DualShock4Button.Triangle, Has(b, ControllerButtons.Y));
        pad.SetButtonState(DualShock4Button.ShoulderLeft, Has(b, ControllerButtons.LeftBumper));
        pad.SetButtonState(DualShock4Button.ShoulderRight, Has(b, ControllerButtons.RightBumper));
        pad.SetButtonState(DualShock4Button.ThumbLeft, Has(b, ControllerButtons.LeftStick));
        pad.SetButtonState(DualShock4Button.ThumbRight, Has(b, ControllerButtons.RightStick));
        pad.SetButtonState(DualShock4Button.Options, Has(b, ControllerButtons.Menu));
        pad.SetButtonState(DualShock4Button.Share, Has(b, ControllerButtons.View));
        pad.SetButtonState(DualShock4SpecialButton.Ps, Has(b, ControllerButtons.Guide));

        // analog triggers also set the digital trigger buttons
        pad.SetButtonState(DualShock4Button.TriggerLeft, state.LeftTrigger > 0.02f);
        pad.SetButtonState(DualShock4Button.TriggerRight, state.RightTrigger > 0.02f);

        pad.SetDPadDirection(DPadDirection(b));

        // the pad's y axis grows downwards
        pad.SetAxisValue(DualShock4Axis.LeftThumbX, ToByteAxis(state.LeftStickX));
        // Negated so that a stick pushed fully up, +1, becomes -1 and thus byte 0.
        pad.SetAxisValue(DualShock4Axis.LeftThumbY, ToByteAxis(-state.LeftStickY));
        pad.SetAxisValue(DualShock4Axis.RightThumbX, ToByteAxis(state.RightStickX));
        pad.SetAxisValue(DualShock4Axis.RightThumbY, ToByteAxis(-state.RightStickY));

        pad.SetSliderValue(DualShock4Slider.LeftTrigger, ToByteTrigger(state.LeftTrigger));
        pad.SetSliderValue(DualShock4Slider.RightTrigger, ToByteTrigger(state.RightTrigger));
        pad.SubmitReport();
    }

    private static DualShock4DPadDirection DPadDirection(ControllerButtons b)
    {
        // Opposite directions cancel each other: Up with Down gives neither.
        bool up = Has(b, ControllerButtons.DPadUp) && !Has(b, ControllerButtons.DPadDown);
        bool down = Has(b, ControllerButtons.DPadDown) && !Has(b, ControllerButtons.DPadUp);
        bool left = Has(b, ControllerButtons.DPadLeft) && !Has(b, ControllerButtons.DPadRight);
        bool right = Has(b, ControllerButtons.DPadRight) && !Has(b, ControllerButtons.DPadLeft);

        // Diagonals are matched before single directions. Example: Up, Left and Right leave only
        // up true, since left and right cancel, so the result is North.
        return (up, down, left, right) switch
        {
            (true, _, true, _) => DualShock4DPadDirection.Northwest,
            (true, _, _, true) => DualShock4DPadDirection.Northeast,
            (_, true, true, _) => DualShock4DPadDirection.Southwest,
            (_, true, _, true) => DualShock4DPadDirection.Southeast,
            (true, _, _, _) => DualShock4DPadDirection.North,
            (_, true, _, _) => DualShock4DPadDirection.South,
            (_, _, true, _) => DualShock4DPadDirection.West,
            (_, _, _, true) => DualShock4DPadDirection.East,
            _ => DualShock4DPadDirection.None,
        };
    }

    private static bool Has(ControllerButtons buttons, ControllerButtons button)
        => (buttons & button) != 0;

    /// <summary>
    /// 1 gives 32767 and -1 gives -32767, never -32768. 0.5 gives 16383.5, which rounds to the even
    /// 16384.
    /// </summary>
    private static short ToShortAxis(float value)
        => (short)Math.Round(Math.Clamp(value, -1, 1) * short.MaxValue);

    /// <summary>
    /// -1 gives 0, 1 gives 255, and 0 gives 127.5, which rounds to the even 128.
    /// </summary>
    private static byte ToByteAxis(float value)
        => (byte)Math.Round((Math.Clamp(value, -1, 1) + 1) * 127.5f);

    /// <summary>
    /// Negative values clamp to 0. 0.5 gives 127.5, which rounds to 128.
    /// </summary>
    private static byte ToByteTrigger(float value)
        => (byte)Math.Round(Math.Clamp(value, 0, 1) * 255);
}
