namespace ControllerMapper.Localization;

/// <summary>An item whose text follows the current language.</summary>
public interface ILocalizedItem
{
    string DisplayText { get; }
}
