using System.Windows.Input;
using ControllerMapper.Input;
using ControllerMapper.Mapping;

namespace ControllerMapper.Tests.Mapping;

/// <summary>
/// IsValid depends on the kind. Keyboard needs a key and only defined modifier flags. Pad kinds
/// need exactly one button or axis. Macro and RadialMenu need their target, and Inherit is never
/// valid.
/// </summary>
public sealed class MappingOutputTests
{
    [Fact]
    public void ValidityFollowsTheKind()
    {
        Assert.True(MappingOutput.Disabled.IsValid);
        Assert.True(new MappingOutput(MappingOutputKind.Keyboard, Key.A, Modifiers: ModifierKeys.Control).IsValid);
        Assert.True(MappingOutput.ForPadButton(ControllerButtons.A).IsValid);
        Assert.True(MappingOutput.ForPadAxis(PadAxis.RightTrigger).IsValid);

        Assert.False(new MappingOutput(MappingOutputKind.Inherit).IsValid);
        Assert.False(new MappingOutput(MappingOutputKind.Keyboard).IsValid);
        // WPF defines ModifierKeys flags only up to Windows (8), so 16 is an undefined flag.
        Assert.False(new MappingOutput(MappingOutputKind.Keyboard, Key.A, Modifiers: (ModifierKeys)16).IsValid);
        // Two buttons combined are rejected; a pad output drives a single button.
        Assert.False(MappingOutput.ForPadButton(ControllerButtons.A | ControllerButtons.B).IsValid);
        Assert.False(MappingOutput.ForPadAxis(PadAxis.LeftStickUp | PadAxis.LeftStickLeft).IsValid);
        Assert.False(new MappingOutput(MappingOutputKind.Macro).IsValid);
        Assert.False(new MappingOutput(MappingOutputKind.RadialMenu).IsValid);
        // An undefined behaviour value makes even a kind that needs no key invalid.
        Assert.False(new MappingOutput(MappingOutputKind.WheelUp, Behavior: (OutputBehavior)9).IsValid);
    }

    [Fact]
    public void KeyLabelPutsModifiersInFixedOrderBeforeTheKey()
    {
        var output = new MappingOutput(MappingOutputKind.Keyboard, Key.A,
            Modifiers: ModifierKeys.Shift | ModifierKeys.Control);

        // Shift was given first, yet Ctrl comes first in the label.
        Assert.Equal("Ctrl+Shift+A", output.KeyLabel);
        Assert.Equal("7", MappingOutput.KeyDisplayName(Key.D7));
        Assert.Equal("Num 5", MappingOutput.KeyDisplayName(Key.NumPad5));
    }

    [Fact]
    public void DisplayNameAddsBehaviourOnlyWhereTheKindSupportsIt()
    {
        var key = new MappingOutput(MappingOutputKind.Keyboard, Key.F);

        Assert.Equal("Key F", key.DisplayName);
        Assert.Equal("Key F (turbo, 10/s)", (key with { Behavior = OutputBehavior.Turbo }).DisplayName);
        // The rate is capped at 30 per second; with no rate given, 10 is shown.
        Assert.Equal("Key F (turbo, 30/s)", (key with { Behavior = OutputBehavior.Turbo, Rate = 99 }).DisplayName);
        Assert.Equal("Key F (toggle)", (key with { Behavior = OutputBehavior.Toggle }).DisplayName);
        // Kinds that take no behaviour leave it out of the name even when one is set.
        Assert.Equal("Toggle crosshair",
            new MappingOutput(MappingOutputKind.ToggleCrosshair, Behavior: OutputBehavior.Turbo).DisplayName);
        Assert.Equal("Not assigned", MappingOutput.Disabled.DisplayName);
    }

    [Fact]
    public void ShortcutsAndUnassignedKindsTakeNoBehaviourAndOnlyPadKindsDriveThePad()
    {
        Assert.All(new[] { MappingOutputKind.Disabled, MappingOutputKind.Inherit, MappingOutputKind.RadialMenu,
                MappingOutputKind.NextProfile, MappingOutputKind.PreviousProfile, MappingOutputKind.ToggleCrosshair },
            kind => Assert.False(kind.SupportsBehavior()));
        Assert.True(MappingOutputKind.Macro.SupportsBehavior());
        Assert.True(MappingOutputKind.ControllerAxis.IsPadOutput());
        Assert.False(MappingOutputKind.Keyboard.IsPadOutput());
        Assert.Equal(MappingOutputKind.Inherit, MappingOutputKinds.ForLayerButtons[0]);
        // The layer list is the button list with Inherit placed first.
        Assert.Equal(MappingOutputKinds.ForButtons, MappingOutputKinds.ForLayerButtons.Skip(1));
    }
}
