namespace ControllerMapper.Core.Navigation;

/// <summary>A page that is told when it is shown and when it is left.</summary>
public interface INavigationAware
{
    void OnNavigatedTo();

    void OnNavigatedFrom();
}
