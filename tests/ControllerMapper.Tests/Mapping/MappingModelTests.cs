using System.Windows.Input;
using ControllerMapper.Input;
using ControllerMapper.Input.Desktop;
using ControllerMapper.Mapping;
using MouseButton = ControllerMapper.Mouse.MouseButton;

namespace ControllerMapper.Tests.Mapping;

public sealed class MappingModelTests
{
    [Fact]
    public void PadAxesGiveUnitStickVectors()
    {
        (float X, float Y) Left(PadAxis held) => PadAxes.Stick(held, PadAxis.LeftStickUp, PadAxis.LeftStickDown,
            PadAxis.LeftStickLeft, PadAxis.LeftStickRight);

        Assert.Equal((0f, 1f), Left(PadAxis.LeftStickUp));
        // RightStickUp is ignored because it is not among the four axes passed in.
        Assert.Equal((-1f, 0f), Left(PadAxis.LeftStickLeft | PadAxis.RightStickUp));
        // Opposite directions cancel to zero.
        Assert.Equal((0f, 0f), Left(PadAxis.LeftStickUp | PadAxis.LeftStickDown));
        // A diagonal is scaled to unit length: 1/√2 ≈ 0.7071 on each axis.
        var (x, y) = Left(PadAxis.LeftStickUp | PadAxis.LeftStickRight);
        Assert.Equal(0.7071f, x, 3);
        Assert.Equal(0.7071f, y, 3);
        Assert.True(PadAxes.IsSingle(PadAxis.RightTrigger));
        Assert.False(PadAxes.IsSingle(PadAxis.None));
        Assert.Equal(PadAxes.LeftStick, PadAxis.LeftStickUp | PadAxis.LeftStickDown | PadAxis.LeftStickLeft | PadAxis.LeftStickRight);
    }

    [Fact]
    public void RadialSlicesStartAtTheTopAndRunClockwise()
    {
        // Arguments are x, y, slice count and dead zone; up is slice 0 and the count runs
        // clockwise.
        Assert.Equal(0, RadialMenu.SliceAt(0, 1, 4, 0.5));
        Assert.Equal(1, RadialMenu.SliceAt(1, 0, 4, 0.5));
        Assert.Equal(2, RadialMenu.SliceAt(0, -1, 4, 0.5));
        Assert.Equal(3, RadialMenu.SliceAt(-1, 0, 4, 0.5));
        // About 10° left of the top, still inside slice 0.
        Assert.Equal(0, RadialMenu.SliceAt(-0.17, 0.98, 4, 0.5));
        // About 0.28 long, inside the 0.5 dead zone, so -1.
        Assert.Equal(-1, RadialMenu.SliceAt(0.2, 0.2, 4, 0.5));
        // No slices gives -1.
        Assert.Equal(-1, RadialMenu.SliceAt(0, 1, 0, 0.5));
    }

    [Fact]
    public void AShiftLayerFallsThroughForButtonsItDoesNotMap()
    {
        var jump = new MappingOutput(MappingOutputKind.Keyboard, Key.Space);
        var layer = new ShiftLayer(Guid.NewGuid(), "L", ControllerButtons.LeftBumper, ShiftLayerMode.Hold,
            [new ControllerMapping(ControllerButtons.A, jump), new ControllerMapping(ControllerButtons.A, MappingOutput.Disabled)]);

        // With two entries for A, the keyboard output still wins over Disabled.
        Assert.Equal(jump, layer.OutputFor(ControllerButtons.A));
        // Null, not Disabled, means the layer leaves B to the base mapping.
        Assert.Null(layer.OutputFor(ControllerButtons.B));
        // SameAs compares mapping contents; record equality would compare the arrays by reference.
        Assert.True(layer.SameAs(layer with { Mappings = layer.Mappings.ToArray() }));
        Assert.False(layer.SameAs(layer with { Mode = ShiftLayerMode.Toggle }));
    }

    [Fact]
    public void MacroStepsAreValidOnlyWithinTheirLimits()
    {
        Assert.True(new MacroStep(MacroStepKind.Wait, Milliseconds: MacroStep.MaxWaitMilliseconds).IsValid);
        Assert.False(new MacroStep(MacroStepKind.Wait, Milliseconds: MacroStep.MaxWaitMilliseconds + 1).IsValid);
        // A wait of 0 ms is invalid.
        Assert.False(new MacroStep(MacroStepKind.Wait).IsValid);
        Assert.False(new MacroStep(MacroStepKind.KeyTap).IsValid);
        Assert.True(new MacroStep(MacroStepKind.KeyTap, Key.E).IsValid);
        Assert.False(new MacroStep(MacroStepKind.MouseClick, Mouse: (MouseButton)42).IsValid);
        Assert.True(new MacroStep(MacroStepKind.WheelDown).IsValid);

        var macro = new Macro(Guid.NewGuid(), "M",
            [new MacroStep(MacroStepKind.KeyTap, Key.E), new MacroStep(MacroStepKind.Wait, Milliseconds: 100),
             new MacroStep(MacroStepKind.MouseClick), new MacroStep(MacroStepKind.KeyDown, Key.E)]);
        // 160 ms is the 100 ms wait plus what the other three steps add.
        Assert.Equal(160, macro.DurationMilliseconds);
        Assert.True(macro.SameAs(macro with { Steps = macro.Steps.ToArray() }));
    }

