using System.Windows.Input;
using ControllerMapper.Input;
using ControllerMapper.Input.Desktop;
using ControllerMapper.Keyboard;
using ControllerMapper.Mapping;
using ControllerMapper.Mouse;
using ControllerMapper.Services.Logging;
using ControllerMapper.VirtualController;
using static ControllerMapper.Input.ControllerButtons;
using MouseButton = ControllerMapper.Mouse.MouseButton;

namespace ControllerMapper.Tests.Mapping;

/// <summary>
/// The real mapper on its own 1 ms loop, fed made snapshots; every wait is bounded.
/// </summary>
public sealed class ControllerInputMapperTests
{
    private static MappingOutput KeyOut(Key key, ModifierKeys modifiers = ModifierKeys.None,
        OutputBehavior behavior = OutputBehavior.Press, int rate = 0)
        => new(MappingOutputKind.Keyboard, key, Modifiers: modifiers, Behavior: behavior, Rate: rate);

    private static ControllerSnapshot Pad(ControllerButtons buttons = None) => ControllerSnapshot.Empty with { Buttons = buttons };

    [Fact]
    public void AButtonMappedToAKeyPressesAndReleasesIt()
    {
        using var rig = new MapperRig();
        rig.Mapper.SetMapping(A, KeyOut(Key.Space));
        // A mapping takes a single button; a combination throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => rig.Mapper.SetMapping(A | B, KeyOut(Key.Q)));

        rig.Press(A);
        rig.Press(None);

        Assert.Equal(["+Space", "-Space"], rig.Log);
    }

    [Fact]
    public void ModifiersNestAroundTheKeyAndAreSharedBetweenHeldOutputs()
    {
        using var rig = new MapperRig();
        rig.Mapper.SetMapping(A, KeyOut(Key.A, ModifierKeys.Control | ModifierKeys.Shift));
        rig.Mapper.SetMapping(B, KeyOut(Key.V, ModifierKeys.Control));

        rig.Press(A);
        rig.Press(A | B);
        rig.Press(B);
        rig.Press(None);

        // Ctrl is pressed once for both outputs. Releasing A drops A and Shift but keeps Ctrl for
        // V, and Ctrl comes up only after V.
        Assert.Equal(["+LeftCtrl", "+LeftShift", "+A", "+V", "-A", "-LeftShift", "-V", "-LeftCtrl"], rig.Log);
    }

    [Fact]
    public void MouseButtonsAreHeldAndWheelNotchesAreSentOnce()
    {
        using var rig = new MapperRig();
        rig.Mapper.SetMapping(A, new MappingOutput(MappingOutputKind.LeftMouseButton));
        rig.Mapper.SetMapping(B, new MappingOutput(MappingOutputKind.XButton2));
        rig.Mapper.SetMapping(X, new MappingOutput(MappingOutputKind.WheelUp));
        rig.Mapper.SetMapping(Y, new MappingOutput(MappingOutputKind.WheelDown));

        rig.Press(A | B | X);
        rig.Press(None);
        rig.Press(Y);

        // Each wheel output sends one 120 notch on press and nothing on release.
        Assert.Equal(["+mouse:Left", "+mouse:XButton2", "wheel:120", "-mouse:Left", "-mouse:XButton2", "wheel:-120"], rig.Log);
    }

    [Fact]
    public void PadOutputsReachTheVirtualPadItsRumbleTheRealPadAndDisposeUnplugsIt()
    {
        using var rig = new MapperRig();
        rig.Mapper.SetVirtualControllerType(VirtualControllerType.Xbox360);
        rig.Mapper.SetMapping(A, MappingOutput.ForPadButton(B));
        rig.Mapper.SetMapping(X, MappingOutput.ForPadAxis(PadAxis.LeftStickUp));
        Assert.Equal(VirtualControllerType.Xbox360, rig.PadType);

        // Y has no mapping, so it passes through as itself.
        rig.Press(A | X | Y);
        // B comes from A's mapping, Y passes through, and LeftStickUp gives the full 1.
        rig.WaitFor(() => rig.Submitted == new VirtualPadState(B | Y, 0f, 1f, 0f, 0f, 0f, 0f));
        // Rumble raised by the virtual pad is passed on to the real pad.
        rig.RaiseRumble(0.5f, 0.25f);
        Assert.Equal((0.5f, 0.25f), rig.Rumble);

        // Disposing turns the virtual pad off and leaves it neutral.
        rig.Mapper.Dispose();
        Assert.Equal(VirtualControllerType.Off, rig.PadType);
        Assert.Equal(VirtualPadState.Neutral, rig.Submitted);
    }

