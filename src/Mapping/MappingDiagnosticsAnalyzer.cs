/*
 * Checks a whole controller profile (button mappings, shift layers, combos, sequences, gestures,
 * macros, triggers, sticks and keyboard/mouse mappings) and returns localized diagnostics, each
 * with a severity, title, message and an optional input it refers to. The single static method
 * keeps no state between calls and runs its checks in a fixed order: layer checks, macro
 * references, pad outputs that need a virtual controller, an early exit for an empty profile, then
 * shared outputs, reserved-input conflicts, trigger and stick settings. If no check fires, it adds
 * one informational entry so the result is never empty.
 */
using System;
using System.Collections.Generic;
using ControllerMapper.VirtualController;
using System.Linq;
using System.Windows.Input;
using ControllerMapper.Localization;

namespace ControllerMapper.Mapping;

public static class MappingDiagnosticsAnalyzer
{
    /// <summary>
    /// Optional lists may be passed as null and the virtual controller defaults to Off. Diagnostics
    /// appear in the order the checks run, not sorted by severity.
    /// </summary>
    public static IReadOnlyList<MappingDiagnostic> Analyze(
        IReadOnlyList<ControllerMapping> mappings,
        IReadOnlyList<ComboMapping> combos,
        IReadOnlyList<KeySequenceMapping> sequences,
        TriggerMapping leftTrigger,
        TriggerMapping rightTrigger,
        StickKeyboardMapping leftStick,
        StickMouseMapping rightStick,
        IReadOnlyList<ButtonGestureMapping>? gestures = null,
        VirtualControllerType virtualController = VirtualControllerType.Off,
        IReadOnlyList<ShiftLayer>? layers = null,
        IReadOnlyList<Macro>? macros = null,
        IReadOnlyList<KeyboardMouseMapping>? keyboardMouse = null)
    {
        // Null optional lists become empty arrays, so the checks below can use Count and LINQ
        // without null tests.
        keyboardMouse ??= Array.Empty<KeyboardMouseMapping>();
        gestures ??= Array.Empty<ButtonGestureMapping>();
        layers ??= Array.Empty<ShiftLayer>();
        macros ??= Array.Empty<Macro>();
        var diagnostics = new List<MappingDiagnostic>();
        var activeMappings = mappings.Where(mapping => mapping.Output.Kind != MappingOutputKind.Disabled).ToArray();
        // Inputs claimed by a combo (both buttons), a sequence or a gesture. Mapping such an input
        // directly is reported as Danger further down.
        var reserved = combos.SelectMany(combo => new[] { combo.FirstInput, combo.SecondInput })
            .Concat(sequences.Select(sequence => sequence.Input))
            .Concat(gestures.Select(gesture => gesture.Input))
            .ToHashSet();
        foreach (var layer in layers)
        {
            var shift = ControllerInputCatalog.DisplayName(layer.ShiftButton);
            if (reserved.Contains(layer.ShiftButton))
            {
                diagnostics.Add(new MappingDiagnostic(
                    MappingDiagnosticSeverity.Warning,
                    Localizer.T("Diag.LayerShiftReserved.Title"),
                    Localizer.F("Diag.LayerShiftReserved.Message", shift, layer.Name),
                    null));
            }
            // This searches the raw mappings list, including disabled entries, and looks only at
            // the first entry for the shift button.
            var direct = mappings.FirstOrDefault(mapping => mapping.Input == layer.ShiftButton);
            if (direct.Output.Kind != MappingOutputKind.Disabled)
            {
                diagnostics.Add(new MappingDiagnostic(
                    MappingDiagnosticSeverity.Warning,
                    Localizer.T("Diag.LayerShiftMapped.Title"),
                    Localizer.F("Diag.LayerShiftMapped.Message", shift, layer.Name, direct.Output.DisplayName),
                    layer.ShiftButton));
            }
            // An empty layer is Info, not Warning, because holding its shift button just does
            // nothing extra.
            if (layer.Mappings.Length == 0)
            {
                diagnostics.Add(new MappingDiagnostic(
                    MappingDiagnosticSeverity.Info,
                    Localizer.T("Diag.LayerEmpty.Title"),
                    Localizer.F("Diag.LayerEmpty.Message", layer.Name, shift),
                    null));
            }
        }
        // Layer mappings are added here without removing disabled ones. This query is deferred, so
        // it runs again each time it is enumerated below.
        var allMappings = activeMappings.Concat(layers.SelectMany(layer => layer.Mappings));
        foreach (var macroUse in allMappings.Where(mapping => mapping.Output.Kind == MappingOutputKind.Macro).ToArray())
        {
            // A macro output is matched to a macro by Id. A missing macro gives a Warning; a macro
            // that exists but has no steps gives Info.
            var macro = macros.FirstOrDefault(candidate => candidate.Id == macroUse.Output.MacroId);
            if (macro == null)
            {
                diagnostics.Add(new MappingDiagnostic(
                    MappingDiagnosticSeverity.Warning,
                    Localizer.T("Diag.MacroMissing.Title"),
                    Localizer.F("Diag.MacroMissing.Message", ControllerInputCatalog.DisplayName(macroUse.Input)),
                    null));
            }
            else if (macro.Steps.Length == 0)
            {
                diagnostics.Add(new MappingDiagnostic(
                    MappingDiagnosticSeverity.Info,
                    Localizer.T("Diag.MacroEmpty.Title"),
                    Localizer.F("Diag.MacroEmpty.Message", macro.Name,
                        ControllerInputCatalog.DisplayName(macroUse.Input)),
                    null));
            }
        }
        // DistinctBy lists an input once even if it sends a pad output in the base set and in one
        // or more layers. Keyboard/mouse entries added in the next statement are not deduplicated.
        var emulatedPadInputs = allMappings
            .Where(mapping => MappingOutputKinds.IsPadOutput(mapping.Output.Kind))
            .DistinctBy(mapping => mapping.Input)
            .ToArray();
        var padInputNames = emulatedPadInputs
            .Select(mapping => ControllerInputCatalog.DisplayName(mapping.Input))
            .Concat(keyboardMouse.Where(mapping => MappingOutputKinds.IsPadOutput(mapping.Output.Kind))
                .Select(mapping => mapping.Input.DisplayName))
            .ToArray();
        // Pad outputs only warn when no virtual controller is selected; any other
        // VirtualControllerType passes.
        if (padInputNames.Length > 0 && virtualController == VirtualControllerType.Off)
        {
            diagnostics.Add(new MappingDiagnostic(
                MappingDiagnosticSeverity.Warning,
                Localizer.T("Diag.PadNeedsVirtual.Title"),
                Localizer.F("Diag.PadNeedsVirtual.Message", string.Join(Localizer.T("Diag.ListSeparator"), padInputNames)),
                null));
        }
        // This fires only when nothing at all is configured. At that point every earlier check has
        // had empty input, so the returned list holds just this one entry, and the later checks
        // and the "consistent" fallback are skipped.
        if (activeMappings.Length == 0
            && keyboardMouse.Count == 0
            && layers.Count == 0
            && virtualController == VirtualControllerType.Off
            && combos.Count == 0
            && sequences.Count == 0
            && gestures.Count == 0
            && leftTrigger.Output.Kind == MappingOutputKind.Disabled
            && rightTrigger.Output.Kind == MappingOutputKind.Disabled
            && !leftStick.IsEnabled
            && !rightStick.IsEnabled)
        {
            diagnostics.Add(new MappingDiagnostic(
                MappingDiagnosticSeverity.Info,
                Localizer.T("Diag.NoActions.Title"),
                Localizer.T("Diag.NoActions.Message"),
                null));
            return diagnostics;
        }
        // Outputs are grouped by equality of the Output value. For example, if A and B send the
        // same output, one Info entry names both inputs; an output used by a single input adds
        // nothing.
        foreach (var group in activeMappings.GroupBy(mapping => mapping.Output))
        {
            var names = group.Select(mapping => ControllerInputCatalog.DisplayName(mapping.Input)).ToArray();
            if (names.Length > 1)
            {
                diagnostics.Add(new MappingDiagnostic(
                    MappingDiagnosticSeverity.Info,
                    Localizer.T("Diag.SharedOutput.Title"),
                    Localizer.F("Diag.SharedOutput.Message", string.Join(Localizer.T("Diag.ListSeparator"), names),
                        group.Key.DisplayName),
                    null));
            }
        }
        // One Danger entry is added for each active base mapping whose input is also used by a
        // combo, sequence or gesture. Unlike the shared-output message, it carries the input.
        foreach (var mapping in activeMappings.Where(mapping => reserved.Contains(mapping.Input)))
        {
            diagnostics.Add(new MappingDiagnostic(
                MappingDiagnosticSeverity.Danger,
                Localizer.T("Diag.Reserved.Title"),
                Localizer.F("Diag.Reserved.Message",
                    ControllerInputCatalog.DisplayName(mapping.Input), mapping.Output.DisplayName),
                mapping.Input));
        }
        // The Disabled test on the left trigger stops two disabled triggers from counting as
        // sharing an output.
        if (leftTrigger.Output.Kind != MappingOutputKind.Disabled && leftTrigger.Output == rightTrigger.Output)
        {
            diagnostics.Add(new MappingDiagnostic(
                MappingDiagnosticSeverity.Info,
                Localizer.T("Diag.SharedTrigger.Title"),
                Localizer.F("Diag.SharedTrigger.Message", leftTrigger.Output.DisplayName),
                null));
        }
        if (leftStick.IsEnabled)
        {
            // The limit is strict, so 0.65 passes and 0.70 warns. The value is shown with two
            // decimals, e.g. 0.7 becomes "0.70".
            if (leftStick.Deadzone > 0.65f)
            {
                diagnostics.Add(new MappingDiagnostic(
                    MappingDiagnosticSeverity.Warning,
                    Localizer.T("Diag.LeftDeadzone.Title"),
                    Localizer.F("Diag.LeftDeadzone.Message", leftStick.Deadzone.ToString("0.00")),
                    null));
            }
            var directionKeys = new[]
            {
                (Name: Localizer.T("Diag.Dir.Up"), Key: leftStick.UpKey),
                (Name: Localizer.T("Diag.Dir.Down"), Key: leftStick.DownKey),
                (Name: Localizer.T("Diag.Dir.Left"), Key: leftStick.LeftKey),
                (Name: Localizer.T("Diag.Dir.Right"), Key: leftStick.RightKey)
            };
            // Unbound directions (Key.None) are dropped first, so several unassigned directions
            // are not reported as a repeat. For example, Up=W and Down=W gives one warning naming
            // both directions and W.
            foreach (var repeated in directionKeys
                .Where(direction => direction.Key != Key.None)
                .GroupBy(direction => direction.Key)
                .Where(group => group.Count() > 1)
                .ToArray())
            {
                diagnostics.Add(new MappingDiagnostic(
                    MappingDiagnosticSeverity.Warning,
                    Localizer.T("Diag.RepeatedKey.Title"),
                    Localizer.F("Diag.RepeatedKey.Message",
                        string.Join(Localizer.T("Diag.ListSeparator"), repeated.Select(direction => direction.Name)),
                        repeated.Key),
                    null));
            }
        }
        if (rightStick.IsEnabled)
        {
            if (rightStick.Deadzone > 0.65f)
            {
                diagnostics.Add(new MappingDiagnostic(
                    MappingDiagnosticSeverity.Warning,
                    Localizer.T("Diag.RightDeadzone.Title"),
                    Localizer.F("Diag.RightDeadzone.Message", rightStick.Deadzone.ToString("0.00")),
                    null));
            }
            // The warning needs both axes at or below zero; one positive sensitivity is enough to
            // move the pointer on that axis.
            if (rightStick.SensitivityX <= 0 && rightStick.SensitivityY <= 0)
            {
                diagnostics.Add(new MappingDiagnostic(
                    MappingDiagnosticSeverity.Warning,
                    Localizer.T("Diag.NoSensitivity.Title"),
                    Localizer.T("Diag.NoSensitivity.Message"),
                    null));
            }
        }
        // Any earlier entry, even an Info one, prevents this "consistent" message.
        if (diagnostics.Count == 0)
        {
            diagnostics.Add(new MappingDiagnostic(
                MappingDiagnosticSeverity.Info,
                Localizer.T("Diag.Consistent.Title"),
                Localizer.T("Diag.Consistent.Message"),
                null));
        }
        return diagnostics;
    }
}
