using System.Windows.Input;

using ControllerMapper.Input;
using ControllerMapper.Input.Desktop;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;
using ControllerMapper.UI.ViewModels;

using static ControllerMapper.Tests.ViewModels.ProfileStarterLibraryTests;

namespace ControllerMapper.Tests.ViewModels;

/// <summary>
/// Each test here drives one row editor the way the UI would and checks what it reports back to its
/// owner.
/// </summary>
public sealed class MappingRowsTests
{
    [Fact]
    public void RowEditsWriteTheOutputBackButLoadingDoesNot()
    {
        // Records every write-back in order, so the test can check the exact sequence and not only
        // the final value.
        List<(ControllerButtons Button, MappingOutput? Output)> applied = [];
        MappingItemViewModel row = new(new ControllerMapping(ControllerButtons.A, MappingOutput.Disabled),
            (button, output) => applied.Add((button, output)));

        // Load only fills the editor from stored values and never calls the owner back; only later
        // edits write.
        row.Load(KeyOutput(Key.E), isLayer: true, baseOutput: KeyOutput(Key.Q), shiftRole: null);
        Assert.Empty(applied);
        // Inside a layer, Inherit is offered, and it comes first.
        Assert.Equal(MappingOutputKind.Inherit, row.OutputKindChoices[0]);

        // Inherit writes null, which is the first expected entry; the description then shows the
        // base output.
        row.OutputKind = MappingOutputKind.Inherit;
        Assert.Equal(Localizer.F("Layer.SameAsBase", KeyOutput(Key.Q).DisplayName), row.OutputDescription);
        // Switching back to Keyboard writes the key loaded earlier (E), not the base key Q.
        row.OutputKind = MappingOutputKind.Keyboard;
        // Capturing Key.None keeps the current key and writes nothing, so the expected list has no
        // entry for it.
        row.CaptureKey(Key.None);
        row.CtrlModifier = true;
        row.Behavior = OutputBehavior.Turbo;
        // The stored Rate is not the TurboRate value itself: 50 is expected to write Rate 30, and
        // 10 to write Rate 0.
        row.TurboRate = 50;
        row.TurboRate = 10;

        MappingOutput ctrlE = KeyOutput(Key.E) with { Modifiers = ModifierKeys.Control };
        MappingOutput?[] expected =
        [
            null,
            KeyOutput(Key.E),
            ctrlE,
            ctrlE with { Behavior = OutputBehavior.Turbo },
            ctrlE with { Behavior = OutputBehavior.Turbo, Rate = 30 },
            ctrlE with { Behavior = OutputBehavior.Turbo, Rate = 0 }
        ];
        // Comparing the whole sequence catches a missing, extra or reordered write.
        Assert.Equal(expected, applied.Select(item => item.Output));
        Assert.All(applied, item => Assert.Equal(ControllerButtons.A, item.Button));

        // A button with a shift role cannot be edited, shows the role as its description, and
        // outside a layer offers no Inherit.
        row.Load(null, isLayer: false, MappingOutput.Disabled, shiftRole: "Hold for layer");
        Assert.Equal((MappingOutputKind.Disabled, false, "Hold for layer"), (row.OutputKind, row.IsEditable, row.OutputDescription));
        Assert.DoesNotContain(MappingOutputKind.Inherit, row.OutputKindChoices);
    }

    [Fact]
    public void KeyboardMouseEntryReportsPassedBlockedOrRemappedAndTellsItsOwner()
    {
        Guid id = Guid.NewGuid();
        int changes = 0;
        KeyboardMouseItemViewModel item = new(
            new KeyboardMouseMapping(id, DesktopInput.ForKey(Key.F), MappingOutput.Disabled, KeepOriginal: true),
            _ => changes++);
        // Keeping the original with no output means the key passes through unchanged.
        Assert.Equal((Localizer.T("Km.Summary.Unchanged"), false), (item.Summary, item.IsBlocked));

        // Dropping the original while the output is still disabled blocks the key.
        item.KeepOriginal = false;
        Assert.Equal((Localizer.T("Km.Summary.Blocked"), true), (item.Summary, item.IsBlocked));

        // A keyboard output picked on a row with no key yet comes out as E.
        item.Editor.OutputKind = MappingOutputKind.Keyboard;
        Assert.Equal((KeyOutput(Key.E).DisplayName, false), (item.Summary, item.IsBlocked));

        item.KeepOriginal = true;
        // Setting the input the entry already has does not notify the owner: the three changes are
        // the two KeepOriginal flips and the output kind.
        item.Input = DesktopInput.ForKey(Key.F);
        Assert.Equal(Localizer.F("Km.Summary.Both", KeyOutput(Key.E).DisplayName), item.Summary);
        Assert.Equal(3, changes);
        Assert.Equal(new KeyboardMouseMapping(id, DesktopInput.ForKey(Key.F), KeyOutput(Key.E), true), item.ToMapping());
    }

    [Fact]
    public void RadialSliceKeepsATrimmedShortLabelAndItsOwnActions()
    {
        int changes = 0;
        // The index is zero-based, but Number shows it one-based: 2 becomes "3".
        RadialSliceViewModel slice = new(2, new RadialSlice("Up", MappingOutput.Disabled), () => changes++);

        // A blank label is refused and the old one kept; the padded label trims to the same "Up".
        // Neither counts as a change.
        slice.Label = "   ";
        slice.Label = "  Up ";
        Assert.Equal(("Up", 0), (slice.Label, changes));

        // Labels longer than 24 characters are cut to 24.
        slice.Label = new string('x', 30);
        slice.Editor.OutputKind = MappingOutputKind.LeftMouseButton;

        Assert.Equal(2, changes);
        Assert.Equal(new RadialSlice(new string('x', 24), new MappingOutput(MappingOutputKind.LeftMouseButton)), slice.ToModel());
        // A slice cannot pick RadialMenu as its output.
        Assert.DoesNotContain(MappingOutputKind.RadialMenu, slice.Editor.OutputKindChoices);
        Assert.Equal("3", slice.Number);
    }
}
