/*
 * Loads the application's embedded icon from a WPF pack resource in two forms: a WinForms Icon at
 * the tray size, built anew on each Tray call, and a WPF BitmapFrame for windows. Load failures of
 * the caught kinds give null instead of throwing.
 */
using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;

namespace ControllerMapper.UI;

public static class AppIcon
{
    private const string ResourcePath = "pack://application:,,,/Assets/nebula.ico";

    public static Icon? Tray()
    {
        try
        {
            using Stream? stream = System.Windows.Application.GetResourceStream(new Uri(ResourcePath))?.Stream;
            // A missing resource leaves the stream null and so returns null. The stream is
            // disposed when the method returns.
            return stream is null ? null : new Icon(stream, System.Windows.Forms.SystemInformation.SmallIconSize);
        }
        catch (Exception exception) when (exception is IOException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Loaded once, on first use of the class; a failed load stays null and is never retried.
    /// </summary>
    public static BitmapFrame? Window { get; } = LoadWindow();

    private static BitmapFrame? LoadWindow()
    {
        try
        {
            return BitmapFrame.Create(new Uri(ResourcePath));
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
