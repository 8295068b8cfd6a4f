/*
 * Finds an SDL3 runtime and checks that it loads, then returns a state, the path used and a
 * message for the user.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace ControllerMapper.Input.Sdl3;

public static class Sdl3RuntimeProbe
{
    public static Sdl3RuntimeInfo Probe()
    {
        // The fixed candidates are checked in order, and the first file that exists decides the
        // result even if it fails to load. The DLL search path is tried only when no candidate
        // file exists.
        foreach (var candidate in CandidatePaths())
        {
            if (File.Exists(candidate))
                return Validate(candidate);
        }
        // The handle is freed at once, since the probe only confirms that loading works.
        if (NativeLibrary.TryLoad("SDL3.dll", out var handle))
        {
            NativeLibrary.Free(handle);
            return new(Sdl3RuntimeState.Available, "SDL3.dll", "SDL3.dll was found through the Windows DLL search path.");
        }
        return new(Sdl3RuntimeState.NotFound, null, "SDL3.dll was not found. Place the x64 runtime beside the app or under native\\win-x64.");
    }
    private static IEnumerable<string> CandidatePaths()
    {
        var baseDirectory = AppContext.BaseDirectory;
        yield return Path.Combine(baseDirectory, "SDL3.dll");
        yield return Path.Combine(baseDirectory, "native", "win-x64", "SDL3.dll");
    }
    private static Sdl3RuntimeInfo Validate(string path)
    {
        try
        {
            // Loading and then freeing tests the file: a wrong-architecture image throws
            // BadImageFormatException and a missing dependent DLL throws DllNotFoundException. Any
            // other exception reaches the caller.
            NativeLibrary.Free(NativeLibrary.Load(path));
            return new(Sdl3RuntimeState.Available, path, $"SDL3.dll is available at {path}.");
        }
        catch (BadImageFormatException)
        {
            return new(Sdl3RuntimeState.Incompatible, path, "SDL3.dll has the wrong architecture. The app requires the x64 runtime.");
        }
        catch (DllNotFoundException)
        {
            return new(Sdl3RuntimeState.Incompatible, path, "SDL3.dll was found, but one of its native dependencies is missing.");
        }
    }
}
