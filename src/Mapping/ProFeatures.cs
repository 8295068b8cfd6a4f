/*
 * Reports which Pro-gated features a mapper's configuration uses. It reads the gyro, shift-layer,
 * mouse-stick and crosshair settings directly and scans every output slot the config holds. UsedBy
 * gathers all outputs once through the local AllOutputs iterator, then passes each feature and its
 * condition to the local Add, which appends the feature only when the condition is true. The
 * result lists features in the order of the Add calls, each at most once.
 */
using System.Collections.Generic;
using System.Linq;

namespace ControllerMapper.Mapping;

/// <summary>
/// Which Pro-gated features a profile's config actually uses.
/// </summary>
public static class ProFeatures
{
    /// <summary>
    /// The Pro-gated features <paramref name="mapper"/> currently has configured.
    /// </summary>
    public static IReadOnlyList<ProFeature> UsedBy(IInputMapper mapper)
    {
        // Making an array lets the three output scans below share one enumeration instead of
        // re-running the iterator each time.
        MappingOutput[] outputs = AllOutputs(mapper).ToArray();
        List<ProFeature> used = new();
        Add(ProFeature.GyroAiming, mapper.GetGyroMapping().IsEnabled);
        Add(ProFeature.ShiftLayers, mapper.GetShiftLayers().Count > 0);
        Add(ProFeature.Macros, outputs.Any(output => output.Kind == MappingOutputKind.Macro));
        // Turbo/toggle counts only outputs whose kind supports a behavior and whose behavior is
        // anything other than Press.
        Add(ProFeature.TurboToggle, outputs.Any(output =>
            MappingOutputKinds.SupportsBehavior(output.Kind)
            && output.Behavior != ControllerMapper.Input.OutputBehavior.Press));
        // Keyboard/mouse input counts as used when there is a dedicated mapping, or when any combo
        // has at least one desktop input.
        Add(ProFeature.KeyboardMouseInput,
            mapper.GetKeyboardMouseMappings().Count > 0
            || mapper.GetComboMappings().Any(combo => combo.DesktopInputs.Any()));
        Add(ProFeature.MouseToJoystick, mapper.GetMouseStickMapping().IsEnabled);
        Add(ProFeature.RadialMenus,
            outputs.Any(output => output.Kind == MappingOutputKind.RadialMenu));
        Add(ProFeature.Crosshair, mapper.GetCrosshair().IsEnabled);
        return used;

        // Every output slot in the config: base mappings, every shift layer's, every
        // combination's, all three of every button gesture's, both triggers', every
        // keyboard/mouse mapping's, and every radial menu slice's.
        static IEnumerable<MappingOutput> AllOutputs(IInputMapper mapper)
        {
            foreach (ControllerMapping mapping in mapper.GetMappings())
                yield return mapping.Output;
            foreach (ShiftLayer layer in mapper.GetShiftLayers())
                foreach (ControllerMapping mapping in layer.Mappings)
                    yield return mapping.Output;
            foreach (ComboMapping combo in mapper.GetComboMappings())
                yield return combo.Output;
            foreach (ButtonGestureMapping gesture in mapper.GetButtonGestureMappings())
            {
                // Each gesture contributes three slots, so a macro set only on its double-tap
                // still marks Macros as used.
                yield return gesture.TapOutput;
                yield return gesture.HoldOutput;
                yield return gesture.DoubleTapOutput;
            }
            yield return mapper.GetLeftTriggerMapping().Output;
            yield return mapper.GetRightTriggerMapping().Output;
            foreach (KeyboardMouseMapping km in mapper.GetKeyboardMouseMappings())
                yield return km.Output;
            foreach (RadialMenu menu in mapper.GetRadialMenus())
                foreach (RadialSlice slice in menu.Slices)
                    yield return slice.Output;
        }

        // Add is not static because it appends to the enclosing used list.
        void Add(ProFeature feature, bool condition)
        {
            if (condition)
                used.Add(feature);
        }
    }
}
