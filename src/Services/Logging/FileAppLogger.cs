using System.Globalization;
using System.IO;

namespace ControllerMapper.Services.Logging;

/// <summary>Appends time-stamped lines to a log file, by default %LocalAppData%\NebulaControllerMapper\app.log.</summary>
public sealed class FileAppLogger : IAppLogger
{
    private readonly object _gate = new();

    public FileAppLogger(string? path = null)
    {
        LogPath = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NebulaControllerMapper",
            "app.log");
    }

    public string LogPath { get; }

    public void Information(string message) => Write("INFO", message);

    public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

    private void Write(string level, string message)
    {
        // Local time with the invariant culture, so the stamp has the same fixed digits whatever
        // the UI language. An exception's text can spread one entry over several lines.
        string line = string.Create(CultureInfo.InvariantCulture, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
        // The lock keeps lines from threads sharing this logger from interleaving. It does not
        // cover a second logger on the same file.
        lock (_gate)
        {
            try
            {
                // Created on every write, so a deleted log folder comes back.
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line);
            }
            catch (IOException)
            {
                // A log that cannot be written must not stop the app.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
