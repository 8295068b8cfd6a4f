using System.Windows.Input;
using ControllerMapper.Input;
using ControllerMapper.Input.Desktop;
using ControllerMapper.Mapping;
using ControllerMapper.VirtualController;

namespace ControllerMapper.Tests.Mapping;

/// <summary>
/// ProFeatures.UsedBy reads only what the mapper reports. Each case builds the configuration on
/// FakeMapper and checks the list of features in use.
/// </summary>
public sealed class ProFeaturesTests
{
    [Fact]
    public void APlainConfigurationUsesNoProFeature()
    {
        var mapper = new FakeMapper();
        mapper.Mappings[0] = new ControllerMapping(ControllerButtons.A, new MappingOutput(MappingOutputKind.Keyboard, Key.Space));
        mapper.Combos.Add(new ComboMapping(Guid.NewGuid(), ControllerButtons.A, ControllerButtons.B,
            new MappingOutput(MappingOutputKind.LeftMouseButton)));
        mapper.Gestures.Add(new ButtonGestureMapping(Guid.NewGuid(), ControllerButtons.X,
            new MappingOutput(MappingOutputKind.WheelUp), MappingOutput.Disabled, MappingOutput.Disabled));

        // Plain keys, mouse buttons, the wheel, combos and gestures are all free.
        Assert.Empty(ProFeatures.UsedBy(mapper));
    }

    [Fact]
    public void EachProFeatureInUseIsListedOnceInOrder()
    {
        var mapper = new FakeMapper
        {
            Gyro = GyroMapping.Default with { Mode = GyroMode.Mouse },
            Crosshair = CrosshairSettings.Default with { IsEnabled = true },
            RightTrigger = new TriggerMapping(new MappingOutput(MappingOutputKind.Keyboard, Key.F, Behavior: OutputBehavior.Toggle), 0.2f),
        };
        mapper.Mappings[0] = new ControllerMapping(ControllerButtons.A, new MappingOutput(MappingOutputKind.Macro, MacroId: Guid.NewGuid()));
        // A keyboard key on a combo's second desktop input counts as keyboard and mouse input. The
        // second controller button is None here.
        mapper.Combos.Add(new ComboMapping(Guid.NewGuid(), ControllerButtons.A, ControllerButtons.None,
            new MappingOutput(MappingOutputKind.WheelDown), SecondDesktop: DesktopInput.ForKey(Key.Q)));
        // A behaviour left on a kind that takes none is not turbo use.
        mapper.Mappings[1] = new ControllerMapping(ControllerButtons.B,
            new MappingOutput(MappingOutputKind.NextProfile, Behavior: OutputBehavior.Turbo));

        // The list follows a fixed feature order, not the order of the configuration. A toggle on
        // a trigger counts as TurboToggle, so trigger outputs are checked as well as buttons.
        Assert.Equal(
            [ProFeature.GyroAiming, ProFeature.Macros, ProFeature.TurboToggle, ProFeature.KeyboardMouseInput, ProFeature.Crosshair],
            ProFeatures.UsedBy(mapper));
    }

    /// <summary>Holds a configuration for ProFeatures to read; setters and events are not used.</summary>
    private sealed class FakeMapper : IInputMapper
    {
        /// <summary>
        /// There is one Disabled mapping per catalog button, so tests replace entries by index.
        /// </summary>
        public ControllerMapping[] Mappings { get; } =
            ControllerInputCatalog.Buttons.Select(button => new ControllerMapping(button, MappingOutput.Disabled)).ToArray();
        public List<ComboMapping> Combos { get; } = [];
        public List<ButtonGestureMapping> Gestures { get; } = [];
        public GyroMapping Gyro { get; init; } = GyroMapping.Default;
        public CrosshairSettings Crosshair { get; init; } = CrosshairSettings.Default;
        public TriggerMapping RightTrigger { get; init; } = TriggerMapping.Default;

        /// <summary>
        /// The accessors are empty, so handlers are dropped and no event ever fires.
        /// </summary>
        public event EventHandler? MappingsChanged { add { } remove { } }
        public event EventHandler? EnabledChanged { add { } remove { } }
        public event EventHandler? ActiveLayerChanged { add { } remove { } }
        public event EventHandler<MapperShortcut>? ShortcutTriggered { add { } remove { } }
        public event EventHandler? RadialMenuChanged { add { } remove { } }
        public event EventHandler? ProUnlockedChanged { add { } remove { } }
        public bool IsEnabled => false;
        public Guid? ActiveLayerId => null;
        public bool ProUnlocked => false;
        public void SetEnabled(bool enabled) { }
        public void SetController(Guid? controllerId) { }
        public void SetProUnlocked(bool unlocked) { }
        public VirtualControllerType GetVirtualControllerType() => VirtualControllerType.Off;
        public void SetVirtualControllerType(VirtualControllerType type) { }
        public IReadOnlyList<ControllerMapping> GetMappings() => Mappings;
        public void SetMapping(ControllerButtons input, MappingOutput output) { }
        public StickKeyboardMapping GetLeftStickKeyboardMapping() => StickKeyboardMapping.Default;
        public void SetLeftStickKeyboardMapping(StickKeyboardMapping mapping) { }
        public StickKeyboardMapping GetRightStickKeyboardMapping() => StickKeyboardMapping.RightStickDefault;
        public void SetRightStickKeyboardMapping(StickKeyboardMapping mapping) { }
        public StickMouseMapping GetRightStickMouseMapping() => StickMouseMapping.Default;
        public void SetRightStickMouseMapping(StickMouseMapping mapping) { }
        public TriggerMapping GetLeftTriggerMapping() => TriggerMapping.Default;
        /// <summary>
        /// Only the right trigger can be set; the left one always reports the default.
        /// </summary>
        public TriggerMapping GetRightTriggerMapping() => RightTrigger;
        public void SetTriggerMappings(TriggerMapping leftTriggerMapping, TriggerMapping rightTriggerMapping) { }
        public IReadOnlyList<ComboMapping> GetComboMappings() => Combos;
        public IReadOnlyList<KeySequenceMapping> GetKeySequenceMappings() => [];
        public IReadOnlyList<ButtonGestureMapping> GetButtonGestureMappings() => Gestures;
        public void SetAdvancedMappings(IEnumerable<ComboMapping> comboMappings, IEnumerable<KeySequenceMapping> keySequenceMappings,
            IEnumerable<ButtonGestureMapping>? buttonGestureMappings = null) { }
        public GyroMapping GetGyroMapping() => Gyro;
        public void SetGyroMapping(GyroMapping mapping) { }
        public IReadOnlyList<Macro> GetMacros() => [];
        public void SetMacros(IEnumerable<Macro> macros) { }
        public IReadOnlyList<ShiftLayer> GetShiftLayers() => [];
        public void SetShiftLayers(IEnumerable<ShiftLayer> layers) { }
        public IReadOnlyList<RadialMenu> GetRadialMenus() => [];
        public void SetRadialMenus(IEnumerable<RadialMenu> menus) { }
        public RadialMenuState? GetRadialMenuState() => null;
        public CrosshairSettings GetCrosshair() => Crosshair;
        public void SetCrosshair(CrosshairSettings settings) { }
        public MouseStickMapping GetMouseStickMapping() => MouseStickMapping.Default;
        public void SetMouseStickMapping(MouseStickMapping mapping) { }
        public (float X, float Y) GetMouseStickPosition() => (0f, 0f);
        public IReadOnlyList<KeyboardMouseMapping> GetKeyboardMouseMappings() => [];
        public void SetKeyboardMouseMappings(IEnumerable<KeyboardMouseMapping> mappings) { }
    }
}
