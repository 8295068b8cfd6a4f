using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Input;

using ControllerMapper.Input;
using ControllerMapper.Input.Desktop;
using ControllerMapper.Keyboard;
using ControllerMapper.Mapping;
using ControllerMapper.Mouse;
using ControllerMapper.Profiles;
using ControllerMapper.Services.Logging;
using ControllerMapper.VirtualController;

namespace ControllerMapper.Tests.Profiles;

/// <summary>
/// Each test gets a new instance under xUnit, so each works in its own temporary profiles folder.
/// </summary>
public sealed class ProfileManagerTests : IDisposable
{
    private static readonly MappingOutput Space = new(MappingOutputKind.Keyboard, Key.Space);

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "cm-profiles-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// One Pad stands in for the controller, the keyboard, the mouse, the log and the desktop hook.
    /// </summary>
    private readonly Pad _pad = new();
    private readonly List<ControllerInputMapper> _mappers = [];

    public void Dispose()
    {
        // Every mapper made by NewMapper is disposed here, so the tests need not dispose them.
        _mappers.ForEach(mapper => mapper.Dispose());
        // Directory.Delete throws if the folder is missing. Every test here builds a
        // ProfileManager that writes into it.
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void FirstRunHasOneDefaultProfileAndTheActiveOneIsRememberedWithItsMappings()
    {
        var mapper = NewMapper();
        var manager = new ProfileManager(mapper, _pad, _folder);
        // A folder with no profiles starts with a single active profile named Default.
        Assert.Equal(new[] { new ProfileInfo("Default", true) }, manager.GetProfiles());

        // The name is trimmed ("  Racing " becomes "Racing"), and the new profile becomes active.
        manager.CreateProfile("  Racing ");
        mapper.SetMapping(ControllerButtons.A, Space);
        manager.Dispose();

        var next = NewMapper();
        // The new manager and new mapper have only the folder to go on. They restore Racing as
        // active, with the mapping made after it was created.
        var reopened = new ProfileManager(next, _pad, _folder);
        Assert.Equal(new[] { new ProfileInfo("Default", false), new ProfileInfo("Racing", true) }, reopened.GetProfiles());
        Assert.Equal(Space, Output(next, ControllerButtons.A));
    }

    [Fact]
    public void AMappingBelongsToTheProfileItWasMadeIn()
    {
        var mapper = NewMapper();
        var manager = new ProfileManager(mapper, _pad, _folder);
        mapper.SetMapping(ControllerButtons.A, Space);
        mapper.SetVirtualControllerType(VirtualControllerType.Xbox360);

        // A created profile starts blank: every mapping is Disabled and the virtual controller is
        // Off.
        manager.CreateProfile("Other");
        Assert.Equal(MappingOutput.Disabled, Output(mapper, ControllerButtons.A));
        Assert.Equal(VirtualControllerType.Off, mapper.GetVirtualControllerType());

        // Names match without regard to case; ActiveProfileName keeps the stored spelling.
        manager.ActivateProfile("default");
        Assert.Equal(Space, Output(mapper, ControllerButtons.A));
        Assert.Equal(VirtualControllerType.Xbox360, mapper.GetVirtualControllerType());
        Assert.Equal("Default", manager.ActiveProfileName);
    }

    [Fact]
    public void DuplicateRenameAndDeleteKeepOneActiveProfile()
    {
        var mapper = NewMapper();
        var manager = new ProfileManager(mapper, _pad, _folder);
        mapper.SetMapping(ControllerButtons.B, Space);
        var raised = new List<string>();
        manager.ProfilesChanged += (_, _) => raised.Add("profiles");
        manager.ActiveProfileChanged += (_, _) => raised.Add("active");

        // Duplicating copies the active configuration and switches to the copy.
        manager.DuplicateProfile("Default", "Copy");
        Assert.Equal("Copy", manager.ActiveProfileName);
        Assert.Equal(Space, Output(mapper, ControllerButtons.B));

        manager.RenameProfile("Copy", "Renamed");
        Assert.Equal(new[] { new ProfileInfo("Default", false), new ProfileInfo("Renamed", true) }, manager.GetProfiles());
        // There is one JSON file per profile, so a rename replaces the file rather than adding
        // one.
        Assert.Equal(2, Directory.GetFiles(_folder, "*.json").Length);

        manager.DeleteProfile("Renamed");
        Assert.Equal(new[] { new ProfileInfo("Default", true) }, manager.GetProfiles());
        Assert.Single(Directory.GetFiles(_folder, "*.json"));
        // The last remaining profile cannot be deleted.
        Assert.Throws<InvalidOperationException>(() => manager.DeleteProfile("Default"));
        // Duplicate, rename and delete each raise ProfilesChanged, then ActiveProfileChanged, once
        // apiece.
        Assert.Equal(new[] { "profiles", "active", "profiles", "active", "profiles", "active" }, raised);
    }

    [Fact]
    public void ExportThenImportGivesTheSameConfigurationUnderANewActiveProfile()
    {
        var mapper = NewMapper();
        var manager = new ProfileManager(mapper, _pad, _folder);
        var macro = new Macro(Guid.NewGuid(), "Reload", [new MacroStep(MacroStepKind.KeyTap, Key.R), new MacroStep(MacroStepKind.Wait, Milliseconds: 50)]);
        mapper.SetMacros([macro]);
        mapper.SetMapping(ControllerButtons.X, new MappingOutput(MappingOutputKind.Macro, Key.None, MacroId: macro.Id));
        mapper.SetMapping(ControllerButtons.Y, new MappingOutput(MappingOutputKind.Keyboard, Key.E, Modifiers: ModifierKeys.Shift, Behavior: OutputBehavior.Turbo, Rate: 12));
        mapper.SetAdvancedMappings(
            [new ComboMapping(Guid.NewGuid(), ControllerButtons.LeftBumper, ControllerButtons.None, Space, SecondDesktop: DesktopInput.ForKey(Key.Q))],
            [new KeySequenceMapping(Guid.NewGuid(), ControllerButtons.DPadUp, Key.F, 300)],
            [new ButtonGestureMapping(Guid.NewGuid(), ControllerButtons.DPadDown, Space, MappingOutput.Disabled, new MappingOutput(MappingOutputKind.WheelUp, Key.None))]);
        mapper.SetShiftLayers([new ShiftLayer(Guid.NewGuid(), "Shift", ControllerButtons.View, ShiftLayerMode.Hold, [new ControllerMapping(ControllerButtons.A, Space)])]);
        mapper.SetRadialMenus([new RadialMenu(Guid.NewGuid(), "Items", RadialSelector.Mouse, [new RadialSlice("One", Space), new RadialSlice("Two", MappingOutput.ForPadButton(ControllerButtons.B))])]);
        mapper.SetKeyboardMouseMappings([new KeyboardMouseMapping(Guid.NewGuid(), DesktopInput.ForMouse(MouseButton.XButton1), Space, true)]);
        mapper.SetTriggerMappings(new TriggerMapping(MappingOutput.ForPadAxis(PadAxis.LeftTrigger), 0.4f), TriggerMapping.Default);
        mapper.SetGyroMapping(GyroMapping.Default with { Mode = GyroMode.Mouse, InvertY = true });
        mapper.SetMouseStickMapping(MouseStickMapping.Default with { Target = MouseStickTarget.RightStick });
        mapper.SetCrosshair(CrosshairSettings.Default with { IsEnabled = true, Style = CrosshairStyle.Circle, Color = "#FF8800" });
        mapper.SetRightStickKeyboardMapping(StickKeyboardMapping.RightStickDefault with { IsEnabled = true });
        mapper.SetVirtualControllerType(VirtualControllerType.DualShock4);
        var before = Snapshot(mapper);

        var file = Path.Combine(_folder, "shared.profile");
        manager.ExportProfile("Default", file);
        // Another install, whose mapper is as new: every part it ends up with comes from the file.
        var other = NewMapper();
        // A separate subfolder gives the second manager a profile list of its own, holding only
        // Default.
        var elsewhere = new ProfileManager(other, _pad, Path.Combine(_folder, "elsewhere"));
        elsewhere.ImportProfile(file);

        // The imported profile keeps its exported name. Since that clashes here, it becomes
        // "Default (2)" and is made active.
        Assert.Equal(new[] { new ProfileInfo("Default", false), new ProfileInfo("Default (2)", true) }, elsewhere.GetProfiles());
        // Ids are part of the snapshot, so import keeps them. The macro mapping on X still refers
        // to the imported macro.
        Assert.Equal(before, Snapshot(other));
    }

    [Fact]
    public void ABadImportFileOrATakenNameIsAnErrorAndChangesNothing()
    {
        var mapper = NewMapper();
        var manager = new ProfileManager(mapper, _pad, _folder);
        manager.CreateProfile("Second");
        mapper.SetMapping(ControllerButtons.A, Space);
        var profiles = manager.GetProfiles();
        // Sorted, since Directory.GetFiles gives no fixed order.
        var files = Directory.GetFiles(_folder).Order().ToArray();

        var notJson = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        // Text that is not JSON, and JSON that lacks parts of a profile, are both rejected. The
        // error names the file.
        foreach (var content in new[] { "not a profile", "{\"Name\":\"Half\",\"Mappings\":[]}" })
        {
            File.WriteAllText(notJson, content);
            var error = Assert.Throws<InvalidDataException>(() => manager.ImportProfile(notJson));
            Assert.Contains(Path.GetFileName(notJson), error.Message);
        }

        File.Delete(notJson);
        // Name clashes ignore case for create, duplicate and rename alike.
        Assert.Throws<InvalidOperationException>(() => manager.CreateProfile("default"));
        Assert.Throws<InvalidOperationException>(() => manager.DuplicateProfile("Second", "DEFAULT"));
        Assert.Throws<InvalidOperationException>(() => manager.RenameProfile("Second", "Default"));
        // A name that is blank after trimming is an argument error, not a clash.
        Assert.Throws<ArgumentException>(() => manager.CreateProfile("   "));

        Assert.Equal(profiles, manager.GetProfiles());
        Assert.Equal(files, Directory.GetFiles(_folder).Order());
        Assert.Equal(Space, Output(mapper, ControllerButtons.A));
    }

    [Fact]
    public void ShortcutsCycleTheProfilesAndToggleTheCrosshair()
    {
        var mapper = NewMapper();
        var manager = new ProfileManager(mapper, _pad, _folder);
        using var shortcuts = new MapperShortcutHandler(mapper, manager, _pad);
        mapper.SetMapping(ControllerButtons.A, new MappingOutput(MappingOutputKind.NextProfile, Key.None));
        mapper.SetMapping(ControllerButtons.B, new MappingOutput(MappingOutputKind.PreviousProfile, Key.None));
        mapper.SetMapping(ControllerButtons.X, new MappingOutput(MappingOutputKind.ToggleCrosshair, Key.None));
        var f5 = DesktopInput.ForKey(Key.F5);
        // With KeepOriginal false, F5 acts only as the shortcut.
        mapper.SetKeyboardMouseMappings([new KeyboardMouseMapping(Guid.NewGuid(), f5, new MappingOutput(MappingOutputKind.NextProfile), KeepOriginal: false)]);
        // Tapping Menu gives Tab; holding it past 150 ms goes to the next profile.
        mapper.SetAdvancedMappings([], [], [new ButtonGestureMapping(Guid.NewGuid(), ControllerButtons.Menu, new MappingOutput(MappingOutputKind.Keyboard, Key.Tab),
            new MappingOutput(MappingOutputKind.NextProfile), MappingOutput.Disabled, HoldThresholdMilliseconds: 150)]);
        // Each copy carries the shortcuts set above. Y is set only after the copy, so it differs
        // per profile. The order is Default, P2, P3, and P3 ends up active.
        manager.DuplicateProfile("Default", "P2");
        mapper.SetMapping(ControllerButtons.Y, Space);
        manager.DuplicateProfile("Default", "P3");
        mapper.SetMapping(ControllerButtons.Y, new MappingOutput(MappingOutputKind.Keyboard, Key.Enter));
        // TryGetState reports success only for this Id, so the mapper must be pointed at it.
        mapper.SetController(_pad.Id);
        mapper.SetEnabled(true);
        var steps = 0;
        // Interlocked keeps the count exact if the handler runs on another thread.
        manager.ActiveProfileChanged += (_, _) => Interlocked.Increment(ref steps);

        // Each press is held for many polls across the switch it causes, and steps once: a key
        // through its repeated key-downs too, and a gesture past twice its hold threshold, or let
        // go before it comes round again, with no tap.
        Press(ControllerButtons.A, () => manager.ActiveProfileName == "Default");
        Press(ControllerButtons.A, () => manager.ActiveProfileName == "P2");
        Press(ControllerButtons.B, () => manager.ActiveProfileName == "Default");
        Press(ControllerButtons.B, () => manager.ActiveProfileName == "P3");
        Press(ControllerButtons.X, () => mapper.GetCrosshair().IsEnabled);
        // F5 reaches the mapper through the handler it set on the desktop hook.
        Hold(isDown => _pad.Handler!(f5, isDown), () => manager.ActiveProfileName == "Default");
        Press(ControllerButtons.Menu, () => manager.ActiveProfileName == "P2");
        Press(ControllerButtons.Menu, () => manager.ActiveProfileName == "P3", heldOnMilliseconds: 50);
        Assert.Equal(7, steps);
        // No key-down reached the keyboard, so the held Menu never tapped Tab.
        Assert.Empty(_pad.KeysDown);
    }

    /// <summary>
    /// The default 300 ms of holding on is twice the gesture's 150 ms threshold.
    /// </summary>
    private void Press(ControllerButtons button, Func<bool> done, int heldOnMilliseconds = 300) =>
        Hold(isDown => _pad.Buttons = isDown ? button : ControllerButtons.None, done, heldOnMilliseconds);

    /// <summary>Sends the down state every 10 ms, as a key's auto-repeat does, until done and held on after.</summary>
    private static void Hold(Action<bool> down, Func<bool> done, int heldOnMilliseconds = 300)
    {
        var clock = Stopwatch.StartNew();
        // The two-second cap ends a press that never takes effect; the assert below then fails.
        while (!done() && clock.ElapsedMilliseconds < 2000)
        {
            down(true);
            Thread.Sleep(10);
        }

        // Holding on after done shows that a single press steps only once.
        for (clock.Restart(); clock.ElapsedMilliseconds < heldOnMilliseconds; Thread.Sleep(10))
        {
            down(true);
        }

        down(false);
        Assert.True(done());
        // The pause lets the release be seen before the next press begins.
        Thread.Sleep(30);
    }

    private ControllerInputMapper NewMapper()
    {
        var mapper = new ControllerInputMapper(_pad, _pad, _pad, _pad, desktopHook: _pad);
        _mappers.Add(mapper);
        return mapper;
    }

    private static MappingOutput Output(IInputMapper mapper, ControllerButtons button) =>
        mapper.GetMappings().Single(mapping => mapping.Input == button).Output;

    /// <summary>Every part of the mapper's configuration as JSON, Ids included.</summary>
    private static string Snapshot(IInputMapper mapper) => JsonSerializer.Serialize(
        new object[]
        {
            mapper.GetMappings(), mapper.GetLeftStickKeyboardMapping(), mapper.GetRightStickMouseMapping(),
            mapper.GetRightStickKeyboardMapping(), mapper.GetLeftTriggerMapping(), mapper.GetRightTriggerMapping(),
            mapper.GetComboMappings(), mapper.GetKeySequenceMappings(), mapper.GetButtonGestureMappings(),
            mapper.GetMacros(), mapper.GetShiftLayers(), mapper.GetRadialMenus(), mapper.GetKeyboardMouseMappings(),
            mapper.GetGyroMapping(), mapper.GetMouseStickMapping(), mapper.GetCrosshair(), mapper.GetVirtualControllerType(),
        },
        new JsonSerializerOptions { IgnoreReadOnlyProperties = true });

    /// <summary>One pad whose pressed buttons the test sets, a desktop hook it calls, a keyboard that records its key-downs, and outputs and a log that do nothing.</summary>
    private sealed class Pad : IControllerProvider, IKeyboardOutput, IMouseOutput, IAppLogger, IDesktopInputHook
    {
        public Guid Id { get; } = Guid.NewGuid();

        /// <summary>
        /// Volatile because the test writes it while the mapper reads it in TryGetState.
        /// </summary>
        public volatile ControllerButtons Buttons;

        public event EventHandler<ControllerDevicesChangedEventArgs>? DevicesChanged { add { } remove { } }

        public IReadOnlyList<ControllerDevice> GetConnectedControllers() => [];

        public bool TryGetState(Guid controllerId, out ControllerSnapshot snapshot)
        {
            // The snapshot is always filled in, but success is reported only for this pad's Id.
            snapshot = ControllerSnapshot.Empty with { Buttons = Buttons };
            return controllerId == Id;
        }

        /// <summary>
        /// A concurrent queue, since KeyDown may be called off the test thread.
        /// </summary>
        public readonly ConcurrentQueue<Key> KeysDown = new();

        public void KeyDown(Key key) => KeysDown.Enqueue(key);

        public void KeyUp(Key key) { }

        public void ButtonDown(MouseButton button) { }

        public void ButtonUp(MouseButton button) { }

        public void Wheel(int delta) { }

        public void MoveRelative(int dx, int dy) { }

        public void ReleaseAll() { }

        public void Information(string message) { }

        public void Error(string message, Exception exception) { }

        public Func<DesktopInput, bool, bool>? Handler { get; set; }

        public bool LockCursor { get; set; }

        public void Configure(bool keyboard, bool mouse) { }
    }
}
