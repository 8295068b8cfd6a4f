/*
 * Record mapping one controller button to separate outputs for tap, hold and double tap, with
 * gesture timings in milliseconds and a localized summary.
 */
using System;
using ControllerMapper.Input;
using ControllerMapper.Localization;

namespace ControllerMapper.Mapping;

/// <summary>
/// As a record it compares by value, so two mappings with the same button and outputs still differ
/// when their Id values differ.
/// </summary>
public sealed record ButtonGestureMapping(
    Guid Id,
    ControllerButtons Input,
    MappingOutput TapOutput,
    MappingOutput HoldOutput,
    MappingOutput DoubleTapOutput,
    int HoldThresholdMilliseconds = 450,
    int DoubleTapWindowMilliseconds = 280,
    int OutputDurationMilliseconds = 60)
{
    /// <summary>
    /// True if any one gesture has an output kind other than Disabled.
    /// </summary>
    public bool HasAnyAction =>
        TapOutput.Kind != MappingOutputKind.Disabled ||
        HoldOutput.Kind != MappingOutputKind.Disabled ||
        DoubleTapOutput.Kind != MappingOutputKind.Disabled;

    /// <summary>
    /// Passes the button name and the tap, hold and double-tap output names to the
    /// "Gesture.Summary" format, in that order.
    /// </summary>
    public string DisplayName => Localizer.F(
        "Gesture.Summary",
        ControllerInputCatalog.DisplayName(Input),
        TapOutput.DisplayName,
        HoldOutput.DisplayName,
        DoubleTapOutput.DisplayName);
}
