namespace ControllerMapper.Localization;

/// <summary>A language the picker offers.</summary>
public sealed record LanguageOption(string Code, string DisplayName)
{
    public override string ToString() => DisplayName;
}