    [Fact]
    public void TheLeftStickPressesItsKeysPastTheMirroredDeadzone()
    {
        using var rig = new MapperRig();
        rig.Mapper.SetLeftStickKeyboardMapping(StickKeyboardMapping.Default with { Deadzone = 0.5f });

        // 0.4 stays inside the 0.5 dead zone, so nothing is pressed.
        rig.Set(Pad() with { LeftStickY = 0.4f });
        Assert.Empty(rig.Log);
        rig.Set(Pad() with { LeftStickX = 0.6f, LeftStickY = 0.6f });
        // Moving to straight down releases W, presses S and releases D, in that order.
        rig.Set(Pad() with { LeftStickY = -0.6f });
        rig.Set(Pad());

        Assert.Equal(["+W", "+D", "-W", "+S", "-D", "-S"], rig.Log);
    }

    [Fact]
    public void TheRightStickMovesTheMouseOutsideItsDeadzoneOnly()
    {
        using var rig = new MapperRig();
        rig.Mapper.SetRightStickMouseMapping(StickMouseMapping.Default with
        {
            Deadzone = 0.2f, Smoothing = 0f, SensitivityX = 2000f, SensitivityY = 2000f
        });

        // Each axis at 0.12, about 0.17 in length, stays inside the 0.2 dead zone.
        rig.Set(Pad() with { RightStickX = 0.12f, RightStickY = 0.12f });
        rig.WaitTicks(20);
        Assert.Equal((0, 0), rig.Moved);

        // Stick up is screen up, which is negative y.
        rig.Set(Pad() with { RightStickX = 0.7f, RightStickY = 0.7f });
        rig.WaitFor(() => rig.Moved.X > 20 && rig.Moved.Y < -20);
        rig.Set(Pad());
        // With smoothing at 0 the cursor stops as soon as the stick centres.
        var stopped = rig.Moved;
        rig.WaitTicks(20);
        Assert.Equal(stopped, rig.Moved);
    }