    [Fact]
    public void AGestureWithEveryActionDisabledHasNoAction()
    {
        var gesture = new ButtonGestureMapping(Guid.NewGuid(), ControllerButtons.X,
            MappingOutput.Disabled, MappingOutput.Disabled, MappingOutput.Disabled);

        Assert.False(gesture.HasAnyAction);
        Assert.True((gesture with { HoldOutput = new MappingOutput(MappingOutputKind.WheelUp) }).HasAnyAction);
    }

    [Fact]
    public void DesktopInputsCompareByWhatTheirKindUses()
    {
        Assert.False(default(DesktopInput).IsValid);
        Assert.Equal(DesktopInput.ForKey(Key.Q),
            new DesktopInput(DesktopInputKind.Key, Key.Q, MouseButton.Middle).Canonical);
        Assert.Equal(DesktopInput.ForMouse(MouseButton.Right),
            new DesktopInput(DesktopInputKind.MouseButton, Key.Q, MouseButton.Right).Canonical);
        var wheel = new DesktopInput(DesktopInputKind.MouseWheelUp, Key.Q, MouseButton.Right);
        Assert.Equal(new DesktopInput(DesktopInputKind.MouseWheelUp, Key.None, MouseButton.Left), wheel.Canonical);
        Assert.True(wheel.IsValid && wheel.IsWheel && wheel.IsMouse);
        Assert.False(DesktopInput.ForKey(Key.Q).IsMouse);

        Assert.True(ComboMapping.IsValidDesktopPart(DesktopInput.ForKey(Key.Q)));
        Assert.True(ComboMapping.IsValidDesktopPart(DesktopInput.ForMouse(MouseButton.XButton1)));
        // The left mouse button, a wheel and the default input cannot be desktop combo parts.
        Assert.False(ComboMapping.IsValidDesktopPart(DesktopInput.ForMouse(MouseButton.Left)));
        Assert.False(ComboMapping.IsValidDesktopPart(wheel));
        Assert.False(ComboMapping.IsValidDesktopPart(default));

        var combo = new ComboMapping(Guid.NewGuid(), ControllerButtons.A, ControllerButtons.None,
            MappingOutput.Disabled, SecondDesktop: DesktopInput.ForKey(Key.Q));
        // Only the desktop parts that are set are listed.
        Assert.Equal([DesktopInput.ForKey(Key.Q)], combo.DesktopInputs);
    }

    [Fact]
    public void NormalizationClampsIntoTheRangesTheEngineNeeds()
    {
        // Inherit becomes Disabled, and a 0 threshold is raised to 0.05.
        Assert.Equal(new TriggerMapping(MappingOutput.Disabled, 0.05f),
            new TriggerMapping(new MappingOutput(MappingOutputKind.Inherit), 0f).Normalized());
        // NaN falls back to the default threshold.
        Assert.Equal(TriggerMapping.Default.Threshold, new TriggerMapping(MappingOutput.Disabled, float.NaN).Normalized().Threshold);
        // Defaults already lie in range, so normalizing leaves them unchanged.
        Assert.Equal(TriggerMapping.Default, TriggerMapping.Default.Normalized());

        var stick = (StickMouseMapping.Default with { Deadzone = 1f, Smoothing = 1f, ResponseCurve = 0f }).Normalized();
        Assert.True(stick.Deadzone < 1f && stick.Smoothing < 1f && stick.ResponseCurve > 0f);
        Assert.Equal(StickMouseMapping.Default, StickMouseMapping.Default.Normalized());

        // A key value outside the enum becomes Key.None.
        var keys = (StickKeyboardMapping.Default with { Deadzone = 1f, UpKey = (Key)9999 }).Normalized();
        Assert.True(keys.Deadzone < 1f);
        Assert.Equal(Key.None, keys.UpKey);
        Assert.Equal(StickKeyboardMapping.RightStickDefault, StickKeyboardMapping.RightStickDefault.Normalized());

        var mouseStick = (MouseStickMapping.Default with { Target = (MouseStickTarget)7, FullSpeed = 50f }).Normalized();
        // An unknown target turns it off, and 50 is raised to 100.
        Assert.Equal((MouseStickTarget.Off, 100f), (mouseStick.Target, mouseStick.FullSpeed));
    }

    [Fact]
    public void GyroAndCrosshairSettingsNormalizeSoEqualSettingsCompareEqual()
    {
        var gyro = GyroMapping.Default;
        Assert.False(gyro.IsEnabled);
        gyro.Mode = GyroMode.Mouse;
        gyro.SensitivityX = 500f;
        gyro.Button = ControllerButtons.A | ControllerButtons.B;
        // A sensitivity of 500 is lowered to 10, and a two-button combination falls back to the
        // default button.
        gyro = gyro.Normalized();
        Assert.True(gyro.IsEnabled);
        Assert.Equal(10f, gyro.SensitivityX);
        Assert.Equal(GyroMapping.Default.Button, gyro.Button);

        var crosshair = CrosshairSettings.Default;
        crosshair.Color = "#ff0000";
        crosshair.Size = 19.6f;
        crosshair.Opacity = 0f;
        var normalized = crosshair.Normalized();
        // The colour is uppercased, 19.6 becomes 20 and opacity 0 is raised to 0.1.
        Assert.Equal(CrosshairSettings.Default with { Color = "#FF0000", Size = 20f, Opacity = 0.1f }, normalized);
        // Normalizing twice changes nothing.
        Assert.Equal(normalized, normalized.Normalized());
        // A colour name is not accepted and falls back to the default colour.
        Assert.Equal(CrosshairSettings.Default.Color, (crosshair with { Color = "red" }).Normalized().Color);
        Assert.False(CrosshairSettings.IsColor(null));
    }
}
