/*
 * Builds a preview of what applying a starter preset would change in the current mapping, one
 * category at a time (buttons, sticks, triggers), and returns the differing items with a summary
 * text and two counts. Buttons are compared input by input over the catalog. Reserved inputs are
 * listed but counted as kept instead of changed. Stick presets are found by name and laid over the
 * current stick settings. Every non-button difference goes through AddChange, which shares the
 * change counter by ref, and the Describe helpers turn each side into the text shown to the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ControllerMapper.Input;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;

namespace ControllerMapper.UI.ViewModels;

public static class ProfileStarterChangeAnalyzer
{
    public static ProfileStarterChangePreviewResult Analyze(
        ProfileStarterPreset starter,
        IEnumerable<ControllerMapping> currentButtonMappings,
        StickKeyboardMapping currentLeftStick,
        StickMouseMapping currentRightStick,
        TriggerMapping currentLeftTrigger,
        TriggerMapping currentRightTrigger,
        IEnumerable<LeftStickPreset> leftStickPresets,
        IEnumerable<RightStickPreset> rightStickPresets,
        IEnumerable<ControllerButtons> reservedInputs,
        bool includeButtons = true,
        bool includeSticks = true,
        bool includeTriggers = true)
    {
        // Only the starter is null-checked; the other sequences are enumerated directly, so a null
        // one fails later in the method.
        ArgumentNullException.ThrowIfNull(starter);

        var items = new List<ProfileStarterChangePreviewItem>();
        // With every category turned off, this returns an empty list, the category prompt and zero
        // counts before any other argument is used.
        if (!includeButtons && !includeSticks && !includeTriggers)
        {
            return new ProfileStarterChangePreviewResult(
                items,
                Localizer.T("Vm.Starter.PickCategory"),
                0,
                0);
        }
        // ToDictionary throws if two current mappings share the same Input, so each input must
        // appear at most once.
        var currentButtons = currentButtonMappings.ToDictionary(item => item.Input, item => item.Output);
        var reserved = reservedInputs.ToHashSet();
        var changeCount = 0;
        var keptCount = 0;

        if (includeButtons)
        foreach (var input in ControllerInputCatalog.Buttons)
        {
            // An input missing from either side counts as Disabled, so an input absent from both
            // produces no item, while one absent only from the current mappings shows as Disabled
            // to the preset value.
            var current = currentButtons.GetValueOrDefault(input, MappingOutput.Disabled);
            var proposed = starter.ButtonMappings.GetValueOrDefault(input, MappingOutput.Disabled);
            if (current == proposed)
            {
                continue;
            }

            // A reserved input that differs is still listed, but its new value is replaced by the
            // kept text and it adds to keptCount, not changeCount.
            var kept = reserved.Contains(input);
            items.Add(new ProfileStarterChangePreviewItem(
                ControllerInputCatalog.DisplayName(input),
                current.DisplayName,
                kept ? Localizer.T("Preview.KeptByAdvanced") : proposed.DisplayName,
                kept));

            if (kept)
            {
                keptCount++;
            }
            else
            {
                changeCount++;
            }
        }

        if (includeSticks)
        {
            // Presets are matched by exact, case-sensitive name; if none matches, the left stick
            // adds no item at all, even if its settings differ.
            var leftStickPreset = leftStickPresets.FirstOrDefault(item => item.Name == starter.LeftStickPresetName);
            if (leftStickPreset is not null)
            {
                // The with-expression starts from the current settings and overrides only the
                // preset's five fields, so any other property keeps its current value and cannot
                // by itself cause a difference below.
                var proposedLeftStick = currentLeftStick with
                {
                    Deadzone = leftStickPreset.Deadzone,
                    UpKey = leftStickPreset.UpKey,
                    DownKey = leftStickPreset.DownKey,
                    LeftKey = leftStickPreset.LeftKey,
                    RightKey = leftStickPreset.RightKey
                };

                AddChange(
                    items,
                    ref changeCount,
                    Localizer.T("Preview.LeftStick"),
                    DescribeLeftStick(currentLeftStick),
                    DescribeLeftStick(proposedLeftStick),
                    currentLeftStick != proposedLeftStick);
            }

            var rightStickPreset = rightStickPresets.FirstOrDefault(item => item.Name == starter.RightStickPresetName);
            if (rightStickPreset is not null)
            {
                var proposedRightStick = currentRightStick with
                {
                    SensitivityX = rightStickPreset.SensitivityX,
                    SensitivityY = rightStickPreset.SensitivityY,
                    Deadzone = rightStickPreset.Deadzone,
                    Smoothing = rightStickPreset.Smoothing,
                    ResponseCurve = rightStickPreset.ResponseCurve
                };

                AddChange(
                    items,
                    ref changeCount,
                    Localizer.T("Preview.RightStick"),
                    DescribeRightStick(currentRightStick),
                    DescribeRightStick(proposedRightStick),
                    currentRightStick != proposedRightStick);
            }
        }

        if (includeTriggers)
        {
            // Triggers use fixed labels and compare the whole current mapping with the starter's
            // mapping, with no preset lookup.
            AddChange(items, ref changeCount, "LT", DescribeTrigger(currentLeftTrigger), DescribeTrigger(starter.LeftTriggerMapping), currentLeftTrigger != starter.LeftTriggerMapping);
            AddChange(items, ref changeCount, "RT", DescribeTrigger(currentRightTrigger), DescribeTrigger(starter.RightTriggerMapping), currentRightTrigger != starter.RightTriggerMapping);
        }

        // Summary choice: 0 changed and 0 kept gives the no-changes text, 3 changed and 0 kept
        // gives the change text with 3, and 2 changed and 1 kept gives the combined text; kept
        // items only come from buttons.
        var summary = changeCount == 0 && keptCount == 0
            ? Localizer.T("Preview.NoChanges")
            : keptCount == 0
                ? Localizer.F("Preview.Changes", changeCount)
                : Localizer.F("Preview.ChangesKept", changeCount, keptCount);

        return new ProfileStarterChangePreviewResult(items, summary, changeCount, keptCount);
    }

    /// <summary>
    /// Appends an item only when hasChanged is true and raises the caller's counter through ref;
    /// items added here are never marked kept.
    /// </summary>
    private static void AddChange(ICollection<ProfileStarterChangePreviewItem> items, ref int changeCount, string area, string currentValue, string newValue, bool hasChanged)
    {
        if (!hasChanged)
        {
            return;
        }

        items.Add(new ProfileStarterChangePreviewItem(area, currentValue, newValue, false));
        changeCount++;
    }

    /// <summary>
    /// Keys are shown in Up/Left/Down/Right order, followed by the deadzone rounded to two
    /// decimals.
    /// </summary>
    private static string DescribeLeftStick(StickKeyboardMapping mapping) =>
        $"{mapping.UpKey}/{mapping.LeftKey}/{mapping.DownKey}/{mapping.RightKey} · DZ {mapping.Deadzone:0.00}";

    /// <summary>
    /// Sensitivities are rounded to whole numbers, so two settings that differ only in sensitivity
    /// decimals still produce an item, but both sides read the same.
    /// </summary>
    private static string DescribeRightStick(StickMouseMapping mapping) =>
        $"{mapping.SensitivityX:0}/{mapping.SensitivityY:0} · DZ {mapping.Deadzone:0.00} · S {mapping.Smoothing:0.00} · C {mapping.ResponseCurve:0.00}";

    private static string DescribeTrigger(TriggerMapping mapping) =>
        $"{mapping.Output.DisplayName} · {mapping.Threshold:0.00}";
}
