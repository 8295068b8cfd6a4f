namespace ControllerMapper.Services.Logging;

/// <summary>
/// Two levels only: plain information, and errors that carry their exception.
/// </summary>
public interface IAppLogger
{
    void Information(string message);

    void Error(string message, Exception exception);
}
