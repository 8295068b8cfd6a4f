/*
 * Converts profile starter presets to and from indented JSON wrapped in a versioned recipe
 * document. Serialize writes the preset with the current format version. Deserialize parses
 * leniently, refuses any other version, then rebuilds the preset field by field through the
 * private validators. Validation failures and malformed JSON are raised as InvalidDataException
 * with a localized message. Stick preset names resolve only against the lists the caller passes
 * in, so a recipe can reference only presets that exist at import time.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ControllerMapper.Mapping;

namespace ControllerMapper.UI.ViewModels;

public static class ProfileStarterRecipeSerializer
{
    private const int CurrentFormatVersion = 1;
    /// <summary>
    /// Imports may vary name casing, have comments and have trailing commas, while MaxDepth 16
    /// bounds nesting; the enum converter writes buttons, kinds and keys as names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        MaxDepth = 16,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Serialize(ProfileStarterPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        return JsonSerializer.Serialize(new ProfileStarterRecipeDocument(CurrentFormatVersion, preset), JsonOptions);
    }

    public static ProfileStarterPreset Deserialize(
        string json,
        IEnumerable<LeftStickPreset> leftStickPresets,
        IEnumerable<RightStickPreset> rightStickPresets)
    {
        // A literal JSON null parses to a null document and hits the ?? below, while syntax errors
        // are rewrapped with the JsonException kept as the inner exception.
        if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException(Localization.Localizer.T("RecipeErr.Empty"));

        ProfileStarterRecipeDocument document;
        try
        {
            document = JsonSerializer.Deserialize<ProfileStarterRecipeDocument>(json, JsonOptions)
                ?? throw new InvalidDataException(Localization.Localizer.T("RecipeErr.Invalid"));
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(Localization.Localizer.T("RecipeErr.BadJson"), exception);
        }

        // Only an exact version match is accepted; no migration is attempted for older or newer
        // recipes.
        if (document.FormatVersion != CurrentFormatVersion)
        {
            throw new InvalidDataException(Localization.Localizer.F("RecipeErr.Version", document.FormatVersion));
        }

        var source = document.Profile ?? throw new InvalidDataException(Localization.Localizer.T("RecipeErr.NoRecipe"));
        var name = ValidateText(source.Name, Localization.Localizer.T("RecipeErr.Field.Name"), 80);
        var description = ValidateText(source.Description, Localization.Localizer.T("RecipeErr.Field.Description"), 300);
        // Unlike name and description, a blank category falls back to the custom category instead
        // of failing; a non-blank one is trimmed and capped at 40 characters.
        var category = string.IsNullOrWhiteSpace(source.Category) ? ProfileStarterPreset.CustomCategory
            : ValidateText(source.Category, Localization.Localizer.T("RecipeErr.Field.Category"), 40);
        var left = ValidatePresetName(
            source.LeftStickPresetName,
            leftStickPresets.Select(static item => item.Name),
            Localization.Localizer.T("RecipeErr.Field.LeftStick"));
        var right = ValidatePresetName(
            source.RightStickPresetName,
            rightStickPresets.Select(static item => item.Name),
            Localization.Localizer.T("RecipeErr.Field.RightStick"));

        // A missing map is an error and an empty one is accepted; the cap rejects a recipe listing
        // more entries than the catalog has buttons.
        if (source.ButtonMappings is null
            || source.ButtonMappings.Count > ControllerInputCatalog.Buttons.Count)
        {
            throw new InvalidDataException(Localization.Localizer.T("RecipeErr.Buttons"));
        }

        var buttons = new Dictionary<Input.ControllerButtons, MappingOutput>();
        foreach (var (button, output) in source.ButtonMappings)
        {
            if (!ControllerInputCatalog.IsMappableButton(button))
            {
                throw new InvalidDataException(Localization.Localizer.F("RecipeErr.BadInput", button));
            }

            buttons[button] = ValidateOutput(output, Localization.Localizer.F("RecipeErr.Field.Button", ControllerInputCatalog.DisplayName(button)));
        }

        return new ProfileStarterPreset(
            name,
            description,
            left,
            right,
            buttons,
            ValidateTrigger(source.LeftTriggerMapping, "LT"),
            ValidateTrigger(source.RightTriggerMapping, "RT"))
        {
            Category = category
        };
    }

    private static string ValidateText(string? value, string fieldName, int maximumLength)
    {
        var normalized = value?.Trim();
        // Trimming comes first, so "  abc  " is stored as "abc", a whitespace-only value fails,
        // and the length limit applies to the trimmed text.
        return string.IsNullOrWhiteSpace(normalized) || normalized.Length > maximumLength
            ? throw new InvalidDataException(Localization.Localizer.F("RecipeErr.BadField", fieldName))
            : normalized;
    }

    private static string ValidatePresetName(string value, IEnumerable<string> availableNames, string fieldName)
    {
        var normalized = ValidateText(value, fieldName, 80);
        // Matching ignores case, and the list's own spelling is returned, so a recipe value "aim"
        // becomes "Aim" if the list spells it that way.
        return availableNames.FirstOrDefault(name => string.Equals(name, normalized, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException(Localization.Localizer.F("RecipeErr.PresetMissing", fieldName, normalized));
    }

    private static TriggerMapping ValidateTrigger(TriggerMapping mapping, string triggerName)
    {
        // Accepts finite thresholds from 0.05 to 1 inclusive: NaN and infinities fail IsFinite,
        // 0.04 and 1.01 fail the range, 0.5 passes.
        if (!float.IsFinite(mapping.Threshold) || mapping.Threshold is < 0.05f or > 1f)
        {
            throw new InvalidDataException(Localization.Localizer.F("RecipeErr.Threshold", triggerName));
        }

        return mapping with { Output = ValidateOutput(mapping.Output, Localization.Localizer.F("RecipeErr.Field.Trigger", triggerName)) };
    }

    private static MappingOutput ValidateOutput(MappingOutput output, string fieldName)
    {
        // IsDefined rejects numbers outside the enums, which JSON can still supply.
        if (!Enum.IsDefined(output.Kind) || !Enum.IsDefined(output.Key))
        {
            throw new InvalidDataException(Localization.Localizer.F("RecipeErr.BadOutput", fieldName));
        }

        // Key must be set exactly when Kind is Keyboard: a keyboard output without a key fails,
        // and so does any other kind carrying a key.
        if (output.Kind == MappingOutputKind.Keyboard && output.Key == System.Windows.Input.Key.None)
        {
            throw new InvalidDataException(Localization.Localizer.F("RecipeErr.NoKey", fieldName));
        }

        if (output.Kind != MappingOutputKind.Keyboard && output.Key != System.Windows.Input.Key.None)
        {
            throw new InvalidDataException(Localization.Localizer.F("RecipeErr.BadKey", fieldName));
        }

        return output;
    }
}