    [Fact]
    public void ATriggerPastItsThresholdActsAsAButton()
    {
        using var rig = new MapperRig();
        rig.Mapper.SetTriggerMappings(new TriggerMapping(KeyOut(Key.E), 0.5f), TriggerMapping.Default);

        // 0.4 is under the 0.5 threshold; 0.6 presses E and 0.3 releases it.
        rig.Set(Pad() with { LeftTrigger = 0.4f });
        rig.Set(Pad() with { LeftTrigger = 0.6f });
        rig.Set(Pad() with { LeftTrigger = 0.3f });

        Assert.Equal(["+E", "-E"], rig.Log);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TurboRepeatsAndToggleLatchesOnlyWithPro(bool pro)
    {
        using var rig = new MapperRig(pro);
        rig.Mapper.SetMapping(A, KeyOut(Key.Q, behavior: OutputBehavior.Turbo, rate: 30));
        rig.Mapper.SetMapping(B, KeyOut(Key.T, behavior: OutputBehavior.Toggle));

        rig.Press(A);
        if (pro)
        {
            // Turbo repeats Q; three presses show it repeated.
            rig.WaitFor(() => rig.Count("+Q") >= 3);
        }
        else
        {
            // Long enough for a working turbo to have repeated; without Pro it must press only
            // once.
            rig.WaitTicks(60);
        }

        rig.Press(None);
        rig.Press(B);
        rig.Press(None);
        // With Pro the first press latches T down and its release keeps it; without Pro toggle
        // acts as a plain press.
        Assert.Equal(pro ? new[] { "+T" } : new[] { "+T", "-T" }, rig.Log.Where(entry => entry.EndsWith('T')));
        rig.Press(B);
        rig.Press(None);

        Assert.Equal(pro ? new[] { "+T", "-T" } : new[] { "+T", "-T", "+T", "-T" }, rig.Log.Where(entry => entry.EndsWith('T')));
        // Every turbo press has a matching release.
        Assert.Equal(rig.Count("+Q"), rig.Count("-Q"));
        Assert.True(pro ? rig.Count("+Q") >= 3 : rig.Count("+Q") == 1);
    }

    [Fact]
    public void ComboKeySequenceAndTapHoldDoubleTapGestureDriveTheirOutputs()
    {
        using var rig = new MapperRig();
        // The bumper belongs to the combo, so its own mapping never fires.
        rig.Mapper.SetMapping(LeftBumper, KeyOut(Key.L));
        rig.Mapper.SetAdvancedMappings(
            [new ComboMapping(Guid.NewGuid(), LeftBumper, RightBumper, KeyOut(Key.C))],
            [new KeySequenceMapping(Guid.NewGuid(), Y, Key.K, 40)],
            [new ButtonGestureMapping(Guid.NewGuid(), X, KeyOut(Key.F1), KeyOut(Key.F2), KeyOut(Key.F3), 300, 150)]);

        rig.Press(LeftBumper);
        rig.Press(LeftBumper | RightBumper);
        rig.Press(None);
        // The sequence's key comes up after its time while the button is still down.
        rig.Press(Y);
        // The sequence releases K after 40 ms on its own while Y is still down.
        rig.WaitFor("-K");
        rig.Press(None);
        // A tap is known once the double-tap window has passed.
        rig.Press(X);
        rig.Press(None);
        // A single tap fires only once the 150 ms double-tap window has closed.
        rig.WaitFor("-F1");
        rig.Press(X);
        rig.Press(None);
        rig.Press(X);
        rig.Press(None);
        // Two taps inside the window give the double-tap output.
        rig.WaitFor("-F3");
        rig.Press(X);
        // Held past 300 ms the hold output goes down and stays until release.
        rig.WaitFor("+F2");
        rig.Press(None);

        Assert.Equal(["+C", "-C", "+K", "-K", "+F1", "-F1", "+F3", "-F3", "+F2", "-F2"], rig.Log);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AMacroRunsItsStepsOnlyWithPro(bool pro)
    {
        using var rig = new MapperRig(pro);
        var id = Guid.NewGuid();
        rig.Mapper.SetMacros([new Macro(id, "Reload", [
            new MacroStep(MacroStepKind.KeyTap, Key.M),
            new MacroStep(MacroStepKind.Wait, Milliseconds: 10),
            new MacroStep(MacroStepKind.MouseClick, Mouse: MouseButton.Right)])]);
        rig.Mapper.SetMapping(A, new MappingOutput(MappingOutputKind.Macro, MacroId: id));

        rig.Press(A);
        rig.Press(None);
        if (pro)
        {
            rig.WaitFor("-mouse:Right");
        }
        else
        {
            rig.WaitTicks(50);
        }

        // Without Pro the macro sends nothing at all.
        Assert.Equal(pro ? new[] { "+M", "-M", "+mouse:Right", "-mouse:Right" } : [], rig.Log);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AShiftLayerOverridesTheButtonWhileHeldOnlyWithPro(bool pro)
    {
        using var rig = new MapperRig(pro);
        rig.Mapper.SetMapping(A, KeyOut(Key.D1));
        rig.Mapper.SetShiftLayers([new ShiftLayer(Guid.NewGuid(), "Shift", LeftBumper, ShiftLayerMode.Hold,
            [new ControllerMapping(A, KeyOut(Key.D2))])]);

        rig.Press(LeftBumper | A);
        rig.Press(None);
        rig.Press(A);
        rig.Press(None);

        // With Pro the held bumper turns A into D2; the bumper itself has no mapping, so nothing
        // else is logged.
        Assert.Equal(pro ? new[] { "+D2", "-D2", "+D1", "-D1" } : new[] { "+D1", "-D1", "+D1", "-D1" }, rig.Log);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ARadialMenuPickedWithTheStickFiresItsSliceOnReleaseOnlyWithPro(bool pro)
    {
        using var rig = new MapperRig(pro);
        var menu = new RadialMenu(Guid.NewGuid(), "Weapons", RadialSelector.RightStick,
            [new("Up", KeyOut(Key.D1)), new("Right", KeyOut(Key.D2)), new("Down", KeyOut(Key.D3)), new("Left", KeyOut(Key.D4))]);
        rig.Mapper.SetRadialMenus([menu]);
        rig.Mapper.SetMapping(B, new MappingOutput(MappingOutputKind.RadialMenu, MenuId: menu.Id));

        rig.Press(B);
        rig.Set(Pad(B) with { RightStickX = 1f });
        // Slices are counted clockwise from the top, so 1 is "Right"; without Pro no menu opens.
        Assert.Equal(pro ? 1 : (int?)null, rig.Mapper.GetRadialMenuState()?.SelectedIndex);
        rig.Press(None);
        if (pro)
        {
            rig.WaitFor("-D2");
            // The stick chose the slice and did not move the cursor.
            Assert.Equal((0, 0), rig.Moved);
        }

        Assert.Equal(pro ? new[] { "+D2", "-D2" } : [], rig.Log);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TheGyroMovesTheMouseOnlyWithPro(bool pro)
    {
        using var rig = new MapperRig(pro);
        rig.Mapper.SetGyroMapping(GyroMapping.Default with { Mode = GyroMode.Mouse, SensitivityX = 10f });

        // Turning right at about 57 °/s.
        rig.Set(Pad() with { HasGyro = true, GyroYaw = -1f });
        if (pro)
        {
            rig.WaitFor(() => rig.Moved.X > 20);
        }
        else
        {
            rig.WaitTicks(50);
            Assert.Equal((0, 0), rig.Moved);
        }

        // Only yaw is fed, so the cursor never moves vertically.
        Assert.Equal(0, rig.Moved.Y);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DesktopRebindsAreHookedAndSwallowOnlyWithPro(bool pro)
    {
        using var rig = new MapperRig(pro);
        rig.Mapper.SetKeyboardMouseMappings([
            new KeyboardMouseMapping(Guid.NewGuid(), DesktopInput.ForKey(Key.Q), KeyOut(Key.E), KeepOriginal: false),
            new KeyboardMouseMapping(Guid.NewGuid(), DesktopInput.ForMouse(MouseButton.XButton1), KeyOut(Key.R), KeepOriginal: true)]);

        // The keyboard and mouse hooks are installed only with Pro and only for the kinds that are
        // rebound.
        Assert.Equal(pro ? (true, true) : (false, false), rig.Hooks);
        if (!pro)
        {
            return;
        }

        // The hook thread's call: true swallows the original input.
        var hook = rig.Handler!;
        // Q is rebound without KeepOriginal, so it is swallowed; XButton1 keeps its original and Z
        // has no rebind.
        Assert.True(hook(DesktopInput.ForKey(Key.Q), true));
        Assert.False(hook(DesktopInput.ForMouse(MouseButton.XButton1), true));
        Assert.False(hook(DesktopInput.ForKey(Key.Z), true));
        rig.WaitFor("+R");
        hook(DesktopInput.ForKey(Key.Q), false);
        hook(DesktopInput.ForMouse(MouseButton.XButton1), false);
        rig.WaitFor("-R");

        Assert.Equal(["+E", "+R", "-E", "-R"], rig.Log);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RawMouseMotionDrivesTheVirtualStickOnlyWithPro(bool pro)
    {
        using var rig = new MapperRig(pro);
        rig.Mapper.SetMouseStickMapping(MouseStickMapping.Default with { Target = MouseStickTarget.LeftStick, SmoothingMilliseconds = 0f });
        Assert.Equal(pro, rig.RawEnabled);

        // Every take returns 20 px to the right while raw input is enabled.
        rig.RawPerTake = (20, 0);
        if (pro)
        {
            rig.WaitFor(() => rig.Mapper.GetMouseStickPosition().X > 0.9f);
        }
        else
        {
            rig.WaitTicks(30);
            Assert.Equal((0f, 0f), rig.Mapper.GetMouseStickPosition());
            // The locked mouse stick leaves the physical stick on the virtual pad.
            rig.Mapper.SetVirtualControllerType(VirtualControllerType.Xbox360);
            // The keyboard stick is turned off so it does not claim the left stick.
            rig.Mapper.SetLeftStickKeyboardMapping(StickKeyboardMapping.Default with { IsEnabled = false });
            rig.Set(ControllerSnapshot.Empty with { LeftStickX = 0.5f });
            Assert.Equal(0.5f, rig.Submitted?.LeftStickX);
        }
    }

    [Fact]
    public void DisablingReleasesWhatIsHeldAndStopsMapping()
    {
        using var rig = new MapperRig();
        var changes = 0;
        rig.Mapper.EnabledChanged += (_, _) => changes++;
        rig.Mapper.SetMapping(A, KeyOut(Key.Space));
        rig.Mapper.SetMapping(B, new MappingOutput(MappingOutputKind.LeftMouseButton));

        rig.Press(A | B);
        // Disabling releases what is held and raises EnabledChanged once.
        rig.Mapper.SetEnabled(false);
        // A disabled mapper does not read the pad at all.
        Thread.Sleep(30);

        Assert.Equal(["+Space", "+mouse:Left", "-Space", "-mouse:Left"], rig.Log);
        Assert.False(rig.Mapper.IsEnabled);
        Assert.Equal(1, changes);
    }

    [Fact]
    public void ALostPadReleasesEverythingOnceAndPressesAgainWhenItReturns()
    {
        using var rig = new MapperRig();
        rig.Mapper.SetMapping(A, KeyOut(Key.Space));
        // A mouse radial open on B pins the cursor until it closes.
        var menu = new RadialMenu(Guid.NewGuid(), "Weapons", RadialSelector.Mouse, [new("Up", KeyOut(Key.D1)), new("Down", KeyOut(Key.D2))]);
        rig.Mapper.SetRadialMenus([menu]);
        rig.Mapper.SetMapping(B, new MappingOutput(MappingOutputKind.RadialMenu, MenuId: menu.Id));
        rig.Press(A | B);
        // The open mouse radial locks the cursor.
        Assert.True(rig.LockCursor);
        var releases = rig.Releases;

        // While the pad is gone the release happens once, not on every poll, and the cursor is
        // unlocked.
        rig.Connected = false;
        rig.WaitTicks(30);
        Assert.Equal(releases + 1, rig.Releases);
        Assert.False(rig.LockCursor);
        rig.Connected = true;
        // A is still down in the fed state, so Space is pressed again on return.
        rig.WaitFor(() => rig.Log.Length == 3);

        Assert.Equal(["+Space", "-Space", "+Space"], rig.Log);
    }
}

/// <summary>
/// The mapper as the start joins it, with one object playing every part it is handed: the pad
/// (fed made snapshots), the keyboard, mouse and virtual pad (recording), the desktop hook and the
/// raw mouse. Mouse entries are marked so they never read as keys.
/// </summary>
internal sealed class MapperRig : IControllerProvider, IControllerRumbleProvider, IKeyboardOutput, IMouseOutput,
    IAppLogger, IVirtualController, IDesktopInputHook, IRawMouseInput
{
    /// <summary>
    /// Reads for any other id return an empty snapshot.
    /// </summary>
    private static readonly Guid PadId = Guid.NewGuid();
    /// <summary>
    /// Bounds every wait so a hang fails the test.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// The mapper loop writes the log and state while the test thread reads them.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<string> _log = new();
    private readonly List<string> _errors = new();
    private readonly HashSet<string> _heldKeys = new();
    private readonly HashSet<string> _heldButtons = new();
    private ControllerSnapshot _state = ControllerSnapshot.Empty;
    private int _reads;
    private (int X, int Y) _moved;

    public MapperRig(bool pro = true)
    {
        // The rig is passed for all seven dependencies.
        Mapper = new ControllerInputMapper(this, this, this, this, this, this, this);
        Mapper.SetProUnlocked(pro);
        Mapper.SetController(PadId);
        Mapper.SetEnabled(true);
    }

    public ControllerInputMapper Mapper { get; }
    /// <summary>
    /// Read by the mapper loop and written by the test thread.
    /// </summary>
    public volatile bool Connected = true;
    public int Releases;
    public VirtualControllerType PadType;
    public VirtualPadState? Submitted;
    public (float, float)? Rumble;
    public (bool, bool) Hooks;
    public bool RawEnabled;
    public (int X, int Y) RawPerTake;

    public string[] Log { get { lock (_gate) return _log.ToArray(); } }
    public (int X, int Y) Moved { get { lock (_gate) return _moved; } }
    public int Count(string entry) => Log.Count(logged => logged == entry);

    /// <summary>Sets the pad's state and returns once a whole poll has handled it.</summary>
    public void Set(ControllerSnapshot state)
    {
        lock (_gate) _state = state;
        // The read under way at the change may have taken the old state, so waiting several reads
        // ensures a full poll ran on the new one.
        WaitTicks(3);
    }

    public void Press(ControllerButtons buttons) => Set(ControllerSnapshot.Empty with { Buttons = buttons });

    public void WaitTicks(int count)
    {
        // Counted from now, so reads before the call do not count.
        var target = Volatile.Read(ref _reads) + count;
        WaitFor(() => Volatile.Read(ref _reads) >= target);
    }

    public void WaitFor(string entry) => WaitFor(() => Log.Contains(entry));

    public void WaitFor(Func<bool> condition)
    {
        // On a timeout the log is shown to explain where the run stopped.
        Assert.True(SpinWait.SpinUntil(condition, Timeout), "Timed out; log: " + string.Join(' ', Log));
    }

    public void RaiseRumble(float low, float high) => RumbleReceived?.Invoke(this, new VirtualRumbleEventArgs(low, high));

    public void Dispose()
    {
        Mapper.Dispose();
        // An error the mapper logged fails the test even if its asserts passed.
        lock (_gate) Assert.Empty(_errors);
    }

    private void Record(string entry)
    {
        lock (_gate) _log.Add(entry);
    }

    private void Release(HashSet<string> held)
    {
        lock (_gate)
        {
            // Logs a release for each entry still held, then forgets them.
            foreach (var name in held) _log.Add("-" + name);
            held.Clear();
        }
    }

    public event EventHandler<ControllerDevicesChangedEventArgs>? DevicesChanged { add { } remove { } }
    public IReadOnlyList<ControllerDevice> GetConnectedControllers() => [];

    public bool TryGetState(Guid controllerId, out ControllerSnapshot snapshot)
    {
        // Reads are counted even while disconnected, so WaitTicks keeps advancing.
        lock (_gate) snapshot = Connected && controllerId == PadId ? _state : ControllerSnapshot.Empty;
        Interlocked.Increment(ref _reads);
        return Connected;
    }

    public bool TrySetRumble(Guid controllerId, float lowFrequency, float highFrequency)
    {
        Rumble = controllerId == PadId ? (lowFrequency, highFrequency) : null;
        return true;
    }

    public void KeyDown(Key key)
    {
        // Held keys are a set, so a repeated down or an up for a key not held logs nothing; the
        // log shows transitions only.
        lock (_gate) if (_heldKeys.Add(key.ToString())) _log.Add("+" + key);
    }

    public void KeyUp(Key key)
    {
        lock (_gate) if (_heldKeys.Remove(key.ToString())) _log.Add("-" + key);
    }

    void IKeyboardOutput.ReleaseAll()
    {
        // Counts keyboard release-alls only; the loss-of-pad test relies on this.
        Interlocked.Increment(ref Releases);
        Release(_heldKeys);
    }

    public void ButtonDown(MouseButton button)
    {
        // The "mouse:" prefix keeps button names from matching key names such as Left.
        lock (_gate) if (_heldButtons.Add("mouse:" + button)) _log.Add("+mouse:" + button);
    }

    public void ButtonUp(MouseButton button)
    {
        lock (_gate) if (_heldButtons.Remove("mouse:" + button)) _log.Add("-mouse:" + button);
    }

    public void Wheel(int delta) => Record("wheel:" + delta);

    public void MoveRelative(int dx, int dy)
    {
        lock (_gate) _moved = (_moved.X + dx, _moved.Y + dy);
    }

    void IMouseOutput.ReleaseAll() => Release(_heldButtons);

    public void Information(string message)
    {
    }

    public void Error(string message, Exception exception)
    {
        lock (_gate) _errors.Add(message + " " + exception);
    }

    public event EventHandler? StatusChanged { add { } remove { } }
    public event EventHandler<VirtualRumbleEventArgs>? RumbleReceived;
    public VirtualControllerStatus Status => VirtualControllerStatus.Initial;
    public void Configure(VirtualControllerType type) => PadType = type;
    public void Submit(in VirtualPadState state) => Submitted = state;

    public Func<DesktopInput, bool, bool>? Handler { get; set; }
    public bool LockCursor { get; set; }
    public void Configure(bool keyboard, bool mouse) => Hooks = (keyboard, mouse);

    /// <summary>
    /// While enabled every take returns the same delta, a steady motion.
    /// </summary>
    public (int X, int Y) TakeDelta() => RawEnabled ? RawPerTake : (0, 0);
    public void Configure(bool enabled) => RawEnabled = enabled;
}
