using System.Windows.Input;
using ControllerMapper.Input;
using ControllerMapper.Mapping;
using ControllerMapper.VirtualController;

namespace ControllerMapper.Tests.Mapping;

public sealed class MappingDiagnosticsAnalyzerTests
{
    /// <summary>
    /// Both sticks off, so they neither count as mapped nor draw notes.
    /// </summary>
    private static readonly StickKeyboardMapping LeftOff = StickKeyboardMapping.Default with { IsEnabled = false };
    private static readonly StickMouseMapping RightOff = StickMouseMapping.Default with { IsEnabled = false };

    /// <summary>
    /// Lists every catalog button; any not given gets the default tuple's output.
    /// </summary>
    private static ControllerMapping[] Mappings(params (ControllerButtons Button, MappingOutput Output)[] set) =>
        ControllerInputCatalog.Buttons
            .Select(button => new ControllerMapping(button,
                set.FirstOrDefault(item => item.Button == button).Output))
            .ToArray();

    private static MappingOutput KeyOf(Key key) => new(MappingOutputKind.Keyboard, key);

    [Fact]
    public void ANewSetupGetsOnlyTheNothingMappedNote()
    {
        var result = MappingDiagnosticsAnalyzer.Analyze(Mappings(), [], [],
            TriggerMapping.Default, TriggerMapping.Default, LeftOff, RightOff);

        // An empty setup yields a single note, and it cannot be repaired.
        var only = Assert.Single(result);
        Assert.Equal("Nothing mapped", only.Title);
        Assert.False(only.CanRepair);
    }

    [Fact]
    public void AButtonAlsoClaimedByASequenceIsARepairableDanger()
    {
        var sequence = new KeySequenceMapping(Guid.NewGuid(), ControllerButtons.B, Key.R, 80);

        var result = MappingDiagnosticsAnalyzer.Analyze(
            Mappings((ControllerButtons.A, KeyOf(Key.Space)), (ControllerButtons.B, KeyOf(Key.E))),
            [], [sequence], TriggerMapping.Default, TriggerMapping.Default, LeftOff, RightOff);

        // B is both mapped and a sequence's trigger; that clash is the only repairable note and it
        // points at B.
        var reserved = Assert.Single(result, diagnostic => diagnostic.CanRepair);
        Assert.Equal(MappingDiagnosticSeverity.Danger, reserved.Severity);
        Assert.Equal(ControllerButtons.B, reserved.Input);
        Assert.Equal("Check", reserved.SeverityDisplayName);
    }

    [Fact]
    public void AConsistentSetupSaysSoAndProblemsReplaceThatNote()
    {
        var consistent = MappingDiagnosticsAnalyzer.Analyze(
            Mappings((ControllerButtons.A, KeyOf(Key.Space))), [], [],
            TriggerMapping.Default, TriggerMapping.Default, StickKeyboardMapping.Default, StickMouseMapping.Default);
        // "All good" appears only when there is no other note.
        Assert.Equal("All good", Assert.Single(consistent).Title);

        var layer = new ShiftLayer(Guid.NewGuid(), "Alt", ControllerButtons.A, ShiftLayerMode.Hold,
            [new ControllerMapping(ControllerButtons.X, MappingOutput.ForPadButton(ControllerButtons.Y))]);
        var shared = new TriggerMapping(KeyOf(Key.Q), 0.3f);
        var result = MappingDiagnosticsAnalyzer.Analyze(
            Mappings((ControllerButtons.A, KeyOf(Key.Space)), (ControllerButtons.B, KeyOf(Key.Space))), [], [],
            shared, shared, StickKeyboardMapping.Default with { Deadzone = 0.7f, DownKey = Key.W },
            StickMouseMapping.Default with { SensitivityX = 0f, SensitivityY = 0f },
            virtualController: VirtualControllerType.Off, layers: [layer]);

        // The order is asserted: shift button A is also mapped, the layer's pad output with the
        // virtual pad off, Space twice, equal triggers, a 0.7 dead zone, W on both up and down,
        // and zero mouse sensitivity.
        Assert.Equal(
            ["Shift button also mapped", "Virtual controller needed", "Shared output", "Both triggers do the same",
             "Large left stick dead zone", "Same key on several directions", "Right stick cannot move the mouse"],
            result.Select(diagnostic => diagnostic.Title));
        Assert.DoesNotContain(result, diagnostic => diagnostic.CanRepair);
    }
}
